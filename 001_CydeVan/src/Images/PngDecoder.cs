using System.Buffers.Binary;
using CydeVan.Filters;
using CydeVan.Objects;

namespace CydeVan.Images;

/// <summary>
/// PNG decoder: every colour type and depth, Adam7 interlacing, palettes and tRNS transparency.
/// The samples keep their depth, so they can be embedded as they are; alpha is split off into
/// an 8-bit plane.
/// </summary>
internal static class PngDecoder
{
    public static PngImage Decode(byte[] d)
    {
        try { return DecodeCore(d); }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException)
        { throw new PdfException("Invalid or truncated PNG image.", ex); }
    }

    private static PngImage DecodeCore(byte[] d)
    {
        int width = 0, height = 0, depth = 0, colorType = 0, interlace = 0;
        byte[]? palette = null, transparency = null;
        using var idat = new MemoryStream();
        // The chunks follow the 8-byte signature: length, type, data, CRC.
        for (int pos = 8; pos + 8 <= d.Length;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(pos));
            var type = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
            var data = d.AsSpan(pos + 8, Math.Min(length, d.Length - pos - 8));
            switch (type)
            {
                case "IHDR":
                    width = BinaryPrimitives.ReadInt32BigEndian(data);
                    height = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                    depth = data[8]; colorType = data[9]; interlace = data[12];
                    break;
                case "PLTE": palette = data.ToArray(); break;
                case "tRNS": transparency = data.ToArray(); break;
                case "IDAT": idat.Write(data); break;
            }
            if (type == "IEND") break;
            pos += 12 + length;
        }
        int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        if (width <= 0 || height <= 0 || channels == 0 || depth is not (1 or 2 or 4 or 8 or 16)
            || (colorType == 3 && palette == null))
            throw new PdfException("Invalid or unsupported PNG image.");
        PdfLimits.Current.CheckImage(width, height);

        var raw = Unfilter(FlateFilter.Decode(idat.ToArray()), width, height, channels, depth, interlace == 1);
        var image = new PngImage { Width = width, Height = height, BitDepth = depth, Palette = colorType == 3 ? palette : null };
        int stride = (width * channels * depth + 7) / 8;
        if (colorType is 4 or 6)
        {
            // The last channel of each pixel is alpha; for 16 bits only its high byte is kept.
            int bytes = depth / 8, colorChannels = channels - 1;
            image.Components = colorChannels;
            image.Pixels = new byte[width * height * colorChannels * bytes];
            image.Alpha = new byte[width * height];
            for (int i = 0, o = 0; i < width * height; i++)
            {
                int p = (i / width) * stride + (i % width) * channels * bytes;
                for (int b = 0; b < colorChannels * bytes; b++) image.Pixels[o++] = raw[p + b];
                image.Alpha[i] = raw[p + colorChannels * bytes];
            }
            return image;
        }
        image.Components = channels;
        image.Pixels = raw;
        if (transparency != null)
            image.Alpha = KeyAlpha(raw, width, height, stride, colorType, depth, transparency);
        return image;
    }

    /// <summary>
    /// Undoes the row filters (the PDF PNG predictors) and, for Adam7, puts the seven passes
    /// together; the result holds height rows of whole bytes, zero where the data ran short.
    /// </summary>
    private static byte[] Unfilter(byte[] data, int width, int height, int channels, int depth, bool interlaced)
    {
        int stride = (width * channels * depth + 7) / 8;
        var result = new byte[stride * height];
        if (!interlaced)
        {
            var rows = Rows(data, 0, data.Length, width, channels, depth);
            Array.Copy(rows, result, Math.Min(rows.Length, result.Length));
            return result;
        }
        ReadOnlySpan<(int X, int Y, int Dx, int Dy)> passes = [(0, 0, 8, 8), (4, 0, 8, 8), (0, 4, 4, 8), (2, 0, 4, 4), (0, 2, 2, 4), (1, 0, 2, 2), (0, 1, 1, 2)];
        int bits = channels * depth, offset = 0;
        foreach (var (px, py, dx, dy) in passes)
        {
            int w = (width - px + dx - 1) / dx, h = (height - py + dy - 1) / dy;
            // An empty pass has no rows and no filter bytes.
            if (w <= 0 || h <= 0) continue;
            int passStride = (w * bits + 7) / 8;
            int length = Math.Min(h * (passStride + 1), data.Length - offset);
            if (length <= 0) break;
            var rows = Rows(data, offset, length, w, channels, depth);
            offset += length;
            for (int y = 0; y < h && (y + 1) * passStride <= rows.Length; y++)
                for (int x = 0; x < w; x++)
                    CopyPixel(rows, y * passStride, x, result, (py + y * dy) * stride, px + x * dx, bits);
        }
        return result;
    }

    private static byte[] Rows(byte[] data, int offset, int length, int width, int channels, int depth)
    {
        var parms = new PdfDictionary();
        parms.Set(PdfName.Predictor, 15);
        parms.Set(PdfName.Colors, channels);
        parms.Set(PdfName.BitsPerComponent, depth);
        parms.Set(PdfName.Columns, width);
        return Predictor.Apply(data.AsSpan(offset, length).ToArray(), parms);
    }

    private static void CopyPixel(byte[] source, int sourceRow, int sx, byte[] target, int targetRow, int tx, int bits)
    {
        if (bits >= 8)
        {
            Array.Copy(source, sourceRow + sx * bits / 8, target, targetRow + tx * bits / 8, bits / 8);
            return;
        }
        // Below 8 bits a pixel is one sample packed from the high bits down.
        int mask = (1 << bits) - 1;
        int value = source[sourceRow + sx * bits / 8] >> (8 - bits - sx * bits % 8) & mask;
        int shift = 8 - bits - tx * bits % 8;
        ref byte b = ref target[targetRow + tx * bits / 8];
        b = (byte)((b & ~(mask << shift)) | (value << shift));
    }

    /// <summary>
    /// Alpha from tRNS: for a palette, one alpha per palette entry (missing entries opaque);
    /// otherwise the one gray or RGB value that is fully transparent.
    /// </summary>
    private static byte[] KeyAlpha(byte[] raw, int width, int height, int stride, int colorType, int depth, byte[] trns)
    {
        var alpha = new byte[width * height];
        int channels = colorType == 2 ? 3 : 1;
        int mask = depth == 16 ? 0xFFFF : (1 << depth) - 1;
        Span<int> key = stackalloc int[3];
        for (int c = 0; c < channels; c++)
            key[c] = colorType == 3 || 2 * c + 1 >= trns.Length ? -1 : ((trns[2 * c] << 8) | trns[2 * c + 1]) & mask;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                bool transparent = colorType != 3;
                int index = 0;
                for (int c = 0; c < channels; c++)
                {
                    int s = x * channels + c;
                    int value = depth switch
                    {
                        16 => (raw[y * stride + 2 * s] << 8) | raw[y * stride + 2 * s + 1],
                        8 => raw[y * stride + s],
                        _ => raw[y * stride + s * depth / 8] >> (8 - depth - s * depth % 8) & mask,
                    };
                    index = value;
                    transparent &= value == key[c];
                }
                alpha[y * width + x] = colorType == 3 ? (index < trns.Length ? trns[index] : (byte)255) : transparent ? (byte)0 : (byte)255;
            }
        }
        return alpha;
    }
}
