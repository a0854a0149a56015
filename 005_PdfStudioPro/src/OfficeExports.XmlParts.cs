/*
 * Turns positioned export cells into SpreadsheetML worksheets and WordprocessingML tables, writes
 * the parts of an Excel package into a zip archive, and patches or crops page bitmaps. Cell
 * rectangles are stored as fractions of the page, so Sheet and WordTable first collect every cell
 * edge into a grid and snap each cell to its nearest grid lines before emitting rows and columns.
 * Sheet only builds the worksheet element. WriteWorkbook writes the sheets together with the style
 * catalog and the package, content-type and workbook relationship parts. The Word helpers build
 * runs, paragraph spacing, sections and font names for the table and run output.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

internal static partial class OfficeExports
{
    private static XElement Sheet(IReadOnlyCollection<ExportCell> cells, Size size, Rect page, ExcelStyleCatalog styles)
    {
        // Page left and right are added as edges so the grid always spans the full page width.
        // Edges are fractions, which is why column widths below multiply their differences by
        // size.Width.
        var x = Edges(cells.SelectMany(cell => new[] { cell.Area.Left, cell.Area.Right }).Append(page.Left).Append(page.Right), size.Width);
        var y = Edges(cells.SelectMany(cell => new[] { cell.Area.Top, cell.Area.Bottom }).Append(page.Top).Append(page.Bottom), size.Height);
        // n edges bound n-1 columns or rows, so these limits correspond to Excel's 16384 columns
        // and 1048576 rows.
        if (x.Length > 16385 || y.Length > 1048577) throw new InvalidOperationException(UiText.Get("La pagina contiene troppe celle per Excel."));
        // Cells are keyed by zero-based row and then column. Sorted dictionaries emit rows and
        // cells in ascending order, which SpreadsheetML requires.
        var records = new SortedDictionary<int, SortedDictionary<int, XElement>>();
        // Records which column intervals are already taken in each row. This lets a later cell
        // that collides with an earlier one be dropped rather than producing overlapping merges.
        var ranges = new Dictionary<int, List<(int Start, int End)>>();
        var merged = new List<XElement>();
        foreach (var cell in cells)
        {
            int left = NearestEdge(x, cell.Area.Left), right = NearestEdge(x, cell.Area.Right), top = NearestEdge(y, cell.Area.Top), bottom = NearestEdge(y, cell.Area.Bottom);
            // Snapping can collapse a thin cell to zero width or height; such cells, and any cell
            // touching an occupied interval in any of its rows, are skipped.
            if (right <= left || bottom <= top || Enumerable.Range(top, bottom - top).Any(row => Overlaps(ranges, row, left, right))) continue;
            for (int rowIndex = top; rowIndex < bottom; rowIndex++)
            {
                if (!ranges.TryGetValue(rowIndex, out var row)) ranges[rowIndex] = row = [];
                row.Add((left, right));
            }
            // Edge indices are zero-based, so both get +1 to form the one-based reference passed
            // to ColumnName.
            string name = ColumnName(left + 1) + (top + 1);
            var element = ExcelCell(S, name, cell.Text);
            int style = styles.GetIndex(cell);
            element.SetAttributeValue("s", style);
            SetRecord(records, top, left, element);
            // Each extent is at least 1, so a sum above 2 means the cell spans several columns or
            // rows. A 1x1 cell gives 2 and is not merged, while a 2x1 cell gives 3 and is.
            if (right - left + bottom - top > 2)
            {
                // right and bottom are exclusive zero-based indices, which equal the inclusive
                // one-based column and row of the merge's last corner.
                merged.Add(new XElement(S + "mergeCell", new XAttribute("ref", name + ":" + ColumnName(right) + bottom)));
                // An empty cell with the same style index is placed at the merge's bottom-right
                // corner, so that corner carries the style as well.
                if (cell.Bordered) SetRecord(records, bottom - 1, right - 1, new XElement(S + "c", new XAttribute("r", ColumnName(right) + bottom), new XAttribute("s", style)));
            }
        }
        // Width is the column's fraction of the page times size.Width divided by 7.2, clamped to
        // 3..255. For example, a 0.1 fraction of a 612-wide page gives 61.2 / 7.2 = 8.5.
        var cols = new XElement(S + "cols", Enumerable.Range(1, x.Length - 1).Select(i => new XElement(S + "col", new XAttribute("min", i), new XAttribute("max", i), new XAttribute("width", Math.Clamp((x[i] - x[i - 1]) * size.Width / 7.2, 3, 255)), new XAttribute("customWidth", 1))));
        // Every grid interval becomes a row, even one without cells. Row r is one-based, so its
        // cells are looked up under r - 1. Height is the fraction times size.Height times 0.75,
        // clamped to 1..409; a 0.02 fraction of 1000 gives 15.
        var data = new XElement(S + "sheetData", Enumerable.Range(1, y.Length - 1).Select(i =>
        {
            var row = new XElement(S + "row", new XAttribute("r", i), new XAttribute("ht", Math.Clamp((y[i] - y[i - 1]) * size.Height * 0.75, 1, 409)), new XAttribute("customHeight", 1));
            if (records.TryGetValue(i - 1, out var values)) row.Add(values.Values);
            return row;
        }));
        // Children are added in the order the worksheet schema expects. Empty cols and mergeCells
        // are passed as null so they are left out.
        return new XElement(S + "worksheet",
            new XElement(S + "sheetViews", new XElement(S + "sheetView", new XAttribute("showGridLines", 0), new XAttribute("workbookViewId", 0))),
            cols.HasElements ? cols : null, data,
            merged.Count == 0 ? null : new XElement(S + "mergeCells", new XAttribute("count", merged.Count), merged));
    }

    /// <summary>
    /// The content sequence is enumerated once. Sheet n goes to worksheets/sheetN.xml with
    /// relationship id rIdN and sheetId n, counting from 1.
    /// </summary>
    private static void WriteWorkbook(ZipArchive zip, IEnumerable<(string Name, XElement Sheet)> content, ExcelStyleCatalog styles)
    {
        var types = new List<(string Part, string Type)>
        {
            ("xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"),
            ("xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")
        };
        // Styles use a non-numeric id so they cannot clash with the rId1..rIdN worksheet ids in
        // the same relationship file.
        var workbook = new List<(string Id, string Type, string Target)> { ("rIdStyles", "styles", "styles.xml") };
        var sheets = new XElement(S + "sheets");
        // This rId1 lives in the package-level relationship file, separate from the workbook's own
        // ids.
        AddRels(zip, "_rels/.rels", new[] { ("rId1", "officeDocument", "xl/workbook.xml") });
        int index = 0;
        foreach (var item in content)
        {
            index++;
            string path = $"worksheets/sheet{index}.xml", id = $"rId{index}";
            workbook.Add((id, "worksheet", path));
            types.Add(("xl/" + path, "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"));
            sheets.Add(new XElement(S + "sheet", new XAttribute("name", item.Name), new XAttribute("sheetId", index), new XAttribute(R + "id", id)));
            Xml(zip, "xl/" + path, item.Sheet);
        }
        Xml(zip, "xl/styles.xml", styles.Xml());
        AddTypes(zip, types);
        AddRels(zip, "xl/_rels/workbook.xml.rels", workbook);
        Xml(zip, "xl/workbook.xml", new XElement(S + "workbook",
            new XElement(S + "bookViews", new XElement(S + "workbookView")), sheets));
    }

    /// <summary>
    /// Packs the bytes as 0xRRGGBB; for example, (0x12, 0x34, 0x56) gives 0x123456.
    /// </summary>
    private static uint Rgb(byte red, byte green, byte blue) => (uint)(red << 16 | green << 8 | blue);

    private static XElement WordTable(ExportTable table, Size page, WordInk ink, double? indent = null)
    {
        // Unlike Sheet, only the cells' own edges are used, so the table spans just its cells and
        // not the whole page.
        var x = Edges(table.Cells.SelectMany(cell => new[] { cell.Area.Left, cell.Area.Right }), page.Width);
        var y = Edges(table.Cells.SelectMany(cell => new[] { cell.Area.Top, cell.Area.Bottom }), page.Height);
        var widths = Enumerable.Range(1, x.Length - 1).Select(i => Math.Max(1L, Twips((x[i] - x[i - 1]) * page.Width))).ToArray();
        // Maps each grid slot to the first cell covering it. TryAdd keeps that first cell when
        // later cells overlap it.
        var slots = new Dictionary<(int Row, int Column), (ExportCell Cell, int Top, int Left, int Span, int Rows)>();
        foreach (var cell in table.Cells)
        {
            int left = NearestEdge(x, cell.Area.Left), right = NearestEdge(x, cell.Area.Right), top = NearestEdge(y, cell.Area.Top), bottom = NearestEdge(y, cell.Area.Bottom);
            for (int row = top; row < bottom; row++) for (int col = left; col < right; col++) slots.TryAdd((row, col), (cell, top, left, right - left, bottom - top));
        }
        // The border sz value 4 is in eighths of a point. Borders are applied to the whole table
        // if any cell is bordered.
        var borders = table.Cells.Any(cell => cell.Bordered) ? new XElement(W + "tblBorders", new[] { "top", "left", "bottom", "right", "insideH", "insideV" }.Select(side => new XElement(W + side, WA("val", "single"), WA("sz", 4), WA("color", "404040")))) : null;
        var result = new XElement(W + "tbl",
            new XElement(W + "tblPr", new XElement(W + "tblW", WA("w", widths.Sum()), WA("type", "dxa")), indent.HasValue ? new XElement(W + "tblInd", WA("w", Twips(indent.Value)), WA("type", "dxa")) : null, borders, new XElement(W + "tblLayout", WA("type", "fixed")),
                new XElement(W + "tblCellMar", new XElement(W + "left", WA("w", 42), WA("type", "dxa")), new XElement(W + "right", WA("w", 42), WA("type", "dxa")))),
            new XElement(W + "tblGrid", widths.Select(width => new XElement(W + "gridCol", WA("w", width)))));
        for (int rowIndex = 0; rowIndex < y.Length - 1; rowIndex++)
        {
            double height = (y[rowIndex + 1] - y[rowIndex]) * page.Height;
            var row = new XElement(W + "tr", new XElement(W + "trPr", new XElement(W + "trHeight", WA("val", Math.Max(1L, Twips(height))), WA("hRule", "atLeast"))));
            // column advances by each emitted cell's span, so slots inside a horizontal span are
            // not emitted twice.
            for (int column = 0; column < widths.Length;)
            {
                // A slot counts only where its cell starts in this column. Otherwise, such as when
                // an overlapping earlier cell claimed the slot, a one-column empty cell fills the
                // gap.
                bool found = slots.TryGetValue((rowIndex, column), out var slot) && slot.Left == column;
                int span = found ? slot.Span : 1;
                // Text goes only in a cell's top row. Rows below it get one empty paragraph and a
                // vMerge continue marker.
                string[] values = found && slot.Top == rowIndex ? slot.Cell.Text.Split('\n') : [""];
                double rowHeight = found ? (y[slot.Top + slot.Rows] - y[slot.Top]) * page.Height : height;
                // Font size comes from the cell's full merged height shared among its lines,
                // clamped to 4..13. For example, a height of 30 with two lines gives 30 / 2.56 ≈
                // 11.7.
                double font = Math.Clamp(rowHeight / (Math.Max(1, values.Length) * 1.28), 4, 13);
                row.Add(new XElement(W + "tc",
                    new XElement(W + "tcPr", new XElement(W + "tcW", WA("w", widths.Skip(column).Take(span).Sum()), WA("type", "dxa")),
                        span > 1 ? new XElement(W + "gridSpan", WA("val", span)) : null,
                        found && slot.Rows > 1 ? new XElement(W + "vMerge", WA("val", slot.Top == rowIndex ? "restart" : "continue")) : null),
                    values.Select((text, line) =>
                    {
                        var cellArea = found ? slot.Cell.Area : Rect.Empty;
                        // Each line gets its own strip of the cell area, capped at 1.2 font
                        // heights as a page fraction and stacked downward by line index. Rows
                        // without a cell pass Rect.Empty.
                        if (!cellArea.IsEmpty) { double segmentHeight = Math.Min(cellArea.Height / values.Length, font * 1.2 / page.Height); cellArea = new Rect(cellArea.X, cellArea.Y + segmentHeight * line, cellArea.Width, segmentHeight); }
                        var paragraph = new XElement(W + "p", new XElement(W + "pPr", WordSpacing(font * 1.16)));
                        ink.Write(paragraph, text, cellArea, font, "Arial", found && slot.Cell.Bold);
                        return paragraph;
                    })));
                column += span;
            }
            result.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Without a height, line spacing is 240 with auto rule, which means single spacing. With a
    /// height, the spacing is exact at that height in twips.
    /// </summary>
    private static XElement WordSpacing(double? height = null) => new(W + "spacing", WA("before", 0), WA("after", 0), WA("line", height.HasValue ? Twips(height.Value) : 240), WA("lineRule", height.HasValue ? "exact" : "auto"));

    private static string WordFamily(string font)
    {
        // Removes a PDF subset tag: six capital letters and a plus sign in front of the font name.
        string value = Regex.Replace(font, @"^[A-Z]{6}\+", "");
        if (SymbolFont(value)) return "Arial";
        if (WordFonts.Value.Contains(value)) return value;
        // Removes trailing style and PostScript suffixes. For example, "Arial-BoldMT" becomes
        // "Arial", and "TimesNewRomanPSMT" becomes "TimesNewRoman", which then maps to Times New
        // Roman below.
        value = Regex.Replace(value, @"[\s,-]*(BoldItalic|BoldOblique|Bold|Italic|Oblique|Regular|PSMT|MT)+$", "", RegexOptions.IgnoreCase);
        if (WordFonts.Value.Contains(value)) return value;
        if (value.Contains("Times", StringComparison.OrdinalIgnoreCase)) return "Times New Roman";
        if (value.Contains("Courier", StringComparison.OrdinalIgnoreCase)) return "Courier New";
        return "Arial";
    }

    /// <summary>
    /// The name must stand as its own token, bounded by the start or end of the string or by a
    /// separator. So "SymbolMT" or "Wingdings2" match, but "Symbolic" does not.
    /// </summary>
    private static bool SymbolFont(string font) => Regex.IsMatch(font,
        @"(?:^|[+ ,_-])(?:Symbol(?:MT|PS)?|Wingdings[23]?|Webdings|ZapfDingbats)(?:$|[-, _])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The w:w element scales character width in percent and is left out at 100. The size is given
    /// in half points, so 10.3 becomes 21 after doubling and rounding. xml:space preserve keeps
    /// leading and trailing spaces in the text.
    /// </summary>
    private static XElement WordRun(string content, double size, string family, bool bold, bool italic, System.Windows.Media.Color ink, int stretch = 100, System.Windows.Media.Color? background = null) => new(W + "r",
        new XElement(W + "rPr", new XElement(W + "rFonts", WA("ascii", family), WA("hAnsi", family), WA("cs", family), WA("eastAsia", family)), bold ? new XElement(W + "b") : null, italic ? new XElement(W + "i") : null,
            new XElement(W + "color", WA("val", $"{ink.R:X2}{ink.G:X2}{ink.B:X2}")), stretch == 100 ? null : new XElement(W + "w", WA("val", stretch)),
            new XElement(W + "sz", WA("val", (int)Math.Round(Math.Clamp(size * 2, 4, 400)))),
            background is { } color ? new XElement(W + "shd", WA("val", "clear"), WA("color", "auto"), WA("fill", $"{color.R:X2}{color.G:X2}{color.B:X2}")) : null),
        new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), Clean(content)));

    /// <summary>
    /// Margins, header and footer offsets are all zero so that page-relative positions map directly
    /// onto the page.
    /// </summary>
    private static XElement WordSection(Size size) => new(W + "sectPr", new XElement(W + "type", WA("val", "nextPage")),
        new XElement(W + "pgSz", WA("w", Twips(size.Width)), WA("h", Twips(size.Height)), size.Width > size.Height ? WA("orient", "landscape") : null),
        new XElement(W + "pgMar", WA("top", 0), WA("bottom", 0), WA("left", 0), WA("right", 0), WA("header", 0), WA("footer", 0), WA("gutter", 0)));

    private static XAttribute WA(string name, object value) => new(W + name, value);

    /// <summary>
    /// Lowercases the text and collects runs of letters and decimal digits. For example, "Total:
    /// 12,50" gives {"total", "12", "50"}.
    /// </summary>
    private static HashSet<string> WordTokens(string text) => Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{Nd}]+").Select(word => word.Value).ToHashSet();

    /// <summary>
    /// Regions are page fractions. With no usable region the source is returned unchanged;
    /// otherwise a new frozen BGRA32 bitmap is built.
    /// </summary>
    private static BitmapSource EraseBitmapRegions(BitmapSource source, IEnumerable<Rect> regions, bool white = false)
    {
        var boxes = regions.Where(Usable).ToArray();
        if (boxes.Length == 0) return source;
        var bgra = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth, height = bgra.PixelHeight, stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        bgra.CopyPixels(pixels, stride, 0);
        // The cleared case reads from an untouched copy, so interpolation never samples pixels
        // already rewritten for an overlapping box. The white path never reads it, so no copy is
        // made.
        var background = white ? pixels : (byte[])pixels.Clone();
        foreach (var box in boxes)
        {
            // Each box grows by one pixel on every side, is clamped to the image, and always keeps
            // at least one pixel of width and height.
            int left = Math.Clamp((int)(box.Left * width) - 1, 0, width - 1), top = Math.Clamp((int)(box.Top * height) - 1, 0, height - 1);
            int right = Math.Clamp((int)Math.Ceiling(box.Right * width) + 1, left + 1, width), bottom = Math.Clamp((int)Math.Ceiling(box.Bottom * height) + 1, top + 1, height);
            int above = Math.Max(0, top - 2) * stride, below = Math.Min(height - 1, bottom + 1) * stride;
            // Blending needs a source row two rows above and one row below the box. Without that
            // room, or when white is requested, every channel is set to 255, which is opaque
            // white.
            bool clearGlyphOnly = !white && top >= 2 && bottom + 1 < height;
            for (int row = top; row < bottom; row++)
            {
                // Each row blends linearly between the row above and the row below, for every
                // byte. A 3-row box uses weights 0.25, 0.5 and 0.75.
                double weight = (row - top + 1.0) / (bottom - top + 1);
                for (int value = left * 4; value < right * 4; value++)
                    pixels[row * stride + value] = clearGlyphOnly ? (byte)Math.Round(background[above + value] * (1 - weight) + background[below + value] * weight) : (byte)255;
            }
        }
        var result = BitmapSource.Create(width, height, bgra.DpiX, bgra.DpiY, PixelFormats.Bgra32, null, pixels, stride);
        result.Freeze();
        return result;
    }

    internal static CroppedBitmap CropBitmap(BitmapSource image, Rect normalized)
    {
        // Left and top are floored and right and bottom ceiled, clamped to the image, and kept at
        // least one pixel apart. For example, 0.1..0.305 of 200 pixels gives columns 20..61, a
        // width of 41.
        int left = Math.Clamp((int)(normalized.Left * image.PixelWidth), 0, image.PixelWidth - 1), top = Math.Clamp((int)(normalized.Top * image.PixelHeight), 0, image.PixelHeight - 1);
        int right = Math.Clamp((int)Math.Ceiling(normalized.Right * image.PixelWidth), left + 1, image.PixelWidth), bottom = Math.Clamp((int)Math.Ceiling(normalized.Bottom * image.PixelHeight), top + 1, image.PixelHeight);
        return new CroppedBitmap(image, new Int32Rect(left, top, right - left, bottom - top));
    }
}
