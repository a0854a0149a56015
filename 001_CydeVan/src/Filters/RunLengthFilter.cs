namespace CydeVan.Filters;

internal static class RunLengthFilter
{
    public static byte[] Decode(byte[] data)
    {
        MemoryStream memoryStream = new MemoryStream(data.Length * 2);
        PdfLimits current = PdfLimits.Current;
        int num = 0;
        while (num < data.Length)
        {
            current.CheckDecodedSize(memoryStream.Length);
            // Length byte 0 to 127 copies the next n + 1 bytes, 129 to 255 repeats the next byte
            // 257 - n times, and 128 ends the data.
            int num2 = data[num++];
            if (num2 == 128)
            {
                break;
            }

            if (num2 < 128)
            {
                // A copy cut short by the end of the data takes only what remains.
                int num3 = Math.Min(num2 + 1, data.Length - num);
                memoryStream.Write(data, num, num3);
                num += num3;
                continue;
            }

            if (num >= data.Length)
            {
                break;
            }

            byte value = data[num++];
            for (int i = 0; i < 257 - num2; i++)
            {
                memoryStream.WriteByte(value);
            }
        }

        return memoryStream.ToArray();
    }
}
