/*
 * Turns cells found on a PDF page into spreadsheet styling data. ExportTable lays its cells out on
 * a text grid for preview. ExcelPageColors takes each cell and adds text color and weight from the
 * page's ink runs, plus, for table cells, a background sampled from a rendered image of the page.
 * ExcelStyleCatalog turns the styled cells into deduplicated font, fill and format indexes and
 * writes them as a styleSheet element. GetIndex must run for every cell before Xml, since Xml
 * writes only the entries recorded so far.
 */
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace PdfStudioPro;

static partial class OfficeExports
{
    internal sealed partial record ExportCell(Rect Area, string Text, bool Bordered, bool Header, bool Bold,
        uint? Ink = null, uint? Fill = null, bool InTable = false)
    {
        /// <summary>
        /// Set outside the positional parameters, so Style assigns it through a with expression.
        /// </summary>
        public bool Italic { get; init; }
    }

    internal sealed record ExportTable(Rect Area, ExportCell[] Cells, Size PageSize)
    {
        /// <summary>
        /// Builds a row-by-column text grid whose bands come from Edges over all cell sides. Each
        /// cell lands in the slot given by NearestEdge for its top-left corner. Slots with no cell
        /// stay empty strings, a cell whose index falls outside the grid is skipped, and a later
        /// cell at the same slot replaces an earlier one.
        /// </summary>
        internal string[][] Preview()
        {
            var columns = Edges(Cells.SelectMany(cell => new[] { cell.Area.Left, cell.Area.Right }), PageSize.Width);
            var rows = Edges(Cells.SelectMany(cell => new[] { cell.Area.Top, cell.Area.Bottom }), PageSize.Height);
            // n edges give n-1 bands, and Math.Max keeps fewer than two edges from yielding a
            // negative count.
            var preview = Enumerable.Range(0, Math.Max(0, rows.Length - 1))
                .Select(_ => Enumerable.Repeat("", Math.Max(0, columns.Length - 1)).ToArray()).ToArray();
            foreach (var cell in Cells)
            {
                var row = NearestEdge(rows, cell.Area.Top);
                var column = NearestEdge(columns, cell.Area.Left);
                if (row < preview.Length && column < preview[row].Length) preview[row][column] = cell.Text;
            }
            return preview;
        }
    }

    /// <summary>The ink and fill Excel's render gives a cell: its dominant ink run and its table interior.</summary>
    sealed class ExcelPageColors(string path, int pageIndex, PdfEngine.PageImage? raster, bool includeTextStyles)
    {
        /// <summary>
        /// Ink runs and the converted page bitmap are loaded on first use and reused for every
        /// later cell on this page.
        /// </summary>
        PdfEngine.SpreadsheetInk[]? ink;
        BitmapSource? pixels;

        internal ExportCell Style(ExportCell cell)
        {
            // Blank cells keep their ink. Runs whose Overlap with the cell is at least .5 are
            // grouped by color, bold and italic, and the group covering the largest total area
            // wins, so one red word in mostly black text leaves the cell black.
            if (includeTextStyles && !string.IsNullOrWhiteSpace(cell.Text))
            {
                ink ??= PdfEngine.ReadSpreadsheetInk(path, pageIndex);
                var run = ink.Where(run => Overlap(cell.Area, run.Area) >= .5).GroupBy(run => (run.Color, run.Bold, run.Italic))
                    .MaxBy(group => group.Sum(run => run.Area.Width * run.Area.Height));
                if (run is not null) cell = cell with { Ink = run.Key.Color, Bold = run.Key.Bold, Italic = run.Key.Italic };
            }
            // A table cell's Fill is always replaced, with null when no background stands out.
            // Other cells keep theirs.
            return cell.InTable ? cell with { Fill = CellFill(cell.Area) } : cell;
        }

        uint? CellFill(Rect area)
        {
            // Bgr32 fixes each pixel's bytes as blue, green, red, unused, which the sampling loop
            // relies on. Without a supplied raster, the page is rendered here.
            pixels ??= new FormatConvertedBitmap((raster ?? PdfEngine.Render(path, null, pageIndex, 2, 2200)).Bitmap, PixelFormats.Bgr32, null, 0);
            var width = pixels.PixelWidth;
            var height = pixels.PixelHeight;
            // Area is in page fractions. Each side is pulled in by 10% of the width and 15% of the
            // height, away from the cell's edges. With a 1000-pixel-wide bitmap and a cell from .2
            // to .3, the columns run roughly 210 to 290. The clamps keep at least one pixel in
            // each direction.
            int left = (int)Math.Clamp(Math.Ceiling((area.Left + area.Width * .1) * width), 0, width - 1);
            int right = (int)Math.Clamp(Math.Floor((area.Right - area.Width * .1) * width), left + 1, width);
            int top = (int)Math.Clamp(Math.Ceiling((area.Top + area.Height * .15) * height), 0, height - 1);
            int bottom = (int)Math.Clamp(Math.Floor((area.Bottom - area.Height * .15) * height), top + 1, height);
            const int bytesPerPixel = 4;
            var row = new byte[(right - left) * bytesPerPixel];
            var tones = new Dictionary<uint, int>();
            var sampled = 0;
            // The steps sample roughly 8 rows and 12 columns of the window, so the cost stays
            // about the same whatever the cell size.
            for (int y = top; y < bottom; y += Math.Max(1, (bottom - top) / 8))
            {
                pixels.CopyPixels(new Int32Rect(left, y, right - left, 1), row, bytesPerPixel * (right - left), 0);
                for (int x = 0; x < right - left; x += Math.Max(1, (right - left) / 12))
                {
                    var blue = row[x * bytesPerPixel]; var green = row[x * bytesPerPixel + 1]; var red = row[x * bytesPerPixel + 2];
                    var tone = Rgb(red, green, blue);
                    tones[tone] = tones.GetValueOrDefault(tone) + 1;
                    sampled++;
                }
            }
            // Masking with 0xF0F0F0 drops the low four bits of every channel, so shades that
            // differ only slightly fall into one bucket.
            var bucket = tones.GroupBy(tone => tone.Key & 0xF0F0F0u).MaxBy(group => group.Sum(tone => tone.Value));
            // The leading bucket must hold at least 60% of the samples. With 100 samples, a bucket
            // of 59 gives 295 < 300, and no fill is reported.
            if (bucket is null || bucket.Sum(tone => tone.Value) * 5 < sampled * 3) return null;
            var fill = bucket.MaxBy(tone => tone.Value).Key; // Report the original pixel, not the bucket centre
            // A tone counts as paper only when all three channels are 250 or more; a single darker
            // channel keeps it as a fill.
            return fill >> 16 < 250 || ((fill >> 8) & 0xFF) < 250 || (fill & 0xFF) < 250 // Near-white is the paper, not a fill
                ? fill
                : null;
        }
    }

    /// <summary>Spreadsheet fonts, fills and cell formats accumulated from the exported cells.</summary>
    sealed partial class ExcelStyleCatalog
    {
        readonly partial record struct FontStyle(bool Bold, bool Italic, uint? Ink);
        /// <summary>
        /// Index 0 is the default font, with no bold, italic or color, so plain cells share the
        /// first font entry.
        /// </summary>
        readonly Dictionary<FontStyle, int> fonts = new() { [new FontStyle(false, false, null)] = 0 };
        readonly Dictionary<uint, int> fills = [];
        readonly Dictionary<CellStyle, int> styles = [];

        internal int GetIndex(ExportCell cell)
        {
            // An Ink of 0 is treated as no color and shares the color-less font.
            var font = new FontStyle(cell.Bold, cell.Italic, cell.Ink is 0 ? null : cell.Ink);
            if (!fonts.TryGetValue(font, out var fontIndex)) fonts.Add(font, fontIndex = fonts.Count);
            var fillIndex = 0;
            // Fill indexes start at 2 because Xml writes the none and gray125 fills first; 0
            // remains for cells without a fill.
            if (cell.Fill is uint fill && !fills.TryGetValue(fill, out fillIndex)) fills.Add(fill, fillIndex = fills.Count + 2);
            var style = new CellStyle(fontIndex, fillIndex, cell.Bordered);
            // Style indexes start at 1, leaving 0 for the plain format Xml writes first. Identical
            // font, fill and border combinations reuse one index. For example, the first bold
            // bordered cell on an empty catalog gets font 1, fill 0 and style 1.
            if (!styles.TryGetValue(style, out var styleIndex)) styles.Add(style, styleIndex = styles.Count + 1);
            return styleIndex;
        }

        /// <summary>
        /// Each collection is written in order of its stored index, so an element's position
        /// matches the index GetIndex handed out. The counts include the fixed leading entries.
        /// </summary>
        internal XElement Xml() => new(S + "styleSheet",
            new XElement(S + "fonts", new XAttribute("count", fonts.Count),
                fonts.OrderBy(entry => entry.Value).Select(entry => new XElement(S + "font",
                    entry.Key.Bold ? new XElement(S + "b") : null, entry.Key.Italic ? new XElement(S + "i") : null,
                    new XElement(S + "sz", new XAttribute("val", 10)),
                    entry.Key.Ink is { } ink ? new XElement(S + "color", new XAttribute("rgb", Argb(ink))) : null,
                    new XElement(S + "name", new XAttribute("val", "Calibri"))))),
            new XElement(S + "fills", new XAttribute("count", fills.Count + 2), Fill("none"), Fill("gray125"),
                fills.OrderBy(entry => entry.Value).Select(entry => Fill("solid", entry.Key))),
            new XElement(S + "borders", new XAttribute("count", 2), Border(false), Border(true)),
            new XElement(S + "cellStyleXfs", new XAttribute("count", 1), new XElement(S + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
            new XElement(S + "cellXfs", new XAttribute("count", styles.Count + 1), Format(new CellStyle(0, 0, false), false),
                styles.OrderBy(entry => entry.Value).Select(entry => Format(entry.Key, true))),
            new XElement(S + "cellStyles", new XAttribute("count", 1), new XElement(S + "cellStyle",
                new XAttribute("name", "Normal"), new XAttribute("xfId", 0), new XAttribute("builtinId", 0))));

        static string Argb(uint color) => $"FF{color:X6}";
        /// <summary>
        /// Solid fills carry the color as the foreground, with the background set to indexed color
        /// 64.
        /// </summary>
        static XElement Fill(string pattern, uint? color = null) => new(S + "fill", new XElement(S + "patternFill",
            new XAttribute("patternType", pattern), color is null ? null : new XElement(S + "fgColor", new XAttribute("rgb", Argb(color.Value))),
            color is null ? null : new XElement(S + "bgColor", new XAttribute("indexed", 64))));
        /// <summary>
        /// Border(false) and Border(true) become border ids 0 and 1, matching Format's choice. The
        /// diagonal never gets a line.
        /// </summary>
        static XElement Border(bool visible) => new(S + "border", new[] { "left", "right", "top", "bottom", "diagonal" }.Select(side =>
            new XElement(S + side, visible && side != "diagonal" ? new XAttribute("style", "thin") : null)));
        /// <summary>
        /// Catalog formats add centered vertical alignment with wrapped text. applyFill appears
        /// only when the fill is not 0.
        /// </summary>
        static XElement Format(CellStyle style, bool alignment) => new(S + "xf",
            new XAttribute("numFmtId", 0), new XAttribute("fontId", style.Font), new XAttribute("fillId", style.Fill),
            new XAttribute("borderId", style.Bordered ? 1 : 0), new XAttribute("xfId", 0),
            new XAttribute("applyFont", 1), new XAttribute("applyBorder", 1),
            style.Fill != 0 ? new XAttribute("applyFill", 1) : null, alignment ? new XAttribute("applyAlignment", 1) : null,
            alignment ? new XElement(S + "alignment", new XAttribute("vertical", "center"), new XAttribute("wrapText", 1)) : null);
    }
}
