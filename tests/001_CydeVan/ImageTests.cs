/*
 * Checks that PdfImage.FromBytes accepts JPEG, PNG, GIF and BMP data by building small files in
 * code, embedding each through a throwaway document and reading the stored image stream back. Png,
 * Gif and Bmp write just enough of each format to exercise the palette, interlace, transparency,
 * bit-field and run-length paths. Expected bytes come from the shared Rgb pixels and Palette.
 */
using System.IO.Compression;
using System.Text;
using CydeVan;
using CydeVan.Images;
using CydeVan.Objects;
using Xunit;

namespace Tests.CydeVanLibrary;

public class ImageTests
{
    // 2 × 2 pixels, top row first: red, green / blue, white.
    private static readonly byte[] Rgb = [255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255];
    private static readonly byte[] Palette = [255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255];

    [Fact]
    public void JpegPngGifAndBmpAreEmbeddedAndDecodeToTheirPixels()
    {
        // Height -2 stores rows top-down; each 24-bit row holds two BGR pixels (6 bytes) plus 2
        // padding bytes to reach a multiple of four, giving red, green / blue, white like Rgb.
        byte[] bmp = Bmp(2, -2, 24, [0, 0, 255, 0, 255, 0, 0, 0, 255, 0, 0, 255, 255, 255, 0, 0]);
        byte[][] inputs = [GrayJpeg(), PngEncoder.Encode(2, 2, Rgb, [255, 128, 0, 255]), Gif(2, 2, [0, 1, 2, 3]), bmp];
        using var doc = PdfDocument.Create();
        using (var canvas = doc.AddPage().GetCanvas())
            for (int i = 0; i < inputs.Length; i++) canvas.DrawImage(PdfImage.FromBytes(inputs[i]), 50 + 100 * i, 500, 80, 80);
        using var saved = PdfDocument.Open(doc.ToArray());
        var images = saved.GetPage(1).ExtractImages().OrderBy(image => image.Bounds.Left).ToList();
        Assert.Equal([(16, 8), (2, 2), (2, 2), (2, 2)], images.Select(image => (image.Width, image.Height)));
        Assert.Equal(inputs[0], images[0].Stream.RawBytes);
        Assert.Equal(PdfName.DeviceGray, images[0].Stream.GetName(PdfName.ColorSpace));
        var gray = Pixels(images[0]);
        // Pixels returns RGB, so every third byte is one gray sample; columns 0-7 should be near
        // 64 and 8-15 near 192, with one level of slack for decoder rounding.
        Assert.All(Enumerable.Range(0, 16 * 8), p => Assert.InRange(gray[p * 3], p % 16 < 8 ? 63 : 191, p % 16 < 8 ? 65 : 193));
        Assert.Equal([255, 128, 0, 255], images[1].Stream.GetStream(PdfName.SMask)!.GetBytes());
        foreach (var image in images.Skip(1)) Assert.Equal(Rgb, Pixels(image));
        Assert.Throws<PdfException>(() => PdfImage.FromBytes(Encoding.ASCII.GetBytes("II*\0 a TIFF header")));
    }

    [Fact]
    public void GifFrameIsPlacedDeinterlacedWithItsTransparentColourAndGrowingCodes()
    {
        // A 6 × 5 frame at (1, 2) on an 8 × 8 screen; index 3 is transparent.
        byte[] frame = Enumerable.Range(0, 30).Select(i => (byte)(i * i / 7 % 4)).ToArray();
        // GIF interlacing stores every 8th row from 0, every 8th from 4, every 4th from 2, then
        // every 2nd from 1; for five rows that is 0, 4, 2, 1, 3.
        int[] order = [0, 4, 2, 1, 3];
        var image = Embedded(Gif(8, 8, order.SelectMany(y => frame.Skip(6 * y).Take(6)).ToArray(), 1, 2, 6, 5, interlaced: true, transparent: 3));
        var rgb = new byte[8 * 8 * 3];
        var alpha = new byte[64];
        for (int i = 0; i < 30; i++)
        {
            // Screen index of frame pixel i, shifted by the frame's (1, 2) origin: i = 7 is frame
            // row 1, column 1, so (2 + 1) * 8 + 1 + 1 = 26.
            int at = (2 + i / 6) * 8 + 1 + i % 6;
            if (frame[i] == 3) continue;
            alpha[at] = 255;
            Array.Copy(Palette, frame[i] * 3, rgb, at * 3, 3);
        }
        Assert.Equal(rgb, image.GetBytes());
        Assert.Equal(alpha, image.GetStream(PdfName.SMask)!.GetBytes());
    }

    [Fact]
    public void PngPaletteInterlacedWithTransparencyAndSixteenBitGrayKeepTheirSamples()
    {
        byte[] indices = [0, 1, 2, 3, 0, 3, 2, 1, 0, 1, 1, 1, 3, 3, 2];
        var adam7 = new List<byte>();
        // Adam7 passes as start x, start y, x step, y step; each y below 3 yields one row of
        // filter byte 0 plus ceil((5 - px) / dx) packed indices, and the third pass, starting at y
        // 4, adds nothing.
        foreach (var (px, py, dx, dy) in new[] { (0, 0, 8, 8), (4, 0, 8, 8), (0, 4, 4, 8), (2, 0, 4, 4), (0, 2, 2, 4), (1, 0, 2, 2), (0, 1, 1, 2) })
            for (int y = py; y < 3 && px < 5; y += dy)
                adam7.AddRange([0, .. Pack(Enumerable.Range(0, (5 - px + dx - 1) / dx).Select(i => indices[y * 5 + px + i * dx]))]);
        var image = Embedded(Png(5, 3, 2, 3, adam7.ToArray(), true, ("PLTE", Palette), ("tRNS", [255, 0])));
        Assert.Equal(Enumerable.Range(0, 3).SelectMany(y => Pack(indices.Skip(5 * y).Take(5))), image.GetBytes());
        // tRNS gives alpha 255 to index 0 and 0 to index 1; indices it does not list stay opaque.
        Assert.Equal(indices.Select(i => (byte)(i == 1 ? 0 : 255)), image.GetStream(PdfName.SMask)!.GetBytes());
        Assert.Equal(Palette, image.GetArray(PdfName.ColorSpace)![3].Resolve() is PdfString lookup ? lookup.Bytes : null);
        var gray = Embedded(Png(2, 1, 16, 0, [0, 0x12, 0x34, 0xAB, 0xCD], false));
        Assert.Equal(16, gray.GetInt(PdfName.BitsPerComponent));
        Assert.Equal([0x12, 0x34, 0xAB, 0xCD], gray.GetBytes());
        Assert.Throws<PdfException>(() => PdfImage.FromBytes(Png(5, 3, 2, 3, adam7.ToArray(), true)));
    }

    [Fact]
    public void BmpPaletteBitFieldsAndRunLengthRowsDecode()
    {
        byte[] palette = [0, 0, 255, 0, 0, 255, 0, 0, 255, 0, 0, 0, 255, 255, 255, 0];
        // 3 × 2, bottom row first, rows padded to four bytes.
        var indexed = Embedded(Bmp(3, 2, 8, [3, 0, 1, 0, 2, 1, 3, 0], palette));
        // Palette entries are BGR plus a spare byte, so red, green, blue, white; the rows are
        // bottom 3, 0, 1 then top 2, 1, 3, and the output starts with the top row.
        Assert.Equal(new[] { 2, 1, 3, 3, 0, 1 }.SelectMany(i => Palette.Skip(3 * i).Take(3)), indexed.GetBytes());
        // 2 × 1 with 32-bit pixels A R G B, masks given.
        var masked = Embedded(Bmp(2, 1, 32, [0x33, 0x22, 0x11, 0x80, 0xCC, 0xBB, 0xAA, 0xFF], null, 3, [0xFF0000, 0xFF00, 0xFF, 0xFF000000]));
        // Compression 3 reads the masks: little-endian 0x80112233 gives R 0x11, G 0x22, B 0x33 and
        // alpha 0x80.
        Assert.Equal([0x11, 0x22, 0x33, 0xAA, 0xBB, 0xCC], masked.GetBytes());
        Assert.Equal([0x80, 0xFF], masked.GetStream(PdfName.SMask)!.GetBytes());
        // 4 × 2 run-length, bottom line first: a run of 4, end of line, an absolute run of 3 (padded), a run of 1, end.
        var rle = Embedded(Bmp(4, 2, 8, [4, 3, 0, 0, 0, 3, 1, 1, 2, 0, 1, 0, 0, 1], palette, 1));
        // Pairs decode as (4, 3) four of index 3, (0, 0) end of line, (0, 3) absolute 1, 1, 2 plus
        // a pad, (1, 0) one index 0, and (0, 1) end.
        Assert.Equal(new[] { 1, 1, 2, 0, 3, 3, 3, 3 }.SelectMany(i => Palette.Skip(3 * i).Take(3)), rle.GetBytes());
    }

    private static PdfStream Embedded(byte[] file)
    {
        using var doc = PdfDocument.Create();
        using (var canvas = doc.AddPage().GetCanvas()) canvas.DrawImage(PdfImage.FromBytes(file), 0, 0, 10, 10);
        using var saved = PdfDocument.Open(doc.ToArray());
        return saved.GetPage(1).ExtractImages()[0].Stream;
    }

    /// <summary>
    /// Puts four 2-bit samples in each byte, the first in the high bits, e.g. 0, 1, 2, 3 → 0x1B; a
    /// short final group leaves its low bits zero.
    /// </summary>
    private static byte[] Pack(IEnumerable<byte> twoBitSamples)
    {
        var samples = twoBitSamples.ToArray();
        return Enumerable.Range(0, (samples.Length + 3) / 4)
            .Select(b => (byte)samples.Skip(4 * b).Take(4).Select((v, i) => v << (6 - 2 * i)).Sum()).ToArray();
    }

    private static byte[] Png(int width, int height, int depth, int colorType, byte[] rows, bool interlaced, params (string Type, byte[] Data)[] chunks)
    {
        var png = new List<byte>([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        // Each chunk is length, type, data and a CRC-32 over type and data, computed bitwise with
        // the reflected polynomial, starting from all ones and inverted at the end.
        void Chunk(string type, byte[] data)
        {
            byte[] body = [.. Encoding.ASCII.GetBytes(type), .. data];
            uint crc = ~0u;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ crc >> 1 : crc >> 1;
            }
            png.AddRange([.. BigEndian(data.Length), .. body, .. BigEndian((int)~crc)]);
        }
        Chunk("IHDR", [.. BigEndian(width), .. BigEndian(height), (byte)depth, (byte)colorType, 0, 0, (byte)(interlaced ? 1 : 0)]);
        foreach (var (type, data) in chunks) Chunk(type, data);
        using var z = new MemoryStream();
        using (var zlib = new ZLibStream(z, CompressionLevel.Optimal)) zlib.Write(rows);
        Chunk("IDAT", z.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    internal static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    /// <summary>The image's pixels as 8-bit RGB, decoded by the library (PNG export, then PNG import).</summary>
    internal static byte[] Pixels(PdfExtractedImage image) => Embedded(image.ToPng()!).GetBytes();

    /// <summary>A 16 × 8 grayscale baseline JPEG of two flat blocks, 64 and 192: only DC coefficients, quantiser 1.</summary>
    private static byte[] GrayJpeg() => Convert.FromHexString(
        "FFD8" + "FFDB004300" + string.Concat(Enumerable.Repeat("01", 64)) // SOI, quantisation table of ones
        + "FFC0000B08000800100101" + "1100"                                // 8 bit, 8 × 16, one component
        + "FFC40015" + "00" + "0002" + new string('0', 28) + "0A0B"        // DC codes 00 and 01 for sizes 10 and 11
        + "FFC40014" + "10" + "01" + new string('0', 30) + "00"            // AC code 0 for end of block
        + "FFDA0008010100003F00" + "1FF3001F" + "FFD9");                 // DC -512 (to 64), then +1024 (to 192)

    private static byte[] Bmp(int width, int height, int bits, byte[] pixels, byte[]? palette = null, int compression = 0, uint[]? masks = null)
    {
        // The info header is 40 bytes, or 108 when bit masks are given; pixels start after the
        // 14-byte file header, the info header and the palette, e.g. 14 + 40 + 16 = 70 with a
        // four-entry palette.
        int header = masks is null ? 40 : 108, offset = 14 + header + (palette?.Length ?? 0);
        var d = new byte[offset + pixels.Length];
        "BM"u8.CopyTo(d);
        void Put(int at, int value) => BitConverter.TryWriteBytes(d.AsSpan(at), value);
        Put(2, d.Length); Put(10, offset); Put(14, header); Put(18, width); Put(22, height);
        d[26] = 1; d[28] = (byte)bits; Put(30, compression); Put(46, (palette?.Length ?? 0) / 4);
        for (int i = 0; i < (masks?.Length ?? 0); i++) Put(54 + 4 * i, (int)masks![i]);
        palette?.CopyTo(d, 14 + header);
        pixels.CopyTo(d, offset);
        return d;
    }

    /// <summary>A GIF of 4 colours (the palette above) with one frame, LZW-compressed as an encoder does.</summary>
    private static byte[] Gif(int width, int height, byte[] indices, int left = 0, int top = 0, int frameWidth = 0, int frameHeight = 0,
        bool interlaced = false, int transparent = -1)
    {
        var d = new List<byte>(Encoding.ASCII.GetBytes("GIF89a")) { (byte)width, 0, (byte)height, 0, 0x81, 0, 0 };
        d.AddRange(Palette);
        if (transparent >= 0) d.AddRange([0x21, 0xF9, 4, 1, 0, 0, (byte)transparent, 0]);
        d.AddRange([0x2C, (byte)left, 0, (byte)top, 0, (byte)(frameWidth > 0 ? frameWidth : width), 0,
            (byte)(frameHeight > 0 ? frameHeight : height), 0, (byte)(interlaced ? 0x40 : 0), 2]);
        // With a minimum code size of 2, clear is 4, end is 5, new codes start at 6 and codes
        // begin 3 bits wide; bits are packed least significant first.
        int size = 3, next = 6, prefix = indices[0], acc = 0, count = 0;
        var data = new List<byte>();
        void Write(int code)
        {
            acc |= code << count;
            for (count += size; count >= 8; count -= 8, acc >>= 8) data.Add((byte)acc);
        }
        var table = new Dictionary<(int, byte), int>();
        Write(4);
        foreach (byte p in indices.Skip(1))
        {
            if (table.TryGetValue((prefix, p), out int code)) { prefix = code; continue; }
            Write(prefix);
            table[(prefix, p)] = next;
            // The width grows once the code just assigned equals 1 << size, e.g. after code 8 is
            // assigned the next code is written with 4 bits.
            if (next++ == 1 << size) size++;
            prefix = p;
        }
        Write(prefix);
        // The decoder adds one more entry on reading the final data code, so the end code may need
        // the wider width.
        if (next == 1 << size) size++;
        Write(5);
        if (count > 0) data.Add((byte)acc);
        foreach (var chunk in data.Chunk(255)) { d.Add((byte)chunk.Length); d.AddRange(chunk); }
        d.AddRange([0, 0x3B]);
        return d.ToArray();
    }
}
