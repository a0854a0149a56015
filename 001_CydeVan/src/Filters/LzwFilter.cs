/*
 * Decodes LZW codes of 9 to 12 bits, read most significant bit first. The table starts with 256
 * single-byte entries plus two empty slots for codes 256 and 257. Code 256 rebuilds the table
 * through the local Reset, and code 257 returns the output so far.
 */
namespace CydeVan.Filters;

internal static class LzwFilter
{
    public static byte[] Decode(byte[] data, int earlyChange = 1)
    {
        MemoryStream output = new MemoryStream(data.Length * 3);
        PdfLimits limits = PdfLimits.Current;
        List<byte[]> table = new List<byte[]>(4096);
        Reset();
        int codeLength = 9;
        long bitBuffer = 0L;
        int bitCount = 0;
        byte[] previousEntry = null;
        byte[] input = data;
        foreach (byte inputByte in input)
        {
            // Older bits shift off the top of the buffer. Only the low bitCount bits are ever
            // read.
            bitBuffer = (bitBuffer << 8) | inputByte;
            bitCount += 8;
            while (bitCount >= codeLength)
            {
                int code = (int)((bitBuffer >> bitCount - codeLength) & ((1 << codeLength) - 1));
                bitCount -= codeLength;
                if (code == 256)
                {
                    Reset();
                    codeLength = 9;
                    previousEntry = null;
                    continue;
                }

                if (code == 257)
                {
                    return output.ToArray();
                }

                byte[] entry;
                if (code < table.Count)
                {
                    entry = table[code];
                }
                else
                {
                    // A code equal to the next free slot stands for the previous entry plus its
                    // own first byte. Any other unknown code, or such a code right after a reset,
                    // ends decoding with the output so far.
                    if (previousEntry == null || code != table.Count)
                    {
                        return output.ToArray();
                    }

                    entry = previousEntry.Concat(previousEntry.AsSpan(0, 1).ToArray()).ToArray();
                }

                output.Write(entry);
                limits.CheckDecodedSize(output.Length);
                // Every code after the first adds the previous entry plus the first byte of the
                // current one. The table stops growing at 4096 entries.
                if (previousEntry != null && table.Count < 4096)
                {
                    table.Add(previousEntry.Concat(entry.AsSpan(0, 1).ToArray()).ToArray());
                }

                previousEntry = entry;
                // earlyChange shifts the width step one entry earlier. With 511 entries and
                // earlyChange 1, nextCode is 512, so 10-bit codes start; with 0 they start at 512
                // entries.
                int nextCode = table.Count + earlyChange;
                codeLength = ((nextCode >= 2048) ? 12 : ((nextCode >= 1024) ? 11 : ((nextCode >= 512) ? 10 : 9)));
            }
        }

        return output.ToArray();
        void Reset()
        {
            table.Clear();
            for (int byteValue = 0; byteValue < 256; byteValue++)
            {
                table.Add(new byte[1] { (byte)byteValue });
            }

            table.Add(Array.Empty<byte>());
            table.Add(Array.Empty<byte>());
        }
    }
}
