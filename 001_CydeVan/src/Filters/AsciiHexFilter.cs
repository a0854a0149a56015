namespace CydeVan.Filters;

internal static class AsciiHexFilter
{
    public static byte[] Decode(byte[] data)
    {
        MemoryStream memoryStream = new MemoryStream(data.Length / 2 + 1);
        int num = -1;
        // Whitespace and any non-hex byte are skipped; ">" ends the data.
        foreach (byte b in data)
        {
            if (b == 62)
            {
                break;
            }

            int num2 = HexValue(b);
            if (num2 >= 0)
            {
                if (num < 0)
                {
                    num = num2;
                }
                else
                {
                    memoryStream.WriteByte((byte)((num << 4) | num2));
                    num = -1;
                }
            }
        }

        // An odd last digit is taken as the high nibble, as if followed by 0.
        if (num >= 0)
        {
            memoryStream.WriteByte((byte)(num << 4));
        }

        return memoryStream.ToArray();
    }

    public static byte[] Encode(byte[] data)
    {
        string s = Convert.ToHexString(data) + ">";
        return System.Text.Encoding.ASCII.GetBytes(s);
    }

    internal static int HexValue(int c)
    {
        if (c is >= 48 and <= 57)
        {
            return c - 48;
        }

        if (c is >= 97 and <= 102)
        {
            return c - 97 + 10;
        }

        if (c is >= 65 and <= 70)
        {
            return c - 65 + 10;
        }

        return -1;
    }
}
