/*
 * Flows a heading, a hyphenated justified paragraph, a numbered list, an image and a long table
 * over small pages with header and footer callbacks, then checks the extracted text page by page.
 * A second test exercises line breaking and pattern hyphenation directly.
 */
using CydeVan;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.Layout;
using Xunit;

namespace Tests.CydeVanLibrary;

public class LayoutTests
{
    // Liang's example patterns: hy-phen-ation.
    private static readonly PatternHyphenator English = new(["hy3ph", "he2n", "hena4", "hen5at", "1na", "n2at", "1tio", "2io", "o2n"]);

    [Fact]
    public void LayoutFlowsHeadingParagraphListImageAndTableOverPagesWithHeaderAndFooter()
    {
        using var doc = PdfDocument.Create();
        // Pages are 300 × 400 with 20-point margins all round.
        using (var layout = new LayoutDocument(doc, new PdfRectangle(0, 0, 300, 400), new Thickness(20)))
        {
            layout.Header = page => page.Canvas.DrawText("Quarterly", PdfStandardFont.Helvetica, 8, page.ContentArea.Left, 390);
            // Every page, the first included, must show the final total, "of 3".
            layout.Footer = page => page.Canvas.DrawText($"Page {page.PageNumber} of {page.TotalPages}", PdfStandardFont.Helvetica, 8, 150, 5);
            layout.Add(new Paragraph("Report", PdfStandardFont.HelveticaBold, 16).AsHeading(1));
            layout.Add(new Paragraph(string.Join(" ", Enumerable.Repeat("hyphenation", 8))) { Hyphenator = English, Alignment = TextAlignment.Justify });
            // Numbering starts at 3, so the items read iii and iv.
            var list = new ListElement(ListStyle.LowerRoman) { StartNumber = 3 };
            layout.Add(list.AddItems("first", "second"));
            layout.Add(new ImageElement(PdfImage.FromPixels(2, 2, new byte[12], 3), 40));
            var table = new Table(1, 2);
            table.AddHeaderCell("Key");
            table.AddHeaderCell("Value");
            // Thirty rows overflow the first page, and the header row is repeated at the top of
            // the next.
            for (int i = 1; i <= 30; i++) { table.AddCell($"k{i}"); table.AddCell($"v{i}"); }
            layout.Add(table);
            layout.Add(new PageBreak());
            layout.Add("The end");
        }
        using var saved = PdfDocument.Open(doc.ToArray());
        var pages = Enumerable.Range(1, saved.PageCount).Select(n => saved.GetPage(n).ExtractText().Split('\n', StringSplitOptions.TrimEntries)).ToList();
        Assert.Equal(3, pages.Count);
        Assert.Equal(["Quarterly", "Report"], pages[0][..2]);
        Assert.EndsWith("hy-", pages[0][2]);
        Assert.Contains("iii. first", pages[0]);
        Assert.Contains("iv. second", pages[0]);
        Assert.Single(saved.GetPage(1).ExtractImages());
        int last = Array.FindLastIndex(pages[0], line => line.StartsWith('k'));
        // The second page resumes where the first stopped: if the first page's last row is k12,
        // the line after "Key Value" must be "k13 v13".
        Assert.Equal(["Quarterly", "Key Value", $"k{int.Parse(pages[0][last].Split(' ')[0][1..]) + 1} v{int.Parse(pages[0][last].Split(' ')[0][1..]) + 1}"], pages[1][..3]);
        Assert.Contains("k30 v30", pages[1]);
        Assert.Equal(["Quarterly", "The end", "Page 3 of 3"], pages[2]);
        Assert.All(pages.Select((lines, i) => (lines, i)), p => Assert.Equal($"Page {p.i + 1} of 3", p.lines[^1]));
        Assert.Equal("Report", saved.Outlines.Children.Single().Title);
    }

    [Fact]
    public void LinesBreakAtHyphensAndPatternsBeforeSplittingWords()
    {
        var font = PdfStandardFont.Helvetica;
        // A 60-point line breaks after the existing hyphens, and a piece still too wide is cut at
        // the last character that fits.
        Assert.Equal(["a word-with-", "hyphen-insid", "e"], TextLayout.BreakLines("a word-with-hyphen-inside", font, 10, 60));
        Assert.Equal(["supercal", "ifragilisti", "c"], TextLayout.BreakLines("supercalifragilistic", font, 10, 40));
        // \r\n and \n both end a line, an empty line stays as "", and the tab becomes a space.
        Assert.Equal(["a", "b", "", "c d"], TextLayout.BreakLines("a\r\nb\n\nc\td", font, 10, 100));
        var tex = PatternHyphenator.FromTex("% Liang\n\\patterns{hy3ph he2n hena4 % hen5at\n hen5at 1na n2at 1tio 2io o2n}\n\\hyphenation{as-so-ciate}", rightMin: 6);
        // rightMin 6 needs six letters after a break: position 6 leaves "ation" (5 letters), so
        // only 2 remains.
        Assert.Equal([2], tex.GetBreakPoints("Hyphenation"));
        // The \hyphenation exception as-so-ciate gives 2 and 4, even though 4 leaves only five
        // letters.
        Assert.Equal([2, 4], tex.GetBreakPoints("Associate"));
        Assert.Equal([2, 6], English.GetBreakPoints("hyphenation"));
    }
}
