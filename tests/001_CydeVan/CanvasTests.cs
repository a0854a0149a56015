/*
 * Draws text, a line, a semi-transparent rectangle, an image and content inside a hidden layer on
 * one canvas chain. It then reopens the document and reads each of them back through text, rule,
 * image and resource extraction. It also checks that drawing on a page whose content array is
 * shared with another page changes only that page. The second test checks how a text box wraps,
 * right-aligns and drops lines that do not fit.
 */
using CydeVan;
using CydeVan.Content;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.Objects;
using CydeVan.Text;
using Xunit;

namespace Tests.CydeVanLibrary;

public class CanvasTests
{
    [Fact]
    public void DrawsTextShapesImageOpacityAndLayerThatReadBack()
    {
        byte[] pdf;
        using (var doc = PdfDocument.Create())
        {
            var page = doc.AddPage(PageSize.A4);
            // A layer created invisible. Its text is still extracted by default and is left out
            // only when IncludeHiddenLayers is false.
            var hidden = doc.AddLayer("Notes", visible: false);
            var pixels = new byte[4 * 2 * 3];
            // 4×2 RGB pixels with the red channel set to 200 and the others left at 0.
            for (int i = 0; i < pixels.Length; i += 3) pixels[i] = 200;
            using (var canvas = page.GetCanvas())
            {
                // SaveState and RestoreState bracket SetOpacity, so only the blue rectangle is
                // drawn at 0.4 opacity.
                canvas.DrawText("Visible words", PdfStandardFont.TimesRoman, 14, 72, 700)
                    .DrawLine(72, 600, 372, 600, PdfColor.Red, 2)
                    .SaveState().SetOpacity(0.4).DrawRectangle(72, 400, 100, 50, fill: PdfColor.Blue).RestoreState()
                    .DrawImage(PdfImage.FromPixels(4, 2, pixels, 3), 100, 100, 80, 40)
                    .Layer(hidden, c => c.DrawText("Secret layer", PdfStandardFont.Helvetica, 12, 72, 300).DrawLine(72, 250, 72, 150));
            }
            pdf = doc.ToArray();
        }
        using var saved = PdfDocument.Open(pdf);
        var p = saved.GetPage(1);
        Assert.Contains("Visible words", p.ExtractText());
        Assert.Contains("Secret layer", p.ExtractText());
        Assert.DoesNotContain("Secret", p.ExtractText(new TextExtractionOptions { IncludeHiddenLayers = false }));
        var rules = PdfGraphicsExtractor.ExtractRules(p);
        // The filled rectangle's outline comes back as rules marked IsEdgeOfFill. By default the
        // hidden layer's line is excluded, which leaves the 300-point red line as the only stroked
        // rule.
        var rule = Assert.Single(rules, r => !r.IsEdgeOfFill);
        Assert.True(rule.IsHorizontal);
        Assert.Equal(300, rule.Length, 1);
        // With hidden layers included, the vertical line from y 250 to 150 shows up, 100 points
        // long.
        Assert.Contains(PdfGraphicsExtractor.ExtractRules(p, includeHiddenLayers: true), r => !r.IsHorizontal && Math.Abs(r.Length - 100) < 1);
        var image = Assert.Single(p.ExtractImages());
        Assert.Equal((4, 2), (image.Width, image.Height));
        Assert.Equal(new PdfRectangle(100, 100, 180, 140), image.Bounds);
        var gs = p.Resources.GetDictionary(PdfName.ExtGState)!;
        // The opacity is stored as the fill alpha entry "ca" of an ExtGState resource.
        Assert.Contains(gs.Select(e => (PdfDictionary)e.Value.Resolve()!), d => Math.Abs(d.GetDouble(PdfName.Get("ca")) - 0.4) < 1e-9);
        Assert.False(saved.Layers.Single().IsVisible);

        // A content array that two pages share: drawing on one of them leaves the other as it was.
        var twin = saved.AddPage(PageSize.A4);
        // The Contents value becomes a single indirect object, and both pages refer to that same
        // object.
        twin.Dictionary[PdfName.Contents] = p.Dictionary[PdfName.Contents] = saved.AddObject(p.Dictionary[PdfName.Contents]!);
        byte[] shared = p.GetContentBytes();
        // Flush writes the drawing without disposing the canvas. The twin's content bytes must
        // stay as they were before the drawing.
        p.GetCanvas().DrawText("Added", PdfStandardFont.Helvetica, 12, 72, 500).Flush();
        Assert.Contains("Added", p.ExtractText());
        Assert.Equal(shared, twin.GetContentBytes());
    }

    [Fact]
    public void TextBoxWrapsAlignsAndDrawsOnlyTheLinesThatFit()
    {
        using var doc = PdfDocument.Create();
        var page = doc.AddPage();
        using (var canvas = page.GetCanvas())
            canvas.DrawTextBox("one two three four five six seven eight", PdfStandardFont.Helvetica, 10, new PdfRectangle(100, 700, 160, 735), TextAlignment.Right);
        var lines = PdfTextExtractor.ExtractLetters(page).GroupBy(l => l.BaselineStart.Y).ToList();
        Assert.Equal(["one two", "three four", "five six"], lines.Select(l => string.Concat(l.Select(c => c.Text)).Trim()));
        // With right alignment, every line ends at the box's right edge, x = 160.
        Assert.All(lines, line => Assert.Equal(160, line.Max(c => c.Bounds.Right), 2));
    }
}
