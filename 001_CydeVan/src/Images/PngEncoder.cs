/*
 * Encodes an RGB raster, with optional straight alpha, as an 8-bit non-interlaced PNG. Encode
 * interleaves each row, applies the Sub filter and compresses all rows with zlib. It then writes
 * the signature and the IHDR, IDAT and IEND chunks through WriteChunk, which adds a length prefix
 * and CRC-32 computed with CrcTable.
 */
namespace CydeVan.Images;

using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// <summary>
/// Writes RGB(A) rasters as PNG: 8-bit, no interlace, filtered rows.
/// </summary>
public static class PngEncoder
{
    public static byte[] Encode(int width, int height, byte[] rgb, byte[]? alpha = null)
    {
        var channels = alpha != null ? 4 : 3;
        // Each row is one filter-type byte followed by width * channels sample bytes.
        var raw = new byte[(width * channels + 1) * height];
        var o = 0;
        for (var y = 0; y < height; y++)
        {
            // Sub filter.
            raw[o++] = 1;
            var start = o;
            for (var x = 0; x < width; x++)
            {
                var i = y * width + x;
                raw[o++] = rgb[i * 3];
                raw[o++] = rgb[i * 3 + 1];
                raw[o++] = rgb[i * 3 + 2];
                if (alpha != null)
                {
                    raw[o++] = alpha[i];
                }
            }
            // The subtraction runs from the row's end backward, so each byte subtracts its left
            // neighbour while that neighbour is still unfiltered. The first pixel is left as is,
            // since its left neighbour counts as zero.
            for (var i = o - 1; i >= start + channels; i--)
            {
                raw[i] = (byte)(raw[i] - raw[i - channels]);
            }
        }

        using var compressed = new MemoryStream();
        // leaveOpen keeps the buffer readable after the zlib stream is disposed, and that dispose
        // flushes the compressed data before ToArray is called.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(raw);
        }

        using var output = new MemoryStream();
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // The last three header bytes stay zero: deflate compression, the standard filter method
        // and no interlace.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;  // Bit depth.
        header[9] = (byte)(alpha != null ? 6 : 2); // Color type: RGB or RGBA.
        WriteChunk(output, "IHDR", header);
        WriteChunk(output, "IDAT", compressed.ToArray());
        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    private static void WriteChunk(System.IO.Stream output, string type, byte[] data)
    {
        Span<byte> header = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, data.Length);
        output.Write(header);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);

        // The CRC covers the chunk type and data but not the length prefix.
        var crc = 0xFFFFFFFFu;
        foreach (var b in typeBytes.Concat(data))
        {
            crc = CrcTable[(int)((crc ^ b) & 0xFF)] ^ (crc >> 8);
        }
        BinaryPrimitives.WriteUInt32BigEndian(header, crc ^ 0xFFFFFFFF);
        output.Write(header);
    }

    /// <summary>
    /// Builds the byte-wise lookup table for CRC-32 with the reflected polynomial 0xEDB88320.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
        {
            c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return c;
    }).ToArray();
}
