/*
 * Turns hexadecimal text into bytes, stopping at '>'. Nibbles are paired across any characters
 * that are not hex digits. Encode does the reverse, producing uppercase hex followed by '>'.
 */
namespace CydeVan.Filters;

internal static class AsciiHexFilter
{
    public static byte[] Decode(byte[] data)
    {
        MemoryStream output = new MemoryStream(data.Length / 2 + 1);
        // A value of -1 means no high nibble is waiting for its partner.
        int highNibble = -1;
        foreach (byte inputByte in data)
        {
            if (inputByte == 62)
            {
                break;
            }

            int nibble = HexValue(inputByte);
            // Non-hex characters such as whitespace are skipped without breaking a pending pair,
            // so "4 1" decodes like "41".
            if (nibble >= 0)
            {
                if (highNibble < 0)
                {
                    highNibble = nibble;
                }
                else
                {
                    output.WriteByte((byte)((highNibble << 4) | nibble));
                    highNibble = -1;
                }
            }
        }

        // An odd trailing nibble is treated as if followed by 0, so "A" decodes to 0xA0.
        if (highNibble >= 0)
        {
            output.WriteByte((byte)(highNibble << 4));
        }

        return output.ToArray();
    }

    public static byte[] Encode(byte[] data)
    {
        string hex = Convert.ToHexString(data) + ">";
        return System.Text.Encoding.ASCII.GetBytes(hex);
    }

    /// <summary>
    /// Returns 0–15 for an ASCII digit or a letter a–f or A–F, and -1 for anything else.
    /// </summary>
    internal static int HexValue(int character)
    {
        if (character is >= 48 and <= 57)
        {
            return character - 48;
        }

        if (character is >= 97 and <= 102)
        {
            return character - 97 + 10;
        }

        if (character is >= 65 and <= 70)
        {
            return character - 65 + 10;
        }

        return -1;
    }
}
