using System.IO.Compression;

namespace CydeVan.Filters;

internal static class FlateFilter
{
    public static byte[] Encode(byte[] data, CompressionLevel level = CompressionLevel.Optimal)
    {
        using MemoryStream memoryStream = new MemoryStream(data.Length / 2 + 64);
        using (ZLibStream destination = new ZLibStream(memoryStream, level, leaveOpen: true))
        {
            destination.Write(data, 0, data.Length);
        }

        return memoryStream.ToArray();
    }

    public static byte[] Decode(byte[] data)
    {
        if (data.Length == 0)
        {
            return data;
        }

        // A zlib header has compression method 8 in the low nibble and a 16-bit value divisible by
        // 31, e.g. 0x78 0x9C gives 30876 = 31 × 996.
        bool flag = data.Length >= 2 && (data[0] & 0xF) == 8 && (((data[0] << 8) | data[1]) % 31) == 0;
        if (flag)
        {
            byte[] num = Inflate(new ZLibStream(new MemoryStream(data), CompressionMode.Decompress), out var ok);
            // Output from a damaged zlib stream is kept when any bytes came out; otherwise the
            // data is retried as raw deflate after the two header bytes.
            if (ok || num.Length != 0)
            {
                return num;
            }
        }

        return Inflate(new DeflateStream(new MemoryStream(data, flag ? 2 : 0, data.Length - (flag ? 2 : 0)), CompressionMode.Decompress), out var _);
    }

    private static byte[] Inflate(Stream z, out bool ok)
    {
        using MemoryStream memoryStream = new MemoryStream();
        byte[] array = new byte[16384];
        PdfLimits current = PdfLimits.Current;
        ok = true;
        try
        {
            using (z)
            {
                int num;
                while ((num = z.Read(array, 0, array.Length)) > 0)
                {
                    // The size limit is checked before each write, so an oversized stream fails
                    // before its memory is kept.
                    current.CheckDecodedSize(memoryStream.Length + num);
                    memoryStream.Write(array, 0, num);
                }
            }
        }
        catch (InvalidDataException)
        {
            ok = false;
        }

        if (!ok)
        {
            DiagnosticContext.Warning("StreamDamaged", $"Flate-compressed data is damaged; the {memoryStream.Length} bytes decoded before the error are used.");
        }

        return memoryStream.ToArray();
    }
}
