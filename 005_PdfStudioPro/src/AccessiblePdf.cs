using CydeVan;
using CydeVan.Fonts;
using CydeVan.Layout;

namespace PdfStudioPro;

/// <summary>
/// The text-only accessible copy of a PDF: the text of each page, read from its glyphs or, on a
/// scanned page without text, by OCR, written as tagged paragraphs in reading order with the
/// document's language and title.
/// </summary>
internal static class AccessiblePdf
{
    internal static void Write(string source, string? password, string output, string title, string language, CancellationToken token)
    {
        int pages = PdfEngine.Inspect(source, password).Pages;
        using var pdf = PdfDocument.Create();
        pdf.EnableTagging();
        pdf.Language = language;
        pdf.Info.Title = title;
        pdf.ViewerPreferences.DisplayDocTitle = true;
        var font = PdfTrueTypeFont.FromFile(TextFace.InstalledFontPath("arial"));
        ImageRecognition? recognizer = null;
        using (var layout = new LayoutDocument(pdf))
        {
            for (int index = 0; index < pages; index++)
            {
                token.ThrowIfCancellationRequested();
                // Each source page starts a page of its own, so page numbers still match.
                layout.NewPage();
                var paragraphs = GlyphParagraphs(PdfEngine.ReadGlyphs(source, index, password));
                if (paragraphs.Length == 0)
                {
                    // A page without text is read as a scan at about 300 dpi.
                    var bitmap = PdfEngine.Render(source, password, index, 300 / 72d, 3508).Bitmap;
                    paragraphs = (recognizer ??= new ImageRecognition()).ReadLayout(bitmap, token).Paragraphs
                        .Select(lines => (string.Join(" ", lines.Select(line => line.Text.Trim())), lines[0].Bold)).ToArray();
                }
                foreach (var (text, heading) in paragraphs)
                {
                    var paragraph = new Paragraph(text, font, heading ? 14 : 11);
                    layout.Add(heading ? paragraph.AsHeading(2) : paragraph);
                }
            }
        }
        if (pdf.PageCount == 0) pdf.AddPage();
        token.ThrowIfCancellationRequested();
        using var stream = new FileStream(output, FileMode.CreateNew);
        pdf.Save(stream);
    }

    /// <summary>
    /// Joins the glyphs into lines at their line breaks, and the lines into paragraphs; a paragraph
    /// ends where the gap to the next line is more than half a line high.
    /// </summary>
    static (string Text, bool Heading)[] GlyphParagraphs(PdfEngine.TextGlyph[] glyphs)
    {
        var lines = new List<(string Text, System.Windows.Rect Bounds)>();
        var text = new System.Text.StringBuilder();
        var bounds = System.Windows.Rect.Empty;
        void EndLine()
        {
            if (text.ToString().Trim() is { Length: > 0 } line) lines.Add((line, bounds));
            text.Clear();
            bounds = System.Windows.Rect.Empty;
        }
        foreach (var glyph in glyphs)
        {
            if (glyph.Separator == "\r\n") EndLine();
            else text.Append(glyph.Separator);
            text.Append(glyph.Text);
            bounds.Union(glyph.Bounds);
        }
        EndLine();
        var paragraphs = new List<(string, bool)>();
        for (int start = 0, end; start < lines.Count; start = end)
        {
            for (end = start + 1; end < lines.Count; end++)
            {
                var (above, below) = (lines[end - 1].Bounds, lines[end].Bounds);
                if (below.Top - above.Bottom > Math.Max(above.Height, below.Height) / 2) break;
            }
            paragraphs.Add((string.Join(" ", lines.Skip(start).Take(end - start).Select(line => line.Text)), false));
        }
        return paragraphs.ToArray();
    }
}
