/*
 * Turns a BMP byte array into a DecodedBitmap of top-down 8-bit RGB pixels, with alpha when
 * present. Decode wraps DecodeCore so that reads past the end of a truncated or malformed buffer
 * surface as PdfException. DecodeCore reads the file and DIB headers, builds an RGB palette for
 * depths up to 8 bits, and picks channel masks. It then either expands run-length index data
 * through DecodeRle or walks the padded rows itself, with Channel scaling masked fields to 0–255.
 * Rows are stored bottom-up unless the header height is negative.
 */
using System.Buffers.Binary;

namespace CydeVan.Images;

/// <summary>Minimal BMP decoder for common uncompressed and RLE BMP files.</summary>
internal static class BmpDecoder
{
    public static DecodedBitmap Decode(byte[] d)
    {
        // The filter converts only bounds and arithmetic errors into PdfException; other
        // exceptions pass through unchanged, including the PdfException thrown inside for
        // unsupported formats.
        try { return DecodeCore(d); }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException)
        { throw new PdfException("Invalid or truncated BMP image.", ex); }
    }

    /// <summary>
    /// These are little-endian field readers. AsSpan throws ArgumentOutOfRangeException when fewer
    /// than the requested bytes remain, and Decode converts that exception.
    /// </summary>
    private static int I32(byte[] d, int p) => BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p, 4));
    private static uint U32(byte[] d, int p) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p, 4));
    private static int U16(byte[] d, int p) => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p, 2));

    private static DecodedBitmap DecodeCore(byte[] d)
    {
        // Offsets 10 and 14 lie inside the 14-byte file header: the start of the pixel data, then
        // the size of the DIB header that follows.
        int pixelOffset = I32(d, 10);
        int headerSize = I32(d, 14);
        int width, height, bits;
        int compression = 0, colorsUsed = 0;
        // A 12-byte header uses the older layout, with 16-bit sizes, no compression or colors-used
        // fields, and 3-byte palette entries.
        bool os2 = headerSize == 12;
        if (os2)
        {
            // The cast to short keeps the sign of the 16-bit height, so a negative value still
            // selects top-down order.
            width = U16(d, 18); height = (short)U16(d, 20); bits = U16(d, 24);
        }
        else
        {
            width = I32(d, 18); height = I32(d, 22); bits = U16(d, 28);
            compression = I32(d, 30);
            colorsUsed = I32(d, 46);
        }
        // A negative height marks top-down row order; for example, -100 gives topDown true and
        // height 100.
        bool topDown = height < 0;
        height = Math.Abs(height);
        PdfLimits.Current.CheckImage(width, height);
        // bit-field masks stored after a 40-byte header precede the palette
        int paletteOffset = 14 + headerSize +
            ((compression == 3 || compression == 6) && headerSize == 40 ? 12 : 0) +
            (compression == 6 && headerSize == 40 ? 4 : 0);

        // Palette entries are stored blue first, in either 3 or 4 bytes, and are reordered to RGB
        // below.
        int entryFactor = os2 ? 3 : 4;
        // Depths above 8 bits have no palette; otherwise a nonzero colorsUsed wins. For example,
        // 4-bit data with colorsUsed 0 gives 16 entries.
        int paletteCount = bits <= 8 ? (colorsUsed > 0 ? colorsUsed : 1 << bits) : 0;
        var palette = new byte[paletteCount * 3];
        // The loop stops when the file ends, which leaves the remaining palette entries black
        // instead of reading out of range.
        for (int i = 0; i < paletteCount && paletteOffset + i * entryFactor + 2 < d.Length; i++)
        {
            int p = paletteOffset + i * entryFactor;
            palette[i * 3] = d[p + 2]; palette[i * 3 + 1] = d[p + 1]; palette[i * 3 + 2] = d[p];
        }

        // The masks stay zero unless set below. 16-bit data without bit fields gets 5 bits per
        // channel, and 32-bit data with a header of at least 108 bytes takes only its alpha mask.
        uint rMask = 0, gMask = 0, bMask = 0, aMask = 0;
        if (compression == 3 || compression == 6)
        {
            // The masks are read at fixed offsets 54–66, which lie directly after a 40-byte header
            // or inside the mask fields of a larger one.
            rMask = U32(d, 54); gMask = U32(d, 58); bMask = U32(d, 62);
            if (headerSize >= 56 || compression == 6) aMask = U32(d, 66);
        }
        else if (bits == 16) { rMask = 0x7C00; gMask = 0x03E0; bMask = 0x001F; }
        else if (bits == 32 && headerSize >= 108) aMask = U32(d, 66);

        // Both return paths fill this buffer as top-down RGB at 3 bytes per pixel, whatever the
        // source depth.
        var rgb = new byte[width * height * 3];
        byte[]? alpha = null;

        // Compression 1 and 2 are run-length index streams. They are expanded to one index per
        // pixel and mapped through the palette, and this path returns no alpha.
        if (compression == 1 || compression == 2)
        {
            byte[] idx = DecodeRle(d, pixelOffset, width, height, compression == 2);
            for (int i = 0; i < idx.Length; i++)
            {
                int y = i / width, x = i % width;
                int dy = topDown ? y : (height - 1 - y);
                // An index past the palette is clamped to its last entry; with an empty palette
                // the pixels stay black.
                int ci = Math.Min(idx[i], Math.Max(0, paletteCount - 1)) * 3;
                if (paletteCount != 0) Array.Copy(palette, ci, rgb, (dy * width + x) * 3, 3);
            }
            return new DecodedBitmap(width, height, rgb, null);
        }

        if (compression is not (0 or 3 or 6))
            throw new PdfException($"Unsupported BMP compression {compression}.");

        // Rows are padded to 4 bytes. For example, width 10 at 24 bits gives (240+31)/32*4 = 32
        // bytes.
        int rowBytes = ((width * bits + 31) / 32) * 4;
        if (bits == 32 && aMask != 0) alpha = new byte[width * height];

        for (int y = 0; y < height; y++)
        {
            // Output row y reads source row y when the image is top-down, and row height-1-y
            // otherwise.
            int rowOff = pixelOffset + (topDown ? y : height - 1 - y) * rowBytes;
            for (int x = 0; x < width; x++)
            {
                int dst = (y * width + x) * 3;
                switch (bits)
                {
                    case 1 or 4 or 8:
                        int bitPos = x * bits;
                        // Pixels are packed most significant bit first. For example, with bits 4
                        // and x 3, bitPos is 12, so the code reads byte 1 with shift 8-4-4 = 0 and
                        // takes the low nibble.
                        int idx = (d[rowOff + bitPos / 8] >> (8 - bits - bitPos % 8)) & ((1 << bits) - 1);
                        if (idx < paletteCount) Array.Copy(palette, idx * 3, rgb, dst, 3);
                        break;
                    case 16:
                        uint v16 = (uint)U16(d, rowOff + x * 2);
                        rgb[dst] = Channel(v16, rMask); rgb[dst + 1] = Channel(v16, gMask); rgb[dst + 2] = Channel(v16, bMask);
                        break;
                    case 24:
                        rgb[dst] = d[rowOff + x * 3 + 2]; rgb[dst + 1] = d[rowOff + x * 3 + 1]; rgb[dst + 2] = d[rowOff + x * 3];
                        break;
                    case 32:
                        uint v32 = U32(d, rowOff + x * 4);
                        // Without masks, the code takes red from bits 16–23, green from bits 8–15
                        // and blue from the low byte.
                        if (rMask == 0)
                        {
                            rgb[dst] = (byte)(v32 >> 16); rgb[dst + 1] = (byte)(v32 >> 8); rgb[dst + 2] = (byte)v32;
                        }
                        else
                        {
                            rgb[dst] = Channel(v32, rMask); rgb[dst + 1] = Channel(v32, gMask); rgb[dst + 2] = Channel(v32, bMask);
                        }
                        if (alpha != null) alpha[y * width + x] = Channel(v32, aMask);
                        break;
                    default:
                        throw new PdfException($"Unsupported BMP bit depth {bits}.");
                }
            }
        }
        // An alpha plane that is zero everywhere is dropped, so those pixels are treated as opaque
        // rather than invisible.
        if (alpha != null && alpha.All(a => a == 0)) alpha = null;
        return new DecodedBitmap(width, height, rgb, alpha);
    }

    /// <summary>
    /// Scales a masked field to 0–255. For example, mask 0x7C00 gives shift 10 and max 31, so a
    /// field value of 31 maps to 255 and 16 maps to 131.
    /// </summary>
    private static byte Channel(uint value, uint mask)
    {
        if (mask == 0) return 0;
        int shift = System.Numerics.BitOperations.TrailingZeroCount(mask);
        uint max = mask >> shift;
        return (byte)(((value & mask) >> shift) * 255u / max);
    }

    /// <summary>
    /// Expands a run-length stream into one index per pixel, in decode order. A nonzero count
    /// repeats value count times, alternating nibbles in 4-bit mode. A zero count starts an escape:
    /// end of line, end of bitmap, a delta move, or a literal run. Put ignores positions outside
    /// the image, and decoding stops when fewer than two bytes remain or every row is done.
    /// </summary>
    private static byte[] DecodeRle(byte[] d, int pos, int width, int height, bool rle4)
    {
        var pixels = new byte[width * height];
        int x = 0, y = 0;
        void Put(int value)
        {
            if (x < width && y < height) pixels[y * width + x] = (byte)value;
            x++;
        }
        while (pos + 1 < d.Length && y < height)
        {
            int count = d[pos++], value = d[pos++];
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                    Put(rle4 ? (i % 2 == 0 ? value >> 4 : value & 0xF) : value);
            }
            else switch (value)
            {
                case 0: x = 0; y++; break;
                case 1: return pixels;
                case 2: x += d[pos++]; y += d[pos++]; break;
                default:
                    // Literal runs are padded to an even byte count. For example, in 4-bit mode,
                    // value 5 reads 3 bytes and pos advances by 3+1 = 4.
                    int bytesToRead = rle4 ? (value + 1) / 2 : value;
                    for (int i = 0; i < value; i++)
                    {
                        int b = d[pos + (rle4 ? i / 2 : i)];
                        Put(rle4 ? (i % 2 == 0 ? b >> 4 : b & 0xF) : b);
                    }
                    pos += bytesToRead + bytesToRead % 2; // padded to word boundary
                    break;
            }
        }
        return pixels;
    }
}
