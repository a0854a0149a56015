namespace CydeVan.Filters;

internal static class Ascii85Filter
{
    private static readonly byte[] ZeroGroup = new byte[4];

    public static byte[] Decode(byte[] data)
    {
        MemoryStream memoryStream = new MemoryStream(data.Length * 4 / 5 + 4);
        Span<int> span = stackalloc int[5];
        int num = 0;
        int num2 = 0;
        // An optional leading "<~" is skipped; "~" ends the data.
        if (data.Length >= 2 && data[0] == 60 && data[1] == 126)
        {
            num2 = 2;
        }

        for (int i = num2; i < data.Length; i++)
        {
            byte b = data[i];
            if (b == 126)
            {
                break;
            }

            if (b is 0 or 9 or 10 or 12 or 13 or 32)
            {
                continue;
            }

            // "z" stands for four zero bytes only between groups; inside a group it is ignored.
            if (b == 122 && num == 0)
            {
                memoryStream.Write(ZeroGroup);
            }
            else if (b >= 33 && b <= 117)
            {
                span[num++] = b - 33;
                if (num == 5)
                {
                    WriteGroup(memoryStream, span, 4);
                    num = 0;
                }
            }
        }

        // A partial group of n characters is padded with "u" (84) and yields n - 1 bytes; a lone
        // leftover character yields nothing.
        if (num > 1)
        {
            for (int j = num; j < 5; j++)
            {
                span[j] = 84;
            }

            WriteGroup(memoryStream, span, num - 1);
        }

        return memoryStream.ToArray();
    }

    private static unsafe void WriteGroup(Stream output, Span<int> g, int count)
    {
        uint num = 0u;
        for (int i = 0; i < 5; i++)
        {
            // Five base-85 digits make one 32-bit big-endian value; an overflowing group wraps
            // modulo 2^32.
            num = num * 85 + (uint)g[i];
        }

        byte* ptr = stackalloc byte[4];
        *ptr = (byte)(num >> 24);
        ptr[1] = (byte)(num >> 16);
        ptr[2] = (byte)(num >> 8);
        ptr[3] = (byte)num;
        Span<byte> span = new Span<byte>(ptr, 4);
        output.Write(span.Slice(0, count));
    }
}
