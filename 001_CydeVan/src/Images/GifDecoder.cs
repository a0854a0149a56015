/*
 * Decodes the first image of a GIF into a DecodedBitmap the size of the logical screen. DecodeCore
 * reads the screen descriptor and the optional global color table, then walks the blocks.
 * Extensions are skipped with SkipSubBlocks after the transparent index is taken from a graphic
 * control extension. The first image descriptor has its data sub-blocks joined, decompressed by
 * Lzw and, if interlaced, reordered by Deinterlace. Screen pixels not covered opaquely stay black
 * with zero alpha.
 */
namespace CydeVan.Images;

/// <summary>Minimal GIF decoder: first image frame, LZW, interlacing, transparency.</summary>
internal static class GifDecoder
{
    public static DecodedBitmap Decode(byte[] d)
    {
        try { return DecodeCore(d); }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException)
        { throw new PdfException("Invalid or truncated GIF image.", ex); }
    }

    /// <summary>
    /// There is no bounds check of its own, so a short array throws IndexOutOfRangeException, which
    /// Decode converts.
    /// </summary>
    private static int U16(byte[] d, int p) => d[p] | (d[p + 1] << 8);

    private static DecodedBitmap DecodeCore(byte[] d)
    {
        int width = U16(d, 6), height = U16(d, 8);
        int packed = d[10];
        PdfLimits.Current.CheckImage(width, height);
        int pos = 13;
        byte[]? global = null;
        if ((packed & 0x80) != 0)
        {
            // The table size is 3 bytes times 2^(n+1) entries; for example, low bits 7 give 3 << 8
            // = 768 bytes, or 256 colors.
            int size = 3 << ((packed & 7) + 1);
            global = d.AsSpan(pos, size).ToArray();
            pos += size;
        }
        // -1 never equals a byte index, so without a graphic control extension no pixel is
        // transparent.
        int transparent = -1;
        while (pos < d.Length)
        {
            int block = d[pos++];
            if (block == 0x3B) break;
            if (block == 0x21)
            {
                int label = d[pos++];
                // The block's size byte must be at least 4, the low flag bit enables transparency,
                // and the index sits four bytes after the size.
                if (label == 0xF9 && d[pos] >= 4 && (d[pos + 1] & 1) != 0)
                    transparent = d[pos + 4];
                pos = SkipSubBlocks(d, pos);
                continue;
            }
            if (block != 0x2C) throw new PdfException("Invalid GIF block.");
            // These give the frame's position and size on the screen; the loop returns from the
            // first image block, so later frames are ignored.
            int left = U16(d, pos), top = U16(d, pos + 2), w = U16(d, pos + 4), h = U16(d, pos + 6);
            int flags = d[pos + 8];
            PdfLimits.Current.CheckImage(w, h);
            pos += 9;
            // A local color table overrides the global one for this frame only.
            byte[]? colors = global;
            if ((flags & 0x80) != 0)
            {
                int size = 3 << ((flags & 7) + 1);
                colors = d.AsSpan(pos, size).ToArray();
                pos += size;
            }
            if (colors == null) throw new PdfException("GIF without color table.");
            int minCodeSize = d[pos++];
            using var data = new MemoryStream();
            // Data sub-blocks are joined up to the zero terminator; Math.Min keeps the last write
            // inside the array when the file is truncated.
            while (pos < d.Length && d[pos] != 0)
            {
                int len = d[pos++];
                data.Write(d, pos, Math.Min(len, d.Length - pos));
                pos += len;
            }
            // Lzw always returns w*h indices, zero-filled if the stream ends early.
            var indices = Lzw(data.ToArray(), minCodeSize, w * h);
            if ((flags & 0x40) != 0) indices = Deinterlace(indices, w, h);

            var rgb = new byte[width * height * 3];
            var alpha = new byte[width * height];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int cx = left + x, cy = top + y;
                    // Frame pixels that fall past the screen edge are clipped.
                    if (cx >= width || cy >= height) continue;
                    int c = indices[y * w + x];
                    if (c == transparent) continue;
                    int dst = (cy * width + cx);
                    // An index beyond the color table leaves the pixel black but still marks it
                    // opaque.
                    if (c * 3 + 2 < colors.Length)
                        Array.Copy(colors, c * 3, rgb, dst * 3, 3);
                    alpha[dst] = 255;
                }
            }
            // Alpha is dropped only when every screen pixel was written opaquely.
            return new DecodedBitmap(width, height, rgb, alpha.All(a => a == 255) ? null : alpha);
        }
        throw new PdfException("GIF contains no image.");
    }

    private static int SkipSubBlocks(byte[] d, int pos)
    {
        while (pos < d.Length && d[pos] != 0) pos += d[pos] + 1;
        // Each sub-block is a length byte plus that many bytes; the result points just past the
        // zero-length terminator.
        return pos + 1;
    }

    /// <summary>
    /// Decodes variable-width LZW codes packed least significant bit first. Entry n is the string
    /// of prefix[n] followed by suffix[n]. Codes start at minCodeSize+1 bits and widen up to 12. A
    /// clear code resets the width and the table, while the end code or a full output stops
    /// decoding.
    /// </summary>
    private static byte[] Lzw(byte[] data, int minCodeSize, int pixelCount)
    {
        if (minCodeSize < 2 || minCodeSize > 8) throw new PdfException("Invalid GIF LZW code size.");
        var output = new byte[pixelCount];
        int outPos = 0;
        int clear = 1 << minCodeSize, end = clear + 1;
        var prefix = new int[4096];
        var suffix = new byte[4096];
        for (int i = 0; i < clear; i++) { prefix[i] = -1; suffix[i] = (byte)i; }
        int codeSize = minCodeSize + 1, nextCode = clear + 2, oldCode = -1;
        int bits = 0, bitCount = 0;

        var stack = new byte[4097];
        // Walks the prefix chain into the stack in reverse and writes it out forward. It returns
        // the string's first byte, which becomes the suffix of the next table entry.
        byte Emit(int code)
        {
            int sp = 0;
            for (int c = code; c >= 0 && sp < stack.Length; c = c < clear ? -1 : prefix[c])
                stack[sp++] = suffix[c];
            for (int i = sp - 1; i >= 0 && outPos < pixelCount; i--) output[outPos++] = stack[i];
            return stack[sp - 1];
        }

        foreach (byte b in data)
        {
            bits |= b << bitCount;
            bitCount += 8;
            while (bitCount >= codeSize)
            {
                int code = bits & ((1 << codeSize) - 1);
                bits >>= codeSize;
                bitCount -= codeSize;
                if (code == clear) { codeSize = minCodeSize + 1; nextCode = clear + 2; oldCode = -1; continue; }
                if (code == end || outPos >= pixelCount) return output;
                byte first;
                if (code < nextCode && code != end) first = Emit(code);
                else if (code == nextCode && oldCode >= 0)
                {
                    // A code equal to nextCode is not yet in the table: its string is oldCode's
                    // string followed by that string's own first byte.
                    first = Emit(oldCode);
                    if (outPos < pixelCount) output[outPos++] = first;
                }
                else return output;
                // Every code except the first one after a clear adds the entry oldCode + first,
                // and the table is capped at 4096 entries.
                if (oldCode >= 0 && nextCode < 4096)
                {
                    prefix[nextCode] = oldCode;
                    suffix[nextCode] = first;
                    nextCode++;
                    // For example, with minCodeSize 8, codes are 9 bits wide until nextCode
                    // reaches 512, then 10 bits.
                    if (nextCode == 1 << codeSize && codeSize < 12) codeSize++;
                }
                oldCode = code;
            }
        }
        return output;
    }

    /// <summary>
    /// Interlaced data stores rows in four passes: every 8th row from 0, every 8th from 4, every
    /// 4th from 2, then the odd rows. For example, height 10 stores rows 0, 8, 4, 2, 6, 1, 3, 5, 7,
    /// 9.
    /// </summary>
    private static byte[] Deinterlace(byte[] indices, int width, int height)
    {
        var output = new byte[indices.Length];
        int src = 0;
        foreach ((int start, int step) in new[] { (0, 8), (4, 8), (2, 4), (1, 2) })
        {
            for (int y = start; y < height; y += step)
            {
                Array.Copy(indices, src * width, output, y * width, width);
                src++;
            }
        }
        return output;
    }
}
