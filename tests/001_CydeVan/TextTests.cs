/*
 * Builds PDFs in memory with the canvas API and checks what text extraction, search and layout
 * analysis read back. The first test draws two columns plus invisible, hidden-layer and rotated
 * text, then checks reading order, options, hit rectangles, letters and words. The second draws
 * headings, a hyphenated paragraph, a list, a ruled table and a footer, then checks the block
 * kinds and the Markdown, hOCR, ALTO and PAGE XML exports. Expected positions come from the drawn
 * coordinates and the font's own width metrics.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CydeVan;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Text;
using Xunit;

namespace Tests.CydeVanLibrary;

/// <summary>Text extraction and search, layout analysis and its exports.</summary>
public class TextTests
{
    private static readonly PdfStandardFont Regular = PdfStandardFont.Helvetica, Bold = PdfStandardFont.HelveticaBold;

    [Fact]
    public void ExtractsInReadingOrderAndFindsTextWhereItIsDrawn()
    {
        using var document = PdfDocument.Create();
        var page = document.AddPage();
        var notes = document.AddLayer("Notes", visible: false);
        using (var canvas = page.GetCanvas())
        {
            // Three rows on baselines 700, 688 and 676, with a left cell at x 72 and a right cell
            // at x 320, give column detection two columns to find.
            for (int i = 0; i < 3; i++)
                canvas.DrawText($"Left {i} of the column", Regular, 10, 72, 700 - i * 12).DrawText($"Right {i} of the column", Regular, 10, 320, 700 - i * 12);
            // Invisible rendering draws no glyphs, but the letters are still extracted, as the
            // full text and the IsVisible check show.
            canvas.BeginText().SetFont(Regular, 12).SetTextRenderingMode(TextRenderingMode.Invisible).SetTextPosition(72, 580).ShowText("Invisible").EndText();
            // The layer was added with visible: false, so this note is extracted only while hidden
            // layers are included.
            canvas.Layer(notes, c => c.DrawText("Hidden note", Regular, 12, 72, 560));
            // The rotation is about the text origin, so the word runs upward from (500, 300);
            // RestoreState keeps the rotation off later drawing.
            canvas.SaveState().Rotate(90, 500, 300).DrawText("Upwards", Regular, 12, 500, 300).RestoreState();
        }
        document.AddPage().GetCanvas().DrawText("Second page", Regular, 12, 72, 700).Flush();

        // By default the left column is read before the right one, invisible and hidden-layer text
        // are kept, and pages are joined by a form feed.
        Assert.Equal("Left 0 of the column\nLeft 1 of the column\nLeft 2 of the column\nRight 0 of the column\nRight 1 of the column\n"
            + "Right 2 of the column\nInvisible\nHidden note\nUpwards\fSecond page", document.ExtractText());
        // Without column detection each baseline is read across the page, so the left and right
        // cells of a row join with a space.
        var options = new TextExtractionOptions { DetectColumns = false, IncludeHiddenLayers = false };
        Assert.StartsWith("Left 0 of the column Right 0 of the column\n", page.ExtractText(options));
        Assert.DoesNotContain("Hidden note", page.ExtractText(options));

        var hits = page.FindText("1 of the");
        // Both hits lie on the 688 baseline, and each left edge is the cell's x plus the width of
        // the text before the match: 72 plus the 10-point width of "Left ".
        Assert.Equal([Math.Round(72 + Regular.GetTextWidth("Left ", 10), 2), Math.Round(320 + Regular.GetTextWidth("Right ", 10), 2)], hits.Select(r => Math.Round(r.Left, 2)));
        Assert.All(hits, r => Assert.InRange(r.Bottom, 685, 689));
        // The total is 2 when the case-insensitive search and the ordinal search each find the
        // single "Right 2".
        Assert.Equal(2, page.FindText("RIGHT 2", StringComparison.OrdinalIgnoreCase).Count + page.FindText("Right 2").Count);
        var upwards = Assert.Single(page.FindText(new Regex(@"Up\w+")));
        // The upward run's box is taller than it is wide, and its bottom stays at the rotation
        // origin.
        Assert.True(upwards.Height > upwards.Width && upwards.Bottom == 300);
        var letters = PdfTextExtractor.ExtractLetters(page);
        Assert.Equal(90, letters.First(l => l.Text == "U").Angle);
        Assert.False(letters.First(l => l.Text == "I").IsVisible);
        // Words follow the same column order, so the sixth word begins the second left-column
        // line.
        Assert.Equal(["Left", "0", "of", "the", "column", "Left"], PdfTextExtractor.ExtractWords(page).Take(6).Select(w => w.Text));

        // Gaps made with character spacing after each word's last letter, as Ghostscript writes them.
        using var spaced = PdfDocument.Create();
        using (var canvas = spaced.AddPage().GetCanvas())
        {
            canvas.BeginText().SetFont(PdfStandardFont.TimesRoman, 10).SetTextPosition(72, 700);
            // Within one text object each ShowText continues where the last one ended. Spacing of
            // 2.75 is in force only while a word's last letter is shown, which widens the gap
            // after that letter. The extractor must read that gap as a space.
            foreach (var (body, last) in new[] { ("Th", "e"), ("quic", "k"), ("brow", "n") })
                canvas.ShowText(body).SetCharacterSpacing(2.75).ShowText(last).SetCharacterSpacing(0);
            canvas.ShowText("fox").EndText();
        }
        Assert.Equal("The quick brown fox", spaced.GetPage(1).ExtractText());
    }

    [Fact]
    public void AnalyzesLayoutAndExportsMarkdownHocrAltoAndPageXml()
    {
        using var document = PdfDocument.Create();
        using (var canvas = document.AddPage().GetCanvas())
        {
            canvas.DrawText("Annual Report", Bold, 24, 72, 760).DrawText("Introduction", Bold, 16, 72, 720)
                .DrawText("The results of the year are described here, long enough to", Regular, 11, 72, 695)
                .DrawText("wrap onto a second line of the same para-", Regular, 11, 72, 681)
                .DrawText("graph.", Regular, 11, 72, 667)
                .DrawText("• First point", Regular, 11, 72, 640).DrawText("• Second point", Regular, 11, 72, 626);
            // Row 0 is the bold header. Each cell is a stroked 100 by 20 rectangle with its text
            // inset 4 points right and 6 up, and this ruling yields the 3 by 2 grid.
            string[,] cells = { { "Item", "Qty" }, { "Apple", "3" }, { "Pear", "5" } };
            for (int row = 0; row < 3; row++)
                for (int column = 0; column < 2; column++)
                    canvas.SetLineWidth(0.5).Rectangle(72 + column * 100, 560 - row * 20, 100, 20).Stroke()
                        .DrawText(cells[row, column], row == 0 ? Bold : Regular, 10, 76 + column * 100, 566 - row * 20);
            // Small text near the bottom edge becomes the footer block, which the Markdown output
            // leaves out.
            canvas.DrawText("Page 1", Regular, 8, 290, 30);
        }

        var layout = PdfLayoutAnalyzer.Analyze(document.GetPage(1));
        Assert.Equal([LayoutBlockKind.Heading, LayoutBlockKind.Heading, LayoutBlockKind.Paragraph, LayoutBlockKind.ListItem,
            LayoutBlockKind.ListItem, LayoutBlockKind.Table, LayoutBlockKind.Footer], layout.Blocks.Select(b => b.Kind));
        Assert.Equal([1, 2], layout.Blocks.Take(2).Select(b => b.Level));
        var table = layout.Blocks[5].Table!;
        Assert.Equal((3, 2, "Pear"), (table.RowCount, table.ColumnCount, table[2, 0].Text));

        // Markdown may use CRLF line endings, so these are normalised before the comparison.
        Assert.Equal("# Annual Report\n\n## Introduction\n\nThe results of the year are described here, long enough to wrap onto a second line "
            + "of the same paragraph.\n\n- First point\n- Second point\n\n| Item | Qty |\n| --- | --- |\n| Apple | 3 |\n| Pear | 5 |\n",
            PdfLayoutExport.ToMarkdown(document).Replace("\r\n", "\n"));

        // coordinates: hOCR in points from the top, ALTO in 1/1200 inch, PAGE XML in pixels at 300 dpi
        XNamespace xhtml = "http://www.w3.org/1999/xhtml";
        var word = XDocument.Parse(PdfLayoutExport.ToHocr(document)).Descendants(xhtml + "span").First(s => s.Value == "Annual");
        Assert.StartsWith("bbox 72 62 ", (string)word.Attribute("title")!);
        XNamespace altoNs = "http://www.loc.gov/standards/alto/ns-v4#";
        var annual = XDocument.Parse(PdfLayoutExport.ToAlto(document)).Descendants(altoNs + "String").First(e => (string)e.Attribute("CONTENT")! == "Annual");
        // ALTO counts 1/1200 inch, so the 72-point left edge, which is one inch, becomes 1200.
        Assert.Equal("1200", (string)annual.Attribute("HPOS")!);
        var pageXml = XDocument.Parse(Assert.Single(PdfLayoutExport.ToPageXml(document)));
        XNamespace pageNs = "http://schema.primaresearch.org/PAGE/gts/pagecontent/2019-07-15";
        var region = pageXml.Descendants(pageNs + "TextRegion").First();
        // At 300 dpi one point is 300/72 pixels, so x 72 becomes 300. A y of 261 pixels is about
        // 62.6 points from the top, which matches the hOCR top of 62.
        Assert.Equal(("heading", "300,261"), ((string)region.Attribute("type")!, ((string)region.Element(pageNs + "Coords")!.Attribute("points")!).Split(' ')[0]));
    }
}
