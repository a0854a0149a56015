/*
 * Draws a page with a header, a filled footer band, a rotated image, a square placed through a
 * form XObject, a thin bar, a 0.5-wide grid and a text note. It then reopens the saved file and
 * checks free-space search, rule extraction and content-stream parsing against coordinates traced
 * from those drawing calls. Round cuts results to two decimals so trigonometric noise from the
 * rotation cannot break equality.
 */
using CydeVan;
using CydeVan.Content;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.Objects;
using Xunit;

namespace Tests.CydeVanLibrary;

/// <summary>Vector graphics analysis and free space.</summary>
public class GraphicsTests
{
    [Fact]
    public void FindsFreeSpaceAroundContentAndRulesAndParsesContent()
    {
        byte[] pdf;
        using (var document = PdfDocument.Create())
        {
            var page = document.AddPage(new PdfRectangle(0, 0, 600, 800));
            var square = new PdfFormXObject(document, new PdfRectangle(0, 0, 100, 100));
            square.GetCanvas().DrawRectangle(0, 0, 100, 100, fill: PdfColor.Black).Flush();
            using (var canvas = page.GetCanvas())
            {
                // Rotating 45° about (450, 400) keeps that corner fixed and lifts the others, e.g.
                // (550, 400) moves to about (520.7, 470.7), so y 400 is the image's lowest point
                // and the top of the expected free area.
                canvas.DrawText("Header", PdfStandardFont.Helvetica, 20, 50, 750).DrawRectangle(0, 0, 600, 100, fill: PdfColor.Blue)
                    .SaveState().Rotate(45, 450, 400).DrawImage(PdfImage.FromPixels(1, 1, [9, 9, 9], 3), 450, 400, 100, 100).RestoreState()
                    .DrawXObject(square, 50, 300).DrawRectangle(300, 650, 200, 1.5, fill: PdfColor.Black);
                for (int i = 0; i <= 2; i++) canvas.DrawLine(50, 600 - i * 20, 250, 600 - i * 20, PdfColor.Black, 0.5);
                for (int i = 0; i <= 2; i++) canvas.DrawLine(50 + i * 100, 560, 50 + i * 100, 600, PdfColor.Black, 0.5);
            }
            page.AddTextNote(200, 200, "note");
            pdf = document.ToArray();
        }

        using var saved = PdfDocument.Open(pdf);
        var p = saved.GetPage(1);
        // above the footer band, below the rotated image's lowest corner, right of the note (or, without it, of the square)
        var free = p.FindFreeSpaces(150, 150);
        // The expected edges sit half a point past the obstacles: 100.5 above the band's top at
        // 100, and 150.5 right of the square, which ends at x 150.
        Assert.Equal(new PdfRectangle(220, 100.5, 600, 400), Round(free[0]));
        Assert.Equal(new PdfRectangle(150.5, 100.5, 600, 400), Round(p.FindFreeSpaces(150, 150, includeAnnotations: false)[0]));
        var header = Assert.Single(p.FindText("Header"));
        Assert.DoesNotContain(free, r => r.Left < header.Right && header.Left < r.Right && r.Bottom < header.Top && header.Bottom < r.Top);

        var rules = PdfGraphicsExtractor.ExtractRules(p);
        var grid = rules.Where(r => r.Thickness == 0.5).ToList();
        Assert.Equal([560.0, 580, 600], grid.Where(r => r.IsHorizontal).Select(r => r.Start.Y));
        Assert.Equal([50.0, 150, 250], grid.Where(r => !r.IsHorizontal).Select(r => r.Start.X));
        var thin = Assert.Single(rules, r => r.Thickness == 1.5);
        // The 1.5-high filled bar at y 650 comes back as a rule on its centre line, 650 + 1.5 / 2
        // = 650.75, and as long as its 200 width.
        Assert.Equal(((300.0, 650.75), 200.0), (thin.Start, thin.Length));
        // the square drawn through the form XObject: its four edges, placed where the form is drawn
        Assert.Equal(4, rules.Count(r => r.IsEdgeOfFill && r.Length == 100 && r.Start.X is 50 or 150 && r.Start.Y is 300 or 400));

        var operations = ContentParser.Parse("BT /F1 12 Tf [(A) -120 (B)] TJ ET BI /W 2 /H 1 /BPC 8 /CS /G ID \u0001\u0002 EI /P <</MCID 3>> BDC EMC"u8.ToArray()).ToList();
        // ID and EI are not separate operations: the inline image's bytes are carried by the
        // single BI entry.
        Assert.Equal(["BT", "Tf", "TJ", "ET", "BI", "BDC", "EMC"], operations.Select(o => o.Operator));
        Assert.Equal(3, ((PdfArray)operations[2].Operands[0]).Count);
        Assert.Equal([1, 2], operations[4].InlineImage!.RawBytes.ToArray());
        Assert.Equal(3, ((PdfDictionary)operations[5].Operands[1]).GetInt(PdfName.Get("MCID")));
    }

    private static PdfRectangle Round(PdfRectangle r) => new(Math.Round(r.Left, 2), Math.Round(r.Bottom, 2), Math.Round(r.Right, 2), Math.Round(r.Top, 2));
}
