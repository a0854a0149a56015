/*
 * Creates a page with two text lines, a form XObject holding a badge number and a red 10×10 image.
 * It then redacts text by literal string and by regex, including text inside the form, and marks
 * an area over part of the image and applies it. After saving, the removed text is absent from
 * extraction while other text stays, the marking annotation is gone, and the image pixels inside
 * the area are blacked out.
 */
using System.Text.RegularExpressions;
using CydeVan;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.IO;
using CydeVan.Redaction;
using Xunit;

namespace Tests.CydeVanLibrary;

/// <summary>Redaction: the content goes, not only the look of it.</summary>
public class RedactionTests
{
    [Fact]
    public void RedactsTextPatternsAndMarkedAreasForGood()
    {
        var red = new byte[10 * 10 * 3];
        // Sets the red byte of every RGB triple, giving a solid red image.
        for (int i = 0; i < red.Length; i += 3) red[i] = 255;
        byte[] pdf;
        using (var document = PdfDocument.Create())
        {
            var page = document.AddPage();
            var template = new PdfFormXObject(document, new PdfRectangle(0, 0, 200, 20));
            template.GetCanvas().DrawText("Badge 4711", PdfStandardFont.Helvetica, 12, 0, 5).Flush();
            using (var canvas = page.GetCanvas())
            {
                canvas.DrawText("Name: John Smith, Phone 555-1234", PdfStandardFont.Helvetica, 12, 72, 720);
                canvas.DrawText("Keep this line", PdfStandardFont.Helvetica, 12, 72, 700);
                canvas.DrawXObject(template, 72, 650);
                canvas.DrawImage(PdfImage.FromBytes(PngEncoder.Encode(10, 10, red)), 72, 500, 100, 100);
            }
            pdf = document.ToArray();
        }

        byte[] redacted;
        using (var document = PdfDocument.Open(pdf))
        {
            // The match is ten characters including the space, each a removed glyph.
            Assert.Equal(10, document.RedactText("John Smith").GlyphsRemoved);
            // The phone number counts 8 glyphs and the badge number inside the form counts 4, 12
            // in all.
            Assert.Equal(12, document.RedactText(new Regex(@"\d{3}-\d{4}|4711")).GlyphsRemoved);
            // the left half of the image marked, then applied
            document.GetPage(1).MarkForRedaction(new PdfRectangle(60, 490, 122, 610), "CUT");
            Assert.Equal(1, document.ApplyRedactions().ImagesModified);
            // After redaction, an incremental save is refused, since it would keep the earlier
            // bytes that still hold the removed content.
            Assert.Throws<PdfException>(() => document.ToArray(new PdfSaveOptions { Incremental = true }));
            redacted = document.ToArray();
        }

        using var saved = PdfDocument.Open(redacted);
        string text = saved.GetPage(1).ExtractText();
        Assert.DoesNotContain("John", text);
        Assert.DoesNotContain("555", text);
        Assert.DoesNotContain("4711", text);
        Assert.Contains("Keep this line", text);
        // Badge remains because only the number in the form matched.
        Assert.Contains("Badge", text);
        // Applying the redactions removes the marking annotation.
        Assert.Empty(saved.GetPage(1).Annotations);
        byte[] pixels = Assert.Single(saved.GetPage(1).ExtractImages()).Stream.GetBytes();
        // Bytes 12–17 are the fifth and sixth pixels of the first row: the fifth ends at x 122 and
        // is black, the sixth lies outside.
        Assert.Equal(new byte[] { 0, 0, 0, 255, 0, 0 }, pixels[12..18]); // pixel 5 black, pixel 6 still red
    }
}
