/*
 * Decodes base-85 text into bytes. Decode skips an optional leading "<~" and any whitespace, stops
 * at '~', and collects five-digit groups. WriteGroup turns each group into four big-endian bytes.
 * A final partial group is padded and then cut short.
 */
namespace CydeVan.Filters;

internal static class Ascii85Filter
{
    /// <summary>
    /// These are the four output bytes for the 'z' shorthand.
    /// </summary>
    private static readonly byte[] ZeroGroup = new byte[4];

    public static byte[] Decode(byte[] data)
    {
        MemoryStream output = new MemoryStream(data.Length * 4 / 5 + 4);
        Span<int> digits = stackalloc int[5];
        int digitCount = 0;
        int start = 0;
        if (data.Length >= 2 && data[0] == 60 && data[1] == 126)
        {
            start = 2;
        }

        for (int i = start; i < data.Length; i++)
        {
            byte inputByte = data[i];
            if (inputByte == 126)
            {
                break;
            }

            if (inputByte is 0 or 9 or 10 or 12 or 13 or 32)
            {
                continue;
            }

            // 'z' counts only between groups. Inside a group it lies outside the digit range below
            // and is dropped.
            if (inputByte == 122 && digitCount == 0)
            {
                output.Write(ZeroGroup);
            }
            else if (inputByte >= 33 && inputByte <= 117)
            {
                digits[digitCount++] = inputByte - 33;
                if (digitCount == 5)
                {
                    WriteGroup(output, digits, 4);
                    digitCount = 0;
                }
            }
        }

        // A single leftover digit produces nothing. Two to four digits are padded with the highest
        // digit, 84, and give one byte fewer than their count, so three digits give two bytes.
        if (digitCount > 1)
        {
            for (int padIndex = digitCount; padIndex < 5; padIndex++)
            {
                digits[padIndex] = 84;
            }

            WriteGroup(output, digits, digitCount - 1);
        }

        return output.ToArray();
    }

    private static unsafe void WriteGroup(Stream output, Span<int> digits, int count)
    {
        // Digits are folded most significant first: d0·85^4 + d1·85^3 + d2·85^2 + d3·85 + d4.
        uint value = 0u;
        for (int i = 0; i < 5; i++)
        {
            value = value * 85 + (uint)digits[i];
        }

        byte* buffer = stackalloc byte[4];
        *buffer = (byte)(value >> 24);
        buffer[1] = (byte)(value >> 16);
        buffer[2] = (byte)(value >> 8);
        buffer[3] = (byte)value;
        Span<byte> bytes = new Span<byte>(buffer, 4);
        output.Write(bytes.Slice(0, count));
    }
}
