using System.Text;
using CydeVan;
using CydeVan.Images;
using CydeVan.Objects;
using Xunit;
using static Tests.CydeVanLibrary.ImageTests;

namespace Tests.CydeVanLibrary;

/// <summary>Image extraction: one image per decoder, each built in code or from a few bytes.</summary>
public class ImageExtractionTests
{
    /// <summary>An 8 × 8 YCbCr baseline JPEG, DC only with quantiser 1: Y 128, Cb 128, Cr 192, which is RGB (218, 82, 128).</summary>
    private static readonly byte[] Jpeg = Convert.FromHexString("FFD8FFDB004300" + string.Concat(Enumerable.Repeat("01", 64))
        + "FFC00011080008000803011100021100031100"                                // three components, table 0
        + "FFC40015000101" + new string('0', 28) + "000A"                        // DC: 0 → size 0, 10 → size 10
        + "FFC4001410" + "01" + new string('0', 30) + "00"                       // AC: 0 → end of block
        + "FFDA000C03010002000300003F00" + "0A007F" + "FFD9");                   // Y 0, Cb 0, Cr +512

    /// <summary>A 4 × 4 RGB JPEG 2000 codestream (lossless, by OpenJPEG, comment removed): red 0, 80, 160, 240 across, green likewise down, blue 20/200 in a checkerboard.</summary>
    private static readonly byte[] Jpx = Convert.FromHexString("FF4FFF51002F000000000004000000040000000000000000000000040000000400000000000000000003070101070101070101"
        + "FF52000C00000001010104040001FF5C00074040484850FF90000A0000000000590001FF93CFB41807A31E33FC7FCFB414006D02AF37DF80200BB07DFCC1F38387D409"
        + "0FB4140CFF600B3C633F088CE46387A3ED049F98300C1735A7088CE463866FC7DA091F68200CFF614F0C1735A7FFD9");

    /// <summary>8 × 4 pixels, left half black, in T.6 (G4): row 1 horizontal mode (white 0, black 4) then V0, rows 2-4 three V0 each, then EOFB.</summary>
    private static readonly byte[] G4 = [0x26, 0xAF, 0xFF, 0x00, 0x10, 0x01];

    private static byte[] Segment(int number, int type, byte[] data) => [.. BigEndian(number), (byte)type, 0, 1, .. BigEndian(data.Length), .. data];

    /// <summary>The same bitmap as JBIG2: a page information segment and an immediate generic region coded with MMR.</summary>
    private static readonly byte[] Jbig2 = [.. Segment(0, 48, [.. BigEndian(8), .. BigEndian(4), .. new byte[11]]),
        .. Segment(1, 38, [.. BigEndian(8), .. BigEndian(4), .. new byte[9], 1, .. G4])];

    /// <summary>Again, arithmetically coded (template 0, the default adaptive pixels; MQ-coded by a T.88 encoder, checked with jbig2dec).</summary>
    private static readonly byte[] Jbig2Arithmetic = [.. Jbig2[..30],
        .. Segment(1, 38, [.. BigEndian(8), .. BigEndian(4), .. new byte[9], 0, 3, 0xFF, 0xFD, 0xFF, 2, 0xFE, 0xFE, 0xFE, 0xFC, 0x00, 0xC8, 0xBF, 0xFF, 0xAC])];

    [Fact]
    public void ExtractsImagesOfEveryFilterAndDecodesTheirPixels()
    {
        byte[] pdf;
        using (var document = PdfDocument.Create())
        {
            var page = document.AddPage();
            using (var canvas = page.GetCanvas())
                canvas.DrawImage(PdfImage.FromPixels(2, 1, [255, 0, 0, 0, 0, 255], 3), 50, 700, 40, 20).DrawImage(PdfImage.FromBytes(Jpeg), 100, 700, 40, 40);
            PdfReference Image(byte[] data, string filter, int width, int height, int bits, string? space)
            {
                var image = new PdfDictionary(PdfName.Get("XObject")) { [PdfName.Subtype] = PdfName.Image, [PdfName.Filter] = PdfName.Get(filter) };
                image.Set(PdfName.Get("Width"), width);
                image.Set(PdfName.Get("Height"), height);
                image.Set(PdfName.Get("BitsPerComponent"), bits);
                if (space != null) image[PdfName.ColorSpace] = PdfName.Get(space);
                return document.AddObject(new PdfStream(image, data));
            }
            var xobjects = page.Resources.GetDictionary(PdfName.XObject)!;
            xobjects[PdfName.Get("Jpx")] = Image(Jpx, "JPXDecode", 4, 4, 8, null);
            xobjects[PdfName.Get("Jb2")] = Image(Jbig2, "JBIG2Decode", 8, 4, 1, "DeviceGray");
            xobjects[PdfName.Get("Mq")] = Image(Jbig2Arithmetic, "JBIG2Decode", 8, 4, 1, "DeviceGray");
            page.AppendContent([.. Encoding.Latin1.GetBytes("q 40 0 0 40 150 700 cm /Jpx Do Q q 80 0 0 40 200 700 cm /Jb2 Do Q q 80 0 0 40 300 700 cm "
                + "BI /W 8 /H 4 /BPC 1 /CS /G /F /CCF /DP << /K -1 /Columns 8 /Rows 4 >> ID "), .. G4, .. " EI Q q 80 0 0 40 400 700 cm /Mq Do Q"u8]);
            pdf = document.ToArray();
        }

        using var saved = PdfDocument.Open(pdf);
        var images = saved.GetPage(1).ExtractImages();
        Assert.Equal(["FlateDecode", "DCTDecode", "JPXDecode", "JBIG2Decode", "CCF", "JBIG2Decode"], images.Select(i => ((PdfName)i.Stream.Get(PdfName.Filter)!).Value));
        Assert.Equal([50.0, 100, 150, 200, 300, 400], images.Select(i => i.Bounds.Left));
        Assert.Equal([false, false, false, false, true, false], images.Select(i => i.IsInline));
        Assert.Equal([255, 0, 0, 0, 0, 255], Pixels(images[0]));
        Assert.All(Pixels(images[1]).Chunk(3), p => Assert.Equal([218, 82, 128], p));
        byte[] jpx = Pixels(images[2]);
        Assert.Equal([80, 0, 200, 160, 80, 200], jpx[3..6].Concat(jpx[18..21]));  // pixels (1, 0) and (2, 1)
        byte[] halfBlack = [.. Enumerable.Range(0, 32).SelectMany(i => Enumerable.Repeat((byte)(i % 8 < 4 ? 0 : 255), 3))];
        Assert.Equal(halfBlack, Pixels(images[3]));
        Assert.Equal(halfBlack, Pixels(images[4]));
        Assert.Equal(halfBlack, Pixels(images[5]));

        // A spot colour whose tint transform has its Domain from 1 down to 0: full tint is black.
        var tint = new PdfDictionary { [PdfName.Get("Domain")] = new PdfArray(new PdfNumber(1), new PdfNumber(0)),
            [PdfName.Get("C0")] = new PdfArray(new PdfNumber(1)), [PdfName.Get("C1")] = new PdfArray(new PdfNumber(0)) };
        tint.Set(PdfName.Get("FunctionType"), 2);
        tint.Set(PdfName.N, 1);
        var spot = new PdfDictionary(PdfName.Get("XObject")) { [PdfName.Subtype] = PdfName.Image,
            [PdfName.ColorSpace] = new PdfArray(PdfName.Get("Separation"), PdfName.Get("Ink"), PdfName.Get("DeviceGray"), tint) };
        spot.Set(PdfName.Get("Width"), 1);
        spot.Set(PdfName.Get("Height"), 1);
        spot.Set(PdfName.Get("BitsPerComponent"), 8);
        saved.GetPage(1).Resources.GetDictionary(PdfName.XObject)![PdfName.Get("Spot")] = saved.AddObject(new PdfStream(spot, [255]));
        saved.GetPage(1).AppendContent("q 10 0 0 10 500 700 cm /Spot Do Q"u8.ToArray());
        Assert.Equal([0, 0, 0], Pixels(saved.GetPage(1).ExtractImages()[^1]));
    }
}
