/*
 * Decodes byte run-length data. A length byte below 128 copies the next length + 1 bytes
 * literally. A length byte above 128 repeats the following byte 257 minus that value times. A
 * length byte of 128 stops decoding.
 */
namespace CydeVan.Filters;

internal static class RunLengthFilter
{
    public static byte[] Decode(byte[] data)
    {
        MemoryStream output = new MemoryStream(data.Length * 2);
        PdfLimits limits = PdfLimits.Current;
        int position = 0;
        while (position < data.Length)
        {
            // The output so far is checked against the limits before each run.
            limits.CheckDecodedSize(output.Length);
            int lengthByte = data[position++];
            if (lengthByte == 128)
            {
                break;
            }

            if (lengthByte < 128)
            {
                // A literal run cut short by the end of data copies only the bytes that remain.
                int copyLength = Math.Min(lengthByte + 1, data.Length - position);
                output.Write(data, position, copyLength);
                position += copyLength;
                continue;
            }

            // A repeat run with no byte left to repeat ends decoding.
            if (position >= data.Length)
            {
                break;
            }

            byte value = data[position++];
            // For example, 255 gives two copies and 129 gives 128.
            for (int i = 0; i < 257 - lengthByte; i++)
            {
                output.WriteByte(value);
            }
        }

        return output.ToArray();
    }
}
