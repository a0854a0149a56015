/*
 * Compresses with zlib framing, and decompresses either zlib or raw deflate data. Both paths
 * stream through Inflate, which checks the decoded size against the current limits. When the data
 * turns out damaged, Inflate keeps whatever it decoded before the error.
 */
using System.IO.Compression;

namespace CydeVan.Filters;

internal static class FlateFilter
{
    public static byte[] Encode(byte[] data, CompressionLevel level = CompressionLevel.Optimal)
    {
        using MemoryStream output = new MemoryStream(data.Length / 2 + 64);
        // leaveOpen keeps output usable after the compressor is disposed, which writes the final
        // block and trailer.
        using (ZLibStream compressor = new ZLibStream(output, level, leaveOpen: true))
        {
            compressor.Write(data, 0, data.Length);
        }

        return output.ToArray();
    }

    public static byte[] Decode(byte[] data)
    {
        if (data.Length == 0)
        {
            return data;
        }

        // This is the zlib header test: the low four bits of the first byte must be 8, and the two
        // header bytes read as one number must divide by 31. For example, 0x78 0x9C is 30876 = 31
        // × 996.
        bool isZlib = data.Length >= 2 && (data[0] & 0xF) == 8 && (((data[0] << 8) | data[1]) % 31) == 0;
        if (isZlib)
        {
            byte[] inflated = Inflate(new ZLibStream(new MemoryStream(data), CompressionMode.Decompress), out var ok);
            // The zlib result is used if it decoded cleanly or produced any bytes. An empty failed
            // result falls through to raw deflate, which skips the two header bytes.
            if (ok || inflated.Length != 0)
            {
                return inflated;
            }
        }

        // Without a zlib header the whole buffer is tried as raw deflate, and any damage is only
        // reported as a warning.
        return Inflate(new DeflateStream(new MemoryStream(data, isZlib ? 2 : 0, data.Length - (isZlib ? 2 : 0)), CompressionMode.Decompress), out var _);
    }

    private static byte[] Inflate(Stream decompressor, out bool ok)
    {
        using MemoryStream output = new MemoryStream();
        byte[] buffer = new byte[16384];
        PdfLimits limits = PdfLimits.Current;
        ok = true;
        try
        {
            using (decompressor)
            {
                int bytesRead;
                while ((bytesRead = decompressor.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The size the output would reach is checked before each write.
                    limits.CheckDecodedSize(output.Length + bytesRead);
                    output.Write(buffer, 0, bytesRead);
                }
            }
        }
        catch (InvalidDataException)
        {
            // Only InvalidDataException is caught. Other exceptions, including any from the limit
            // check, propagate.
            ok = false;
        }

        if (!ok)
        {
            DiagnosticContext.Warning("StreamDamaged", $"Flate-compressed data is damaged; the {output.Length} bytes decoded before the error are used.");
        }

        return output.ToArray();
    }
}
