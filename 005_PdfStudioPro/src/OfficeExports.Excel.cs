/*
 * Turns PDF page content into spreadsheet cells and writes them as zipped Office Open XML parts.
 * Page text comes from layout analysis: tables found in the text layer are used first, and OCR on
 * a rendered bitmap is the fallback when they hold no text. For full-document export, each page's
 * line fragments and table cells are snapped onto a row and column grid built from their edges.
 * Each grid anchor keeps one entry, with table cells winning over loose fragments. The shared part
 * writers (content types, relationships, UTF-8 XML entries) and the presentation table and theme
 * builders produce the same kind of package XML.
 */
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using CydeVan;
using CydeVan.Text;

namespace PdfStudioPro;

internal static partial class OfficeExports
{
    /// <summary>
    /// Takes a zero-based page index, because GetPage is one-based. Of all native table cells whose
    /// area contains the point, it returns the smallest, so a nested or narrower cell wins over an
    /// enclosing one. It returns null when no cell contains the point.
    /// </summary>
    internal static Rect? NativeCellAt(string source, int index, Point point)
    {
        using var pdf = PdfDocument.Open(source);
        var page = pdf.GetPage(index + 1);
        var extraction = PdfLayoutAnalyzer.Analyze(page, new TextExtractionOptions { IncludeHiddenLayers = false });
        return NativeTables(page, extraction.Blocks, PageSize(page))
            .SelectMany(table => table.Cells)
            .Where(cell => cell.Area.Contains(point))
            .OrderBy(cell => cell.Area.Width * cell.Area.Height)
            .Select(cell => (Rect?)cell.Area)
            .FirstOrDefault();
    }

    /// <summary>
    /// Overlap is the share of the table's own area covered by the selection. A table must be at
    /// least 35% covered to qualify, and the most covered one wins.
    /// </summary>
    internal static ExportTable? FindExcelTable(string source, int index, Rect area, CancellationToken cancellation)
    {
        using var pdf = PdfDocument.Open(source);
        var page = pdf.GetPage(index + 1);
        var size = PageSize(page);
        var extraction = PdfLayoutAnalyzer.Analyze(page, new TextExtractionOptions { IncludeHiddenLayers = false });
        var best = NativeTables(page, extraction.Blocks, size)
            .Where(table => Overlap(area, table.Area) >= .35)
            .MaxBy(table => Overlap(area, table.Area));
        // A null best makes the comparison false, so both a missing table and a table with only
        // empty cells fall through to OCR.
        if (best?.Cells.Any(cell => cell.Text.Length > 0) == true)
        {
            var nativeColors = new ExcelPageColors(source, index, null, true);
            return best with { Cells = best.Cells.Select(nativeColors.Style).ToArray() };
        }

        // The OCR fallback renders the page at scale 3.2, capped by the 3600 argument. It crops
        // the bitmap to the selection, and OcrTable maps each recognized table's relative bounds
        // back into page coordinates. The largest valid table is returned, or null if none is
        // found.
        var recognizer = new ImageRecognition();
        var image = PdfEngine.Render(source, null, index, 3.2, 3600, "");
        var crop = CropBitmap(image.Bitmap, area);
        ExcelPageColors colors = new(source, index, image, false);
        return recognizer.ReadTables(crop, cancellation)
            .Where(table => table.IsValid)
            .Select(table => OcrTable(table, area, size))
            .Select(table => table with { Cells = table.Cells.Select(colors.Style).ToArray() })
            .OrderByDescending(table => table.Area.Width * table.Area.Height)
            .FirstOrDefault();
    }

    /// <summary>
    /// FileMode.CreateNew makes this throw if the output file already exists, so an existing file
    /// is never overwritten. The workbook holds a single sheet.
    /// </summary>
    internal static void WriteExcelTable(string output, ExportTable table)
    {
        using var stream = new FileStream(output, FileMode.CreateNew);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        var styles = new ExcelStyleCatalog();
        WriteWorkbook(zip, [(UiText.Get("Tabella"), Sheet(table.Cells, table.PageSize, table.Area, styles))], styles);
    }

    /// <summary>
    /// Builds one sheet per page, in page order. Sheets() is lazy, so pages are analysed only while
    /// WriteWorkbook enumerates them.
    /// </summary>
    private static void Excel(string source, ZipArchive zip, CancellationToken cancellation)
    {
        using var pdf = PdfDocument.Open(source);
        var recognizer = new ImageRecognition();
        var styles = new ExcelStyleCatalog();
        bool hasText = false;
        IEnumerable<(string Name, XElement Sheet)> Sheets()
        {
            for (int pageIndex = 0; pageIndex < pdf.PageCount; pageIndex++)
            {
                cancellation.ThrowIfCancellationRequested();
                var page = pdf.GetPage(pageIndex + 1);
                var size = PageSize(page);
                var extraction = PdfLayoutAnalyzer.Analyze(page, new TextExtractionOptions { IncludeHiddenLayers = false });
                var fragments = extraction.Blocks.SelectMany(block => block.Lines.SelectMany(line =>
                    ExcelLineSegments(line).Select(part => (Area: ProfessionalPdf.ViewRect(page, part.Bounds), part.Text, part.Bold))))
                    .Where(fragment => Usable(fragment.Area) && fragment.Text.Length > 0).ToArray();
                // The flag is set during enumeration, which is why the check below is only valid
                // after WriteWorkbook has consumed every sheet.
                hasText |= fragments.Length > 0;
                // A page with zero or one usable fragment gets an empty sheet spanning the full
                // page size.
                if (fragments.Length < 2)
                {
                    yield return (UiText.Format($"Pagina {pageIndex + 1}"), Sheet([], size, new Rect(0, 0, size.Width, size.Height), styles));
                    continue;
                }

                var cells = NativeTables(page, extraction.Blocks, size).SelectMany(table => table.Cells)
                    .Where(cell => cell.Text.Length > 0).Select(cell => (cell.Area, cell.Text, Bold: false)).ToArray();
                // OCR runs only when no native table on the page yields non-empty text. The page
                // is rendered at scale 2, capped by the 2600 argument.
                if (cells.Length == 0)
                {
                    var image = PdfEngine.Render(source, null, pageIndex, 2, 2600, string.Empty);
                    cells = recognizer.ReadTables(image.Bitmap, cancellation).Where(table => table.IsValid)
                        .SelectMany(table => table.Regions()).Where(cell => cell.Text.Length > 0)
                        .Select(cell => (Area: cell.Bounds, cell.Text, Bold: false)).ToArray();
                }

                // Row edges come from the top and bottom of every table cell, and column edges
                // from their left and right sides. Loose fragments do not add edges. They are only
                // snapped onto these edges.
                double[] rows = Edges(cells.SelectMany(item => new[] { item.Area.Top, item.Area.Bottom }), size.Height);
                double[] columns = Edges(cells.SelectMany(item => new[] { item.Area.Left, item.Area.Right }), size.Width);
                // Too few edges, or a grid larger than 750000 positions, skips snapping. The cells
                // are exported as found, and a cell counts as a header when its top is within .02
                // of the first row edge.
                if (rows.Length < 2 || columns.Length < 2 || rows.Length * (columns.Length - 1) > 750000)
                {
                    yield return (UiText.Format($"Pagina {pageIndex + 1}"),
                        Sheet(cells.Select(item => new ExportCell(item.Area, item.Text, false, item.Area.Top <= rows[0] + .02, item.Bold)).ToArray(), size, new Rect(0, 0, size.Width, size.Height), styles));
                    continue;
                }

                // Each seed stores its snapped start and end row and column. Table cells nudge
                // their bottom and left by .5 before snapping. Sorting puts bordered table cells
                // first, then orders by row and column, so a table cell claims a grid anchor
                // before any loose fragment that lands on it.
                var seeds = fragments.Select(item => new SheetSeed(item.Area, item.Text, false,
                    NearestEdge(rows, item.Area.Top), NearestEdge(rows, item.Area.Bottom),
                    NearestEdge(columns, item.Area.Left), NearestEdge(columns, item.Area.Right), item.Bold, 0))
                    .Concat(cells.Select(item => new SheetSeed(item.Area, item.Text, true,
                        NearestEdge(rows, item.Area.Top), NearestEdge(rows, item.Area.Bottom + .5),
                        NearestEdge(columns, item.Area.Left + .5), NearestEdge(columns, item.Area.Right),
                        item.Bold, item.Area.Top <= rows[0] + .02 ? 1 : 0)))
                    .OrderByDescending(item => item.Bordered).ThenBy(item => item.Row).ThenBy(item => item.Column).ToArray();
                var occupied = new HashSet<long>();
                var output = new List<ExportCell>();
                foreach (var seed in seeds)
                {
                    // Packs the anchor into one key, with the row in the high 32 bits and the
                    // column in the low 32. For example, row 2 and column 5 give
                    // 0x0000000200000005.
                    long key = ((long)seed.Row << 32) | (uint)seed.Column;
                    // Drops seeds that snap to zero height or width, and any seed whose top-left
                    // anchor is already taken.
                    if (seed.Row >= seed.RowEnd || seed.Column >= seed.ColumnEnd || !occupied.Add(key))
                    {
                        continue;
                    }

                    output.Add(new ExportCell(seed.Area, seed.Text, seed.Bordered, seed.Header != 0, seed.Bold));
                }
                // The sheet area runs from the origin to the last column and row edges, not to the
                // page size.
                yield return (UiText.Format($"Pagina {pageIndex + 1}"), Sheet(output, size, new Rect(0, 0, columns[^1], rows[^1]), styles));
            }
        }
        WriteWorkbook(zip, Sheets(), styles);
        // The workbook has already been written into the zip when this throws.
        if (!hasText)
        {
            throw new InvalidOperationException(UiText.Get("Il PDF non contiene testo estraibile. Esegui l'OCR prima di esportare."));
        }
    }

    /// <summary>
    /// Splits a line into cell-sized runs wherever the horizontal gap between neighbouring words
    /// reaches the threshold. A run is bold only if every one of its words uses a font whose name
    /// contains "Bold".
    /// </summary>
    private static IEnumerable<(PdfRectangle Bounds, string Text, bool Bold)> ExcelLineSegments(TextLineInfo line)
    {
        var words = line.Words.OrderBy(word => word.Bounds.Left).ToArray();
        // With zero or one word, the whole line becomes one segment with the line's own bounds and
        // text. An empty word list yields a non-bold segment.
        if (words.Length < 2)
        {
            yield return (line.Bounds, line.Text, words.Length > 0 && words[0].FontName.Contains("Bold", StringComparison.OrdinalIgnoreCase));
            yield break;
        }
        int start = 0;
        // The gap threshold is 1.15 line heights, clamped to 8 through 24. A 10-unit line splits
        // at gaps of 11.5 or more, and a 30-unit line splits at 24.
        double gap = Math.Clamp(line.Bounds.Height * 1.15, 8, 24);
        // The loop runs one step past the last word so that the final run is always emitted.
        for (int index = 1; index <= words.Length; index++)
        {
            if (index < words.Length && words[index].Bounds.Left - words[index - 1].Bounds.Right < gap)
            {
                continue;
            }
            var segment = words[start..index];
            // A run covers the line's full height and spans from its first word's left edge to the
            // widest right edge. When the run is the whole line, the line's own text is kept.
            // Otherwise the words are joined with single spaces.
            yield return (new PdfRectangle(segment[0].Bounds.Left, line.Bounds.Bottom,
                segment.Max(word => word.Bounds.Right), line.Bounds.Top), start == 0 && index == words.Length ? line.Text : string.Join(' ', segment.Select(word => word.Text)),
                segment.All(word => word.FontName.Contains("Bold", StringComparison.OrdinalIgnoreCase)));
            start = index;
        }
    }

    /// <summary>
    /// Rotation by 90 or 270 swaps the crop box width and height, so the size matches the page as
    /// displayed.
    /// </summary>
    private static Size PageSize(PdfPage page) => page.Rotation is 90 or 270
        ? new Size(page.CropBox.Height, page.CropBox.Width) : new Size(page.CropBox.Width, page.CropBox.Height);

    /// <summary>
    /// Only tables of at least two rows and two columns whose converted area is usable are
    /// produced. A table is skipped if none of its cells has a usable area.
    /// </summary>
    private static IEnumerable<ExportTable> NativeTables(PdfPage page, IReadOnlyList<LayoutBlock> blocks, Size size)
    {
        foreach (var block in blocks)
        {
            var table = block.Table;
            if (table is null || table.RowCount < 2 || table.ColumnCount < 2)
            {
                continue;
            }
            var area = ProfessionalPdf.ViewRect(page, block.Bounds);
            if (!Usable(area))
            {
                continue;
            }
            double[]? x = null, y = null;
            // Without ruling lines, cell bounds reflect only their text. The column and row
            // boundaries are therefore rebuilt so that neighbouring cells meet. Rows use negated y
            // values so that row 0, the highest on the page, gets the smallest value and the edges
            // stay ascending.
            if (!table.HasRules)
            {
                x = InferEdges(table.ColumnCount, block.Bounds.Left, block.Bounds.Right, table.Cells.Select(cell => (cell.Column, cell.ColumnSpan, cell.Bounds.Left, cell.Bounds.Right)));
                y = InferEdges(table.RowCount, -block.Bounds.Top, -block.Bounds.Bottom, table.Cells.Select(cell => (cell.Row, cell.RowSpan, -cell.Bounds.Top, -cell.Bounds.Bottom)));
            }
            var cells = table.Cells.Select(cell =>
            {
                // Rebuilt bounds undo the negation. The top is -y[Row], and the bottom is -y at
                // the row after the last spanned row.
                var bounds = x is null || y is null ? cell.Bounds :
                    new PdfRectangle(x[cell.Column], -y[cell.Row + cell.RowSpan], x[cell.Column + cell.ColumnSpan], -y[cell.Row]);
                return new ExportCell(ProfessionalPdf.ViewRect(page, bounds), cell.Text, table.HasRules, cell.Row == 0, false, null, null, true);
            }).Where(cell => Usable(cell.Area)).ToArray();
            if (cells.Length > 0)
            {
                yield return new ExportTable(area, cells, size);
            }
        }
    }

    /// <summary>
    /// Builds count+1 ascending boundaries between start and end from the cells' spans. A boundary
    /// is the midpoint between the furthest end of the cells that finish before it and the nearest
    /// start of the cells that begin at it.
    /// </summary>
    private static double[] InferEdges(int count, double start, double end, IEnumerable<(int Index, int Span, double A, double B)> cells)
    {
        var values = cells.ToArray();
        var edges = new double[count + 1];
        edges[0] = start;
        edges[^1] = end;
        for (int i = 1; i < count; i++)
        {
            double before = values.Where(cell => cell.Index + cell.Span == i).Select(cell => cell.B).DefaultIfEmpty(double.NaN).Max();
            double after = values.Where(cell => cell.Index == i).Select(cell => cell.A).DefaultIfEmpty(double.NaN).Min();
            // Example for two columns from 0 to 100: cell 0 ends at 40 and cell 1 starts at 50,
            // giving 45. If only a start exists, it is used as is. If no start exists, the range
            // is split evenly, giving 50.
            double value = double.IsFinite(before) && double.IsFinite(after) ? (before + after) / 2 :
                double.IsFinite(after) ? after : start + (end - start) * i / count;
            // Clamping to the previous boundary and to the end keeps the boundaries
            // non-decreasing, even when cells overlap.
            edges[i] = Math.Clamp(value, edges[i - 1], end);
        }
        return edges;
    }

    private static ExportTable OcrTable(RecognizedTable table, Rect region, Size size)
    {
        var cells = table.Regions().Select(cell => new ExportCell(PlaceIn(region, cell.Bounds), cell.Text,
            table.Bordered, cell.Row == 0, false, null, null, true)).ToArray();
        return new ExportTable(PlaceIn(region, table.Bounds), cells, size);
    }
    /// <summary>
    /// Maps a rectangle given in fractions of the parent into the parent's coordinates. For
    /// example, parent (100,200,50,40) with relative (.5,.25,.2,.5) gives (125,210,10,20).
    /// </summary>
    private static Rect PlaceIn(Rect parent, Rect relative) => new(parent.X + relative.X * parent.Width,
        parent.Y + relative.Y * parent.Height, relative.Width * parent.Width, relative.Height * parent.Height);
    /// <summary>
    /// Rejects empty rectangles and any rectangle whose width or height is .0001 or less.
    /// </summary>
    private static bool Usable(Rect area) => !area.IsEmpty && area.Width > .0001 && area.Height > .0001;
    /// <summary>
    /// Returns the fraction of other's area that lies inside covering, from 0 to 1. Rectangles that
    /// do not intersect give an empty intersection and therefore 0.
    /// </summary>
    private static double Overlap(Rect covering, Rect other)
    {
        var intersection = Rect.Intersect(covering, other);
        return Usable(intersection) && Usable(other) ? intersection.Width * intersection.Height / (other.Width * other.Height) : 0;
    }
    /// <summary>
    /// Sorts the points and keeps a point only when it is more than the tolerance beyond the last
    /// kept value. A cluster of near-equal coordinates collapses to its smallest member. The result
    /// is ascending, which NearestEdge relies on.
    /// </summary>
    private static double[] Edges(IEnumerable<double> points, double extent)
    {
        var values = new List<double>();
        // The tolerance is .65 divided by the extent, with extents up to 1 giving .65. An extent
        // of 650 gives .001.
        double tolerance = .65 / Math.Max(1, extent);
        foreach (double point in points.Order())
        {
            if (values.Count == 0 || point - values[^1] > tolerance)
            {
                values.Add(point);
            }
        }
        return values.ToArray();
    }

    /// <summary>
    /// Expects ascending edges. It returns the exact index on a match, 0 below the first edge and
    /// the last index above the last edge. Otherwise it returns the nearer neighbour, with ties
    /// going to the lower one. For edges [0,10,20] and value 14, it returns 1.
    /// </summary>
    private static int NearestEdge(double[] edges, double value)
    {
        int index = Array.BinarySearch(edges, value);
        if (index >= 0)
        {
            return index;
        }
        index = ~index;
        if (index == 0)
        {
            return 0;
        }
        return index == edges.Length || value - edges[index - 1] <= edges[index] - value ? index - 1 : index;
    }

        /// <summary>
        /// Builds a presentation graphic frame holding a drawing table. The grid's fractional
        /// bounds, column positions and row positions are scaled by width and height and shifted by
        /// the offsets. Every column width and row height is at least 1, so even a zero-size cell
        /// still produces a valid value.
        /// </summary>
        private static XElement SlideTable(RecognizedTable grid, long offsetX, long offsetY, long width, long height, int id)
        {
            XNamespace p = "http://schemas.openxmlformats.org/presentationml/2006/main";
            XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
            var spans = grid.Spans ?? [];
            return new XElement(p + "graphicFrame",
                new XElement(p + "nvGraphicFramePr", new XElement(p + "cNvPr", new XAttribute("id", id),
                    new XAttribute("name", $"Tabella {id}")), new XElement(p + "cNvGraphicFramePr"), new XElement(p + "nvPr")),
                new XElement(p + "xfrm", Point(a + "off", offsetX + (long)(grid.Bounds.X * width), offsetY + (long)(grid.Bounds.Y * height)),
                    Extent(a + "ext", (long)(grid.Bounds.Width * width), (long)(grid.Bounds.Height * height))),
                new XElement(a + "graphic", new XElement(a + "graphicData", new XAttribute("uri", "http://schemas.openxmlformats.org/drawingml/2006/table"),
                    new XElement(a + "tbl", new XElement(a + "tblPr"), new XElement(a + "tblGrid", Enumerable.Range(1, grid.X.Length - 1)
                        .Select(column => new XElement(a + "gridCol", new XAttribute("w", Math.Max(1L, (long)((grid.X[column] - grid.X[column - 1]) * width)))))),
                    Enumerable.Range(0, grid.Cells.Length).Select(row => new XElement(a + "tr",
                        new XAttribute("h", Math.Max(1L, (long)((grid.Y[row + 1] - grid.Y[row]) * height))),
                        Enumerable.Range(0, grid.Cells[row].Length).Select(column => SlideTableCell(grid, spans, row, column, height, a))))))));
        }
        /// <summary>
        /// Produces a fixed theme: a twelve-colour scheme, Arial for the Latin, East Asian and
        /// complex-script faces of both the major and minor fonts, and a format scheme whose fill,
        /// line, effect and background lists have three entries each. The line widths 12700, 25400
        /// and 38100 are in drawing units, where 12700 equals one point.
        /// </summary>
        private static XElement PresentationTheme(XNamespace a)
        {
            var colors = new (string Name, string Value)[]
            {
                ("dk1","172F32"), ("lt1","FFFFFF"), ("dk2","263E46"), ("lt2","EDF5F3"),
                ("accent1","086B60"), ("accent2","187E97"), ("accent3","A85632"),
                ("accent4","7757A2"), ("accent5","46763D"), ("accent6","A95F6C"),
                ("hlink","0068AD"), ("folHlink","724A9E")
            };
            return new XElement(a + "theme", new XAttribute("name", "RG-PdfPro"),
                new XElement(a + "themeElements",
                    new XElement(a + "clrScheme", new XAttribute("name", "RG-PdfPro"), colors.Select(color => new XElement(a + color.Name,
                        new XElement(a + "srgbClr", new XAttribute("val", color.Value))))),
                    new XElement(a + "fontScheme", new XAttribute("name", "Arial"), Font("majorFont"), Font("minorFont")),
                    new XElement(a + "fmtScheme", new XAttribute("name", "RG-PdfPro"),
                        new XElement(a + "fillStyleLst", Fill(), Fill(), Fill()),
                        new XElement(a + "lnStyleLst", new[] { 12700, 25400, 38100 }.Select(width => new XElement(a + "ln", new XAttribute("w", width),
                            new XElement(a + "solidFill", new XElement(a + "schemeClr", new XAttribute("val", "tx1")))))),
                        new XElement(a + "effectStyleLst", Enumerable.Range(0, 3).Select(_ => new XElement(a + "effectStyle", new XElement(a + "effectLst")))),
                        new XElement(a + "bgFillStyleLst", Fill(), Fill(), Fill()))));
            XElement Font(string name) => new XElement(a + name, new XElement(a + "latin", new XAttribute("typeface", "Arial")),
                new XElement(a + "ea", new XAttribute("typeface", "Arial")), new XElement(a + "cs", new XAttribute("typeface", "Arial")));
            XElement Fill() => new(a + "solidFill", new XElement(a + "schemeClr", new XAttribute("val", "bg1")));
        }
        private static XElement Point(XName name, long x, long y) => new(name, new XAttribute("x", x), new XAttribute("y", y));
        private static XElement Extent(XName name, long x, long y) => new(name, new XAttribute("cx", x), new XAttribute("cy", y));
        /// <summary>
        /// Writes [Content_Types].xml with default types for rels and xml, plus png when images is
        /// set. Each listed part gets an override, and its name is prefixed with a slash because
        /// override part names are absolute.
        /// </summary>
        private static void AddTypes(ZipArchive zip, IEnumerable<(string Part, string Type)> parts, bool images = false) => Xml(zip, "[Content_Types].xml", new XElement(Types + "Types",
                new XElement(Types + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(Types + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                images ? new XElement(Types + "Default", new XAttribute("Extension", "png"), new XAttribute("ContentType", "image/png")) : null,
                parts.Select(part => new XElement(Types + "Override", new XAttribute("PartName", "/" + part.Part), new XAttribute("ContentType", part.Type)))));
        /// <summary>
        /// Each relationship type is given as a short suffix, which is appended to the package's
        /// relationship namespace.
        /// </summary>
        private static void AddRels(ZipArchive zip, string part, IEnumerable<(string Id, string Type, string Target)> entries) => Xml(zip, part,
                new XElement(Rel + "Relationships", entries.Select(item => new XElement(Rel + "Relationship", new XAttribute("Id", item.Id),
                    new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/" + item.Type), new XAttribute("Target", item.Target)))));
        /// <summary>
        /// Each call adds a new zip entry, written as UTF-8 without a byte-order mark.
        /// </summary>
        private static void Xml(ZipArchive zip, string name, XElement root)
        {
            using var stream = zip.CreateEntry(name).Open();
            using var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
            new XDocument(root).Save(writer);
        }
        private static string Clean(string text)
        {
            var builder = new System.Text.StringBuilder(text.Length);
            foreach (var rune in text.EnumerateRunes()) if (rune.Value > 0xFFFF || XmlConvert.IsXmlChar((char)rune.Value)) builder.Append(rune.ToString());
            return builder.ToString();
        }
}
