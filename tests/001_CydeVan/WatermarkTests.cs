/*
 * Watermarks a plain A4 page and a cropped page rotated by 90 degrees, saves and reopens the
 * document, then checks the diagonal letters, their centring on the visible area and the 0.25 fill
 * alpha. It also checks where a behind-content watermark lands in page 1's content stream.
 */
using System.Text;
using CydeVan;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Objects;
using CydeVan.Text;
using Xunit;

namespace Tests.CydeVanLibrary;

public class WatermarkTests
{
    [Fact]
    public void WatermarkIsTranslucentDiagonalAndCentredOnTheVisibleAreaOfEachPage()
    {
        using var doc = PdfDocument.Create();
        var plain = doc.AddPage(PageSize.A4);
        var turned = doc.AddPage(PageSize.A4);
        // This crop box runs from (100, 100) to (400, 600), so its centre is (250, 350). The
        // 90-degree rotation turns the expected angle from 45 into 135.
        turned.CropBox = new PdfRectangle(100, 100, 400, 600);
        turned.Rotation = 90;
        foreach (var page in new[] { plain, turned })
        {
            using (var canvas = page.GetCanvas()) canvas.DrawRectangle(100, 300, 300, 200, fill: PdfColor.Blue);
            page.AddTextWatermark("DRAFT");
        }
        plain.AddTextWatermark("UNDER", angle: 0, behindContent: true);
        using var saved = PdfDocument.Open(doc.ToArray());
        // Page 1's centre is half the A4 size: 297.64 by 420.945.
        foreach (var (number, angle, x, y) in new[] { (1, 45.0, 297.64, 420.945), (2, 135.0, 250.0, 350.0) })
        {
            var page = saved.GetPage(number);
            // Angle > 1 drops the horizontal UNDER letters, leaving only the diagonal DRAFT.
            var letters = PdfTextExtractor.ExtractLetters(page).Where(l => l.Angle > 1).ToList();
            Assert.Equal("DRAFT", string.Concat(letters.Select(l => l.Text)));
            Assert.All(letters, l => Assert.Equal(angle, l.Angle, 3));
            // The baseline runs through the centre, half a cap height below it.
            var (start, end) = (letters[0].BaselineStart, letters[^1].BaselineEnd);
            // This is half the cap height at the 60 points the test assumes, with CapHeight in
            // thousandths. The √2 splits it into equal x and y parts at 45 degrees, and the sign
            // of y flips on the rotated page.
            double rise = PdfStandardFont.HelveticaBold.CapHeight * 60 / 2000 / Math.Sqrt(2);
            Assert.Equal(x, (start.X + end.X) / 2 - rise, 0);
            Assert.Equal(y, (start.Y + end.Y) / 2 + (number == 1 ? rise : -rise), 0);
            var states = page.Resources.GetDictionary(PdfName.ExtGState)!.Select(e => (PdfDictionary)e.Value.Resolve()!);
            // /ca is the non-stroking, or fill, alpha of an ExtGState.
            Assert.Contains(states, s => s.GetDouble(PdfName.Get("ca")) == 0.25);
        }
        string content = Encoding.Latin1.GetString(saved.GetPage(1).GetContentBytes());
        // behindContent puts UNDER ahead of the rectangle's re operator, while the default DRAFT
        // follows it.
        Assert.True(content.IndexOf("(UNDER)") < content.IndexOf(" re") && content.IndexOf(" re") < content.IndexOf("(DRAFT)"));
    }
}
