namespace CydeVan.Filters;

internal static class LzwFilter
{
    /// <summary>
    /// earlyChange = 1 widens the code one entry sooner, which is the PDF default.
    /// </summary>
    public static byte[] Decode(byte[] data, int earlyChange = 1)
    {
        MemoryStream memoryStream = new MemoryStream(data.Length * 3);
        PdfLimits current = PdfLimits.Current;
        List<byte[]> table = new List<byte[]>(4096);
        Reset();
        int num = 9;
        long num2 = 0L;
        int num3 = 0;
        byte[] array = null;
        byte[] array2 = data;
        foreach (byte b in array2)
        {
            num2 = (num2 << 8) | b;
            num3 += 8;
            while (num3 >= num)
            {
                // Codes are read most-significant first from the bit buffer.
                int num4 = (int)((num2 >> num3 - num) & ((1 << num) - 1));
                num3 -= num;
                // Code 256 clears the table and returns to 9-bit codes.
                if (num4 == 256)
                {
                    Reset();
                    num = 9;
                    array = null;
                    continue;
                }

                if (num4 == 257)
                {
                    return memoryStream.ToArray();
                }

                byte[] array3;
                if (num4 < table.Count)
                {
                    array3 = table[num4];
                }
                else
                {
                    // A code that is neither known nor the next to be made is damage; output so
                    // far is returned.
                    if (array == null || num4 != table.Count)
                    {
                        return memoryStream.ToArray();
                    }

                    // The code being defined right now decodes to the previous string plus its own
                    // first byte.
                    array3 = array.Concat(array.AsSpan(0, 1).ToArray()).ToArray();
                }

                memoryStream.Write(array3);
                current.CheckDecodedSize(memoryStream.Length);
                if (array != null && table.Count < 4096)
                {
                    table.Add(array.Concat(array3.AsSpan(0, 1).ToArray()).ToArray());
                }

                array = array3;
                int num5 = table.Count + earlyChange;
                // The width grows from 9 to 12 bits and stays at 12 once the table is full at
                // 4096.
                num = ((num5 >= 2048) ? 12 : ((num5 >= 1024) ? 11 : ((num5 >= 512) ? 10 : 9)));
            }
        }

        return memoryStream.ToArray();
        void Reset()
        {
            table.Clear();
            for (int j = 0; j < 256; j++)
            {
                table.Add(new byte[1] { (byte)j });
            }

            // Entries 256 and 257 reserve the clear and end-of-data codes so new entries start at
            // 258.
            table.Add(Array.Empty<byte>());
            table.Add(Array.Empty<byte>());
        }
    }
}
