/*
 * Each linear code and PDF417 is drawn on its own page and decoded by ZXing through Read; the
 * human-readable text printed under the bars is also checked. The second test covers PDF417 with
 * explicit options and raw bytes, the Code 39 check character, and the rejection of bad input.
 * Read works only from the `re` rectangle operators in the page content, so it depends on
 * DrawBarcode painting every bar as a rectangle.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CydeVan;
using CydeVan.Barcodes;
using Xunit;
using ZXing;
using ZXing.Common;

namespace Tests.CydeVanLibrary;

/// <summary>Each barcode is drawn on a page, its bars are painted from the page's content into a bitmap and ZXing reads them.</summary>
public class BarcodeTests
{
    [Fact]
    public void EachSymbologyIsDrawnAsBarsThatReadBackAsItsText()
    {
        (Barcode Code, BarcodeFormat Format, string Expected, string Printed)[] cases =
        [
            (Code39.Create("CODE-39 $"), BarcodeFormat.CODE_39, "CODE-39 $", "CODE-39 $"),
            (Ean.CreateEan13("400638133393"), BarcodeFormat.EAN_13, "4006381333931", "4 006381 333931"),
            (Ean.CreateEan8("9638507"), BarcodeFormat.EAN_8, "96385074", "9638 5074"),
            (Ean.CreateUpcA("03600029145"), BarcodeFormat.UPC_A, "036000291452", "0 36000 29145 2"),
            (Interleaved2Of5.Create("1234567", addCheckDigit: true), BarcodeFormat.ITF, "12345670", "12345670"),
            (Pdf417.Create("Grüße, PDF417 12345"), BarcodeFormat.PDF_417, "Grüße, PDF417 12345", ""),
        ];
        using var doc = PdfDocument.Create();
        foreach (var (code, format, expected, printed) in cases)
        {
            var page = doc.AddPage();
            // Read draws the code onto the page, so the text extracted afterwards is the
            // human-readable line that DrawBarcode printed. For PDF417 that line is empty.
            Assert.Equal(expected, Read(page, code, format));
            Assert.Equal(printed, page.ExtractText().Trim());
        }
    }

    [Fact]
    public void Pdf417CompactsDigitsTextAndBytesAtEveryOptionAndCodesRejectBadInput()
    {
        using var doc = PdfDocument.Create();
        // The string mixes a run of 40 digits, punctuation, CR LF and lowercase letters, so the
        // encoder has to handle digits, text and bytes in one symbol.
        string mixed = "Invoice 2024-0042: " + new string('7', 40) + " paid\r\n" + "lower & UPPER ~!";
        var options = new Pdf417Options { ErrorCorrectionLevel = 5, Columns = 3 };
        var symbol = Pdf417.Create(mixed, options);
        // The requested error-correction level and column count are exposed unchanged on the
        // created symbol.
        Assert.Equal((5, 3), (symbol.ErrorCorrectionLevel, symbol.DataColumns));
        Assert.Equal(mixed, Read(doc.AddPage(), symbol, BarcodeFormat.PDF_417));
        byte[] bytes = [.. Enumerable.Range(0, 256).Select(i => (byte)i)];
        // All 256 byte values survive the round trip. ZXing returns each byte as one Latin-1
        // character, so the expected text is the Latin-1 decoding of the same bytes.
        Assert.Equal(Encoding.Latin1.GetString(bytes), Read(doc.AddPage(), Pdf417.Create(bytes), BarcodeFormat.PDF_417));
        // Under the Code 39 modulo-43 check, A=10, B=11 and '-'=36 sum to 57. Since 57 mod 43 =
        // 14, the character E is appended.
        Assert.Equal("AB-E", Read(doc.AddPage(), Code39.Create("AB-", addCheckCharacter: true), BarcodeFormat.CODE_39));

        Assert.Throws<ArgumentException>(() => Code39.Create("lower"));
        // These are 13 digits whose last digit is 2, while the correct check digit is 1 (see the
        // CheckDigit assertion below), so the code is rejected.
        Assert.Throws<ArgumentException>(() => Ean.CreateEan13("4006381333932"));
        Assert.Throws<ArgumentException>(() => Ean.CreateEan8("12345"));
        Assert.Throws<ArgumentException>(() => Interleaved2Of5.Create("12a4"));
        Assert.Equal(1, Ean.CheckDigit("400638133393"));
    }

    /// <summary>Draws the code at 2 pt a module, paints the page's rectangles at 2 pixels a point and decodes the picture.</summary>
    private static string? Read(PdfPage page, Barcode code, BarcodeFormat format)
    {
        // Matrix codes get 2 points per module row. Linear codes are drawn a fixed 80 points tall.
        double height = code is MatrixBarcode matrix ? matrix.TotalHeightModules * 2 : 80;
        // The code is placed at (50, 400) with 2 points per module of width.
        using (var canvas = page.GetCanvas()) canvas.DrawBarcode(code, 50, 400, code.TotalWidthModules * 2, height);
        // At 2 pixels a point each module is 4 pixels wide. The extra 40 pixels give a 20-pixel
        // quiet zone on each side, because the code's corner lands at pixel (20, 20) below.
        int width = (int)(code.TotalWidthModules * 4) + 40, rows = (int)(height * 2) + 40;
        var pixels = new byte[width * rows];
        // The bitmap starts all white (Gray8 value 255). Each bar is then painted black.
        Array.Fill(pixels, (byte)255);
        // Every "x y w h re" operator in the content is taken as a bar, and its four numbers are
        // doubled to pixels.
        foreach (Match rectangle in Regex.Matches(Encoding.Latin1.GetString(page.GetContentBytes()), @"(\S+) (\S+) (\S+) (\S+) re"))
        {
            var v = Enumerable.Range(1, 4).Select(i => double.Parse(rectangle.Groups[i].Value, CultureInfo.InvariantCulture) * 2).ToArray();
            // Subtracting 780 and 80 moves the drawing origin (50, 400), doubled to (100, 800), to
            // pixel (20, 20). Rows are flipped because PDF y grows upward while bitmap rows grow
            // downward.
            for (int y = (int)Math.Round(v[1]) - 780; y < (int)Math.Round(v[1] + v[3]) - 780; y++)
                for (int x = (int)Math.Round(v[0]) - 80; x < (int)Math.Round(v[0] + v[2]) - 80; x++) pixels[(rows - 1 - y) * width + x] = 0;
        }
        var reader = new BarcodeReaderGeneric { Options = new DecodingOptions { PossibleFormats = [format], TryHarder = true } };
        // Returns null when ZXing finds no code of the requested format.
        return reader.Decode(new RGBLuminanceSource(pixels, width, rows, RGBLuminanceSource.BitmapFormat.Gray8))?.Text;
    }
}
