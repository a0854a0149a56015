/*
 * Converts a Word, Excel or PowerPoint package into a new PDF file by reading the package's XML
 * parts and rebuilding their content on PDF pages. Write picks a converter by file extension; Word
 * and Excel flow paragraphs and tables through a layout document, while PowerPoint draws each
 * slide's shapes at fixed positions on its own page. All three resolve parts and images through
 * the shared Read, Relationships and TryImage helpers, and they share one lazily loaded TrueType
 * font. Cancellation is checked between elements, so a long conversion can stop partway.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using CydeVan;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Layout;
using CydeVan.Images;

namespace PdfStudioPro;
internal static class OfficeImports
{
    private static readonly XNamespace Relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    /// <summary>
    /// The font file is read from the system fonts folder only when first used, so a missing file
    /// fails the first conversion that needs text, not type initialisation.
    /// </summary>
    private static readonly Lazy<PdfTrueTypeFont> Font = new(() => PdfTrueTypeFont.FromFile(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"), 0));

    internal static bool Supports(string path) => Path.GetExtension(path).ToLowerInvariant() is ".docx" or ".xlsx" or ".pptx";

    internal static void Write(string input, string output, CancellationToken cancellation)
    {
        using var package = ZipFile.OpenRead(input);
        using var pdf = PdfDocument.Create();
        switch (Path.GetExtension(input).ToLowerInvariant())
        {
            case ".docx": Word(package, pdf, cancellation); break;
            case ".xlsx": Excel(package, pdf, cancellation); break;
            case ".pptx": PowerPoint(package, pdf, cancellation); break;
            default: throw new ArgumentException(UiText.Get("Formato Office non supportato."), nameof(input));
        }
        // A cancellation that arrives after the last check inside a converter still stops the run
        // before anything is written.
        cancellation.ThrowIfCancellationRequested();
        // A package with no convertible content still yields a one-page PDF, so the saved file is
        // never pageless.
        if (pdf.PageCount == 0) pdf.AddPage();
        // CreateNew throws if the output file already exists, so an existing file is never
        // overwritten.
        using var stream = new FileStream(output, FileMode.CreateNew);
        pdf.Save(stream);
    }

    private static void Word(ZipArchive package, PdfDocument pdf, CancellationToken token)
    {
        var document = Read(package, "word/document.xml");
        var body = Element(document, "body");
        var section = body == null ? null : Element(body, "sectPr");
        var size = section == null ? null : Element(section, "pgSz");
        var links = Relationships(package, "word/document.xml");
        using var layout = new LayoutDocument(pdf);
        // Word stores page size in twentieths of a point; the defaults 11906 by 16838 become 595.3
        // by 841.9 points.
        double pageWidth = AttrNumber(size, "w", 11906) / 20d;
        double pageHeight = AttrNumber(size, "h", 16838) / 20d;
        // Sizes outside 120 to 14400 points on either side are ignored and the layout keeps its
        // own page size.
        if (pageWidth is >= 120 and <= 14400 && pageHeight is >= 120 and <= 14400) layout.PageSize = new PdfRectangle(0, 0, pageWidth, pageHeight);
        foreach (var child in body?.Elements() ?? [])
        {
            token.ThrowIfCancellationRequested();
            if (child.Name.LocalName == "p")
            {
                var properties = Element(child, "pPr");
                string style = Attribute(properties == null ? null : Element(properties, "pStyle"), "val");
                string text = Text(child);
                if (text.Length > 0)
                {
                    // Any style id containing "Heading" in any case counts as a heading.
                    bool heading = style?.Contains("Heading", StringComparison.OrdinalIgnoreCase) ?? false;
                    var font = ElementsDeep(child, "sz").FirstOrDefault();
                    // Word font sizes are in half-points, taken from the first sz anywhere in the
                    // paragraph: the defaults 32 and 22 give 16 and 11 points, and the result is
                    // clamped to 5 through 144.
                    var paragraph = new Paragraph(text, Font.Value, Math.Clamp(AttrNumber(font, "val", heading ? 32 : 22) / 2d, 5, 144));
                    // Alignment is set only when the paragraph has properties; a missing or
                    // unknown jc value falls to left.
                    if (properties != null) paragraph.Alignment = Attribute(Element(properties, "jc"), "val") switch
                    {
                        "center" => TextAlignment.Center,
                        "right" or "end" => TextAlignment.Right,
                        "both" => TextAlignment.Justify,
                        _ => TextAlignment.Left,
                    };
                    layout.Add(heading ? paragraph.AsHeading() : paragraph);
                }
                foreach (var blip in ElementsDeep(child, "blip"))
                {
                    // A paragraph can hold images even when its text is empty, so images are
                    // handled outside the text check.
                    var image = TryImage(package, links, (string)blip.Attribute(Relations + "embed"));
                    if (image != null)
                    {
                        // Widths are in EMU, 12700 per point, so the default 5080000 is 400
                        // points; the first extent in the paragraph is used for every image in it,
                        // clamped between 12 points and the page width less 80.
                        double width = AttrNumber(ElementsDeep(child, "extent").FirstOrDefault(), "cx", 5080000) / 12700d;
                        layout.Add(new ImageElement(image) { Width = Math.Clamp(width, 12, Math.Max(12, pageWidth - 80)) });
                    }
                }
                // A page break comes from an explicit page-type br, or from a paragraph-level
                // section break whose type is missing or nextPage.
                if (ElementsDeep(child, "br").Any(item => Attribute(item, "type") == "page")
                    || (properties != null && Element(properties, "sectPr") is { } break_section && Attribute(Element(break_section, "type"), "val") is null or "nextPage"))
                    layout.NewPage();
            }
            else if (child.Name.LocalName == "tbl")
            {
                // Cell text is gathered per row before the table is built, so rows may have
                // different cell counts here.
                var rows = Elements(child, "tr").Select(row => Elements(row, "tc").Select(Text).ToArray()).ToArray();
                // Column count is the widest row capped at 24; cells past that are dropped and
                // shorter rows are padded with empty strings below.
                int columns = Math.Min(24, rows.Select(row => row.Length).DefaultIfEmpty(0).Max());
                if (columns == 0) continue;
                var table = Table.WithColumns(columns);
                table.Font = Font.Value;
                foreach (var row in rows) for (int index = 0; index < columns; index++) table.AddCell(index < row.Length ? row[index] : "");
                layout.Add(table);
            }
        }
    }

    private static void Excel(ZipArchive package, PdfDocument pdf, CancellationToken token)
    {
        var workbook = Read(package, "xl/workbook.xml");
        var links = Relationships(package, "xl/workbook.xml");
        // Cells of type "s" store an index into this array; without a shared-strings part every
        // such index is out of range and the raw value is kept.
        var shared = package.GetEntry("xl/sharedStrings.xml") == null ? [] : Elements(Read(package, "xl/sharedStrings.xml"), "si").Select(Text).ToArray();
        using var layout = new LayoutDocument(pdf);
        foreach (var sheet in ElementsDeep(workbook, "sheet"))
        {
            token.ThrowIfCancellationRequested();
            string id = Id(sheet);
            // Sheets whose relationship id is missing or unresolvable are skipped without a
            // heading.
            if (id == null || !links.TryGetValue(id, out string path)) continue;
            var rows = new List<Dictionary<int, string>>();
            var columns = new SortedSet<int>();
            foreach (var row in ElementsDeep(Read(package, path), "row"))
            {
                token.ThrowIfCancellationRequested();
                var cells = new Dictionary<int, string>();
                foreach (var cell in Elements(row, "c"))
                {
                    string type = Attribute(cell, "t") ?? "";
                    string value = Element(cell, "v")?.Value ?? "";
                    // The uint casts reject negative indices as well as those past the end.
                    if (type == "s" && int.TryParse(value, out int shared_index) && (uint)shared_index < (uint)shared.Length) value = shared[shared_index];
                    else if (type == "inlineStr") value = Text(cell);
                    else if (type == "b") value = value == "1" ? "VERO" : "FALSO";
                    // Empty cells add neither a value nor a column, so fully empty columns never
                    // appear in the output.
                    if (value.Length == 0) continue;
                    // When the r reference is missing or invalid, the cell takes the position
                    // after the cells already read in this row.
                    int column = Column(Attribute(cell, "r"), cells.Count + 1);
                    columns.Add(column); cells[column] = value;
                }
                if (cells.Count > 0) rows.Add(cells);
            }
            layout.Add(new Paragraph(Attribute(sheet, "name") ?? "Foglio", Font.Value, 16).AsHeading());
            // Used columns are split into bands of eight in ascending order, each rendered as its
            // own table; for columns 1, 2 and 30 with a ninth used column, the first band holds
            // eight of them and the second the rest.
            foreach (int[] band in columns.Chunk(8))
            {
                var table = Table.WithColumns(band.Length);
                table.Font = table.HeaderFont = Font.Value;
                foreach (int column in band) table.AddHeaderCell(ColumnName(column));
                foreach (var row in rows)
                {
                    // Rows with no value in this band are left out of that band's table.
                    if (!band.Any(row.ContainsKey)) continue;
                    foreach (int column in band) table.AddCell(row.GetValueOrDefault(column, ""));
                }
                layout.Add(table);
            }
        }
    }

    private static void PowerPoint(ZipArchive package, PdfDocument pdf, CancellationToken token)
    {
        var presentation = Read(package, "ppt/presentation.xml");
        var links = Relationships(package, "ppt/presentation.xml");
        var slide_size = Element(presentation, "sldSz");
        // Slide size is in EMU; the defaults 12192000 by 6858000 give 960 by 540 points, clamped
        // to 100 through 14400.
        double width = Math.Clamp(AttrNumber(slide_size, "cx", 12192000) / 12700d, 100, 14400);
        double height = Math.Clamp(AttrNumber(slide_size, "cy", 6858000) / 12700d, 100, 14400);
        foreach (var id in ElementsDeep(presentation, "sldId"))
        {
            token.ThrowIfCancellationRequested();
            string relation = Id(id);
            if (relation == null || !links.TryGetValue(relation, out string path)) continue;
            var slide = Read(package, path);
            var slide_links = Relationships(package, path);
            using var canvas = pdf.AddPage(new PdfRectangle(0, 0, width, height)).GetCanvas();
            // Tracks the bottom edge of the last placed shape, so shapes without an offset stack
            // below it.
            double cursor = 24;
            foreach (var shape in ElementsDeep(slide, "spTree").SelectMany(tree => tree.Elements()))
            {
                token.ThrowIfCancellationRequested();
                string kind = shape.Name.LocalName;
                if (kind is not ("sp" or "pic")) continue;
                var transform = ElementsDeep(shape, "xfrm").FirstOrDefault();
                var offset = transform == null ? null : Element(transform, "off");
                var size = transform == null ? null : Element(transform, "ext");
                // Missing geometry falls back to x at 24 points, y at the cursor, width of the
                // slide less 48 and height of 42 points.
                double x = AttrNumber(offset, "x", 304800) / 12700d;
                double y = AttrNumber(offset, "y", cursor * 12700) / 12700d;
                double shapeWidth = AttrNumber(size, "cx", (width - 48) * 12700) / 12700d;
                double shapeHeight = AttrNumber(size, "cy", 533400) / 12700d;
                // Shapes with no area or lying wholly outside the slide are skipped and do not
                // move the cursor.
                if (shapeWidth <= 0 || shapeHeight <= 0 || x + shapeWidth <= 0 || y + shapeHeight <= 0 || x >= width || y >= height) continue;
                cursor = y + shapeHeight;
                if (kind == "pic")
                {
                    string relation_id = ElementsDeep(shape, "blip").FirstOrDefault()?.Attribute(Relations + "embed")?.Value;
                    // PDF y runs upward from the bottom, so the top-down slide y is flipped: a
                    // shape at y 100 and height 50 on a 540-point slide starts at 390.
                    if (TryImage(package, slide_links, relation_id) is { } image) canvas.DrawImage(image, x, height - y - shapeHeight, shapeWidth, shapeHeight);
                }
                else if (Element(shape, "txBody") is { } body)
                {
                    string text = string.Join(Environment.NewLine, Elements(body, "p").Select(Text));
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    var run_properties = ElementsDeep(body, "rPr").FirstOrDefault();
                    // PowerPoint sizes are in hundredths of a point, so the default 1800 is 18
                    // points; only the first run's size is used for the whole box.
                    double font_size = Math.Clamp(AttrNumber(run_properties, "sz", 1800) / 100d, 5, 200);
                    canvas.DrawTextBox(text, Font.Value, font_size, new PdfRectangle(x, height - y - shapeHeight, x + shapeWidth, height - y));
                }
            }
        }
    }

    private static XElement Read(ZipArchive package, string path)
    {
        var entry = package.GetEntry(path) ?? throw new InvalidDataException(UiText.Format($"Parte Office mancante · {path}"));
        // The check uses the entry's uncompressed length, so oversized parts are refused before
        // any decompression.
        if (entry.Length > 32L * 1024 * 1024) throw new InvalidDataException(UiText.Get("Una parte del documento Office supera 32 MB."));
        using var stream = entry.Open();
        // DTDs are refused and external resolution is off, and the character limit matches the
        // byte limit above.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32L * 1024 * 1024 };
        using var reader = XmlReader.Create(stream, settings);
        return XElement.Load(reader);
    }

    private static Dictionary<string, string> Relationships(ZipArchive package, string part)
    {
        int slash = part.LastIndexOf('/');
        string folder = part[..(slash + 1)];
        // For word/document.xml this yields word/_rels/document.xml.rels.
        string rel = folder + "_rels/" + part[(slash + 1)..] + ".rels";
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (package.GetEntry(rel) == null) return result;
        // Targets are resolved against a fixed placeholder host so relative paths such as
        // ../media/a.png become package paths; any target that resolves to another host is
        // dropped.
        var base_uri = new Uri(new Uri("https://office.invalid/"), part);
        foreach (var relationship in Elements(Read(package, rel), "Relationship"))
        {
            if (Attribute(relationship, "TargetMode") == "External") continue;
            string id = Attribute(relationship, "Id");
            string target = Attribute(relationship, "Target");
            if (id != null && target != null && Uri.TryCreate(base_uri, target, out Uri? uri) && uri.Host == base_uri.Host)
                result.TryAdd(id, Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')));
        }
        return result;
    }

    private static PdfImage? TryImage(ZipArchive package, Dictionary<string, string> links, string id)
    {
        // Null is returned for an unknown id, a missing or oversized entry, or an extension other
        // than png or jpeg.
        if (id == null || !links.TryGetValue(id, out string path)) return null;
        var entry = package.GetEntry(path);
        if (entry == null || entry.Length > 32L * 1024 * 1024) return null;
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is not (".png" or ".jpg" or ".jpeg")) return null;
        using var stream = entry.Open();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return PdfImage.FromBytes(memory.ToArray());
    }
    private static string Id(XElement element) => (string)element.Attribute(Relations + "id");
    /// <summary>
    /// Joins every t descendant with no separator, so text split across runs reads as one string.
    /// </summary>
    private static string Text(XElement root) => string.Concat(ElementsDeep(root, "t").Select(part => part.Value));
    private static XElement? Element(XElement root, string local) => Elements(root, local).FirstOrDefault();
    private static IEnumerable<XElement> Elements(XElement root, string local) => root.Elements().Where(e => e.Name.LocalName == local);
    private static IEnumerable<XElement> ElementsDeep(XElement root, string local) => root.Descendants().Where(e => e.Name.LocalName == local);
    private static string? Attribute(XElement? root, string local) => root?.Attributes().FirstOrDefault(a => a.Name.LocalName == local)?.Value;
    private static double AttrNumber(XElement? root, string attr, double fallback) => double.TryParse(Attribute(root, attr), NumberStyles.Float, Invariant, out double value) && double.IsFinite(value) ? value : fallback;
    private static int Column(string reference, int fallback)
    {
        int value = 0; string text = reference ?? "";
        // Only leading capital letters count; for "AB12", A gives 1, then B gives 1 × 26 + 2 = 28,
        // and the digit stops the loop. Values past 16384 fall back.
        for (int index = 0; index < text.Length; index++) { char ch = text[index]; if (ch is < 'A' or > 'Z') break; value = value * 26 + ch - 64; if (value > 16384) return fallback; }
        return value > 0 ? value : fallback;
    }
    private static string ColumnName(int index)
    {
        // Works in bijective base 26: 28 becomes index 27, giving B, then 0, giving A, so the
        // result is "AB".
        string result = ""; while (index > 0) { index--; result = (char)('A' + index % 26) + result; index /= 26; }
        return result;
    }
}
