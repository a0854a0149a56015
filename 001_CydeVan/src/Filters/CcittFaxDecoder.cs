using CydeVan.Objects;

namespace CydeVan.Filters;

/// <summary>
/// Decodes CCITT Group 3 and Group 4 fax data into packed 1-bit rows, each padded to whole bytes.
/// </summary>
internal static class CcittFaxDecoder
{
    /// <summary>
    /// Reads bits most-significant first; past the end of the data every read reports -1 instead of
    /// throwing.
    /// </summary>
    private sealed class BitReader
    {
        private byte[] _data;

        private long _position;

        public BitReader(byte[] data)
        {
            _data = data;
        }

        public long Position => _position;

        public bool AtEnd => _position >= _data.Length * 8L;

        public int PeekBits(int count)
        {
            int num = 0;
            for (int i = 0; i < count; i++)
            {
                int num2 = PeekAt(i);
                if (num2 < 0)
                {
                    return -1;
                }

                num = (num << 1) | num2;
            }

            return num;
        }

        public int PeekAt(int offset)
        {
            long num = _position + offset;
            if (num >= _data.Length * 8L)
            {
                return -1;
            }

            // Bit 0 of each byte is its high bit, so offset 0 shifts right by 7 and offset 7 by 0.
            return (_data[num >> 3] >> 7 - (int)(num & 7L)) & 1;
        }

        public int Read(int count)
        {
            int num = 0;
            for (int i = 0; i < count; i++)
            {
                int num2 = PeekAt(0);
                if (num2 < 0)
                {
                    return -1;
                }

                num = (num << 1) | num2;
                _position++;
            }

            return num;
        }

        public void AlignToByte()
        {
            // Rounds up to the next multiple of 8; a position already on a byte boundary stays
            // put, e.g. 13 becomes 16 and 16 stays 16.
            _position = _position + 7 & -8;
        }
    }

    private enum Mode
    {
        Pass,
        Horizontal,
        Vertical,
        End
    }

    private const int White = 0;

    private const int Black = 1;

    private const int MaxColumns = 1000000;

    /// <summary>
    /// Keys are (bit length, code value), so codes like "1" and "001" stay distinct; the int is the
    /// vertical offset from b1.
    /// </summary>
    private static readonly Dictionary<(int, int), (Mode, int)> ModeCodes = new Dictionary<(int, int), (Mode, int)> {
    {
        (4, 1),
        (Mode.Pass, 0)
    },
    {
        (3, 1),
        (Mode.Horizontal, 0)
    },
    {
        (1, 1),
        (Mode.Vertical, 0)
    },
    {
        (3, 3),
        (Mode.Vertical, 1)
    },
    {
        (6, 3),
        (Mode.Vertical, 2)
    },
    {
        (7, 3),
        (Mode.Vertical, 3)
    },
    {
        (3, 2),
        (Mode.Vertical, -1)
    },
    {
        (6, 2),
        (Mode.Vertical, -2)
    },
    {
        (7, 2),
        (Mode.Vertical, -3)
    }
};

    private const string WhiteCodes = "00110101:0 000111:1 0111:2 1000:3 1011:4 1100:5 1110:6 1111:7 10011:8 10100:9 00111:10 01000:11 001000:12 " +
        "000011:13 110100:14 110101:15 101010:16 101011:17 0100111:18 0001100:19 0001000:20 0010111:21 0000011:22 0000100:23 0101000:24 0101011:25" +
        " 0010011:26 0100100:27 0011000:28 00000010:29 00000011:30 00011010:31 00011011:32 00010010:33 00010011:34 00010100:35 00010101:36 00010110" +
        ":37 00010111:38 00101000:39 00101001:40 00101010:41 00101011:42 00101100:43 00101101:44 00000100:45 00000101:46 00001010:47 00001011:48 0" +
        "1010010:49 01010011:50 01010100:51 01010101:52 00100100:53 00100101:54 01011000:55 01011001:56 01011010:57 01011011:58 01001010:59 01001" +
        "011:60 00110010:61 00110011:62 00110100:63 11011:64 10010:128 010111:192 0110111:256 00110110:320 00110111:384 01100100:448 01100101:512 " +
        "01101000:576 01100111:640 011001100:704 011001101:768 011010010:832 011010011:896 011010100:960 011010101:1024 011010110:1088 011010111:" +
        "1152 011011000:1216 011011001:1280 011011010:1344 011011011:1408 010011000:1472 010011001:1536 010011010:1600 011000:1664 010011011:1728";

    private const string BlackCodes = "0000110111:0 010:1 11:2 10:3 011:4 0011:5 0010:6 00011:7 000101:8 000100:9 0000100:10 0000101:11 0000111:12 0" +
        "0000100:13 00000111:14 000011000:15 0000010111:16 0000011000:17 0000001000:18 00001100111:19 00001101000:20 00001101100:21 0000011011" +
        "1:22 00000101000:23 00000010111:24 00000011000:25 000011001010:26 000011001011:27 000011001100:28 000011001101:29 000001101000:30 00000" +
        "1101001:31 000001101010:32 000001101011:33 000011010010:34 000011010011:35 000011010100:36 000011010101:37 000011010110:38 00001101011" +
        "1:39 000001101100:40 000001101101:41 000011011010:42 000011011011:43 000001010100:44 000001010101:45 000001010110:46 000001010111:47 " +
        "000001100100:48 000001100101:49 000001010010:50 000001010011:51 000000100100:52 000000110111:53 000000111000:54 000000100111:55 000000" +
        "101000:56 000001011000:57 000001011001:58 000000101011:59 000000101100:60 000001011010:61 000001100110:62 000001100111:63 0000001111:6" +
        "4 000011001000:128 000011001001:192 000001011011:256 000000110011:320 000000110100:384 000000110101:448 0000001101100:512 0000001101101" +
        ":576 0000001001010:640 0000001001011:704 0000001001100:768 0000001001101:832 0000001110010:896 0000001110011:960 0000001110100:1024 0000" +
        "001110101:1088 0000001110110:1152 0000001110111:1216 0000001010010:1280 0000001010011:1344 0000001010100:1408 0000001010101:1472 000000" +
        "1011010:1536 0000001011011:1600 0000001100100:1664 0000001100101:1728";

    private const string CommonCodes = "00000001000:1792 00000001100:1856 00000001101:1920 000000010010:1984 000000010011:2048 000000010100:2112" +
        " 000000010101:2176 000000010110:2240 000000010111:2304 000000011100:2368 000000011101:2432 000000011110:2496 000000011111:2560";

    /// <summary>
    /// Index 0 holds white run codes and index 1 black, matching the White and Black colour values
    /// used to index it.
    /// </summary>
    private static readonly Dictionary<(int, int), int>[] RunCodes = new Dictionary<(int, int), int>[2]
    {
        Table("00110101:0 000111:1 0111:2 1000:3 1011:4 1100:5 1110:6 1111:7 10011:8 10100:9 00111:10 01000:11 001000:12 000011:13 110100:14 110101:15 101010:16 101011:17 0100111:18 0001100:19 0001000:20 0010111:21 0000011:22 0000100:23 0101000:24 0101011:25 0010011:26 0100100:27 0011000:28 00000010:29 00000011:30 00011010:31 00011011:32 00010010:33 00010011:34 00010100:35 00010101:36 00010110:37 00010111:38 00101000:39 00101001:40 00101010:41 00101011:42 00101100:43 00101101:44 00000100:45 00000101:46 00001010:47 00001011:48 01010010:49 01010011:50 01010100:51 01010101:52 00100100:53 00100101:54 01011000:55 01011001:56 01011010:57 01011011:58 01001010:59 01001011:60 00110010:61 00110011:62 00110100:63 11011:64 10010:128 010111:192 0110111:256 00110110:320 00110111:384 01100100:448 01100101:512 01101000:576 01100111:640 011001100:704 011001101:768 011010010:832 011010011:896 011010100:960 011010101:1024 011010110:1088 011010111:1152 011011000:1216 011011001:1280 011011010:1344 011011011:1408 010011000:1472 010011001:1536 010011010:1600 011000:1664 010011011:1728"),
        Table("0000110111:0 010:1 11:2 10:3 011:4 0011:5 0010:6 00011:7 000101:8 000100:9 0000100:10 0000101:11 0000111:12 00000100:13 00000111:14 000011000:15 0000010111:16 0000011000:17 0000001000:18 00001100111:19 00001101000:20 00001101100:21 00000110111:22 00000101000:23 00000010111:24 00000011000:25 000011001010:26 000011001011:27 000011001100:28 000011001101:29 000001101000:30 000001101001:31 000001101010:32 000001101011:33 000011010010:34 000011010011:35 000011010100:36 000011010101:37 000011010110:38 000011010111:39 000001101100:40 000001101101:41 000011011010:42 000011011011:43 000001010100:44 000001010101:45 000001010110:46 000001010111:47 000001100100:48 000001100101:49 000001010010:50 000001010011:51 000000100100:52 000000110111:53 000000111000:54 000000100111:55 000000101000:56 000001011000:57 000001011001:58 000000101011:59 000000101100:60 000001011010:61 000001100110:62 000001100111:63 0000001111:64 000011001000:128 000011001001:192 000001011011:256 000000110011:320 000000110100:384 000000110101:448 0000001101100:512 0000001101101:576 0000001001010:640 0000001001011:704 0000001001100:768 0000001001101:832 0000001110010:896 0000001110011:960 0000001110100:1024 0000001110101:1088 0000001110110:1152 0000001110111:1216 0000001010010:1280 0000001010011:1344 0000001010100:1408 0000001010101:1472 0000001011010:1536 0000001011011:1600 0000001100100:1664 0000001100101:1728")
    };

    /// <summary>
    /// Every table is extended with the shared makeup codes from 1792 upward, which both colours
    /// use.
    /// </summary>
    private static Dictionary<(int, int), int> Table(string codes)
    {
        Dictionary<(int, int), int> dictionary = new Dictionary<(int, int), int>();
        string[] array = (codes + " " + CommonCodes).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < array.Length; i++)
        {
            string[] array2 = array[i].Split(':');
            // Codes are keyed by (length, value) because leading zeros matter: "0111" and "111"
            // must not collide.
            dictionary[(array2[0].Length, Convert.ToInt32(array2[0], 2))] = int.Parse(array2[1]);
        }

        return dictionary;
    }

    public static byte[] Decode(byte[] data, PdfDictionary? parms)
    {
        // K < 0 means pure 2D coding, K = 0 pure 1D, and K > 0 lets a tag bit after each line
        // choose.
        int num = parms?.GetInt(PdfName.Get("K"), 0) ?? 0;
        int num2 = parms?.GetInt(PdfName.Get("Columns"), 1728) ?? 1728;
        int num3 = Math.Max(0, parms?.GetInt(PdfName.Get("Rows"), 0) ?? 0);
        bool flag = parms?.GetBool(PdfName.Get("EncodedByteAlign"), defaultValue: false) ?? false;
        bool flag2 = parms?.GetBool(PdfName.Get("BlackIs1"), defaultValue: false) ?? false;
        if (num2 <= 0 || num2 > 1000000)
        {
            throw new PdfException($"Invalid CCITT /Columns {num2}.");
        }

        // Bytes per packed row, e.g. 1728 columns give 216 bytes and 10 columns give 2.
        int num4 = (num2 + 7) / 8;
        if (num3 > 0)
        {
            PdfLimits.Current.CheckDecodedSize((long)num3 * (long)num4);
        }

        BitReader bitReader = new BitReader(data);
        List<byte[]> list = new List<byte[]>();
        List<int> list2 = new List<int>();
        List<int> list3 = new List<int>();
        // With Rows = 0 decoding runs until the data or an end-of-block marker stops it.
        while (num3 == 0 || list.Count < num3)
        {
            bool flag3 = num < 0;
            if (num >= 0)
            {
                bool flag4 = SkipEndOfLine(bitReader);
                // Two end-of-line codes in a row end the block.
                if (flag4 && IsEndOfLine(bitReader))
                {
                    break;
                }

                if (!flag4 && flag)
                {
                    bitReader.AlignToByte();
                }

                if (num > 0)
                {
                    // In mixed mode a 0 tag bit marks the next line as 2D-coded against the
                    // previous one.
                    flag3 = bitReader.Read(1) == 0;
                }
            }
            else if (flag)
            {
                bitReader.AlignToByte();
            }

            if (bitReader.AtEnd)
            {
                break;
            }

            list3.Clear();
            // A line that fails to decode ends the image; the rows already decoded are kept.
            if (!(flag3
                ? DecodeTwoDimensional(bitReader, list2, list3, num2)
                : DecodeOneDimensional(bitReader, list3, num2)))
            {
                break;
            }

            list.Add(Pixels(list3, num2, num4, flag2));
            PdfLimits.Current.CheckDecodedSize((long)list.Count * (long)num4);
            (list2, list3) = (list3, list2);
        }

        // When Rows was given, missing rows are padded as white so the output always has the
        // declared size.
        int num5 = ((num3 > 0) ? num3 : list.Count);
        byte[] array = new byte[(long)num5 * (long)num4];
        if (!flag2)
        {
            // Without BlackIs1 a 1 bit means white, so blank padding is 0xFF.
            Array.Fill(array, (byte)255);
        }

        for (int i = 0; i < list.Count && i < num5; i++)
        {
            list[i].CopyTo(array, i * num4);
        }

        return array;
    }

    /// <summary>
    /// Decodes an MMR (pure 2D) bitmap into one byte per pixel, 1 for black, and reports through
    /// end the first byte offset after the data read.
    /// </summary>
    public static byte[] DecodeMmr(byte[] data, int offset, int length, int columns, int rows, out int end)
    {
        if (columns <= 0 || rows < 0)
        {
            throw new PdfException("Invalid MMR bitmap size.");
        }

        PdfLimits.Current.CheckDecodedSize((long)columns * (long)rows);
        byte[] array = new byte[(long)columns * (long)rows];
        // The slice is clamped to the data, so an oversized length reads only what is present.
        BitReader bitReader = new BitReader(data.AsSpan(offset, Math.Max(0, Math.Min(length, data.Length - offset))).ToArray());
        List<int> list = new List<int>();
        List<int> list2 = new List<int>();
        for (int i = 0; i < rows; i++)
        {
            list2.Clear();
            if (!DecodeTwoDimensional(bitReader, list, list2, columns))
            {
                break;
            }

            for (int j = 0; j < list2.Count; j += 2)
            {
                int num = list2[j];
                int num2 = ((j + 1 < list2.Count) ? list2[j + 1] : columns);
                for (int k = Math.Max(0, num); k < Math.Min(columns, num2); k++)
                {
                    array[(long)i * (long)columns + k] = 1;
                }
            }

            (list, list2) = (list2, list);
        }

        // Consumes a trailing end-of-block pattern when present, so end points past it.
        if (bitReader.PeekBits(24) == 4097)
        {
            bitReader.Read(24);
        }

        end = offset + (int)((bitReader.Position + 7) / 8L);
        return array;
    }

    /// <summary>
    /// Change lists alternate white-to-black and black-to-white positions; an odd count leaves the
    /// last black run open to the row end.
    /// </summary>
    private static byte[] Pixels(List<int> changes, int columns, int rowBytes, bool blackIs1)
    {
        byte[] array = new byte[rowBytes];
        if (!blackIs1)
        {
            Array.Fill(array, (byte)255);
        }

        for (int i = 0; i < changes.Count; i += 2)
        {
            int num = changes[i];
            int num2 = ((i + 1 < changes.Count) ? changes[i + 1] : columns);
            for (int j = num; j < num2; j++)
            {
                byte b = (byte)(128 >> (j & 7));
                if (blackIs1)
                {
                    array[j >> 3] |= b;
                }
                else
                {
                    array[j >> 3] &= (byte)(~b);
                }
            }
        }

        return array;
    }

    private static void AddChange(List<int> changes, int position, int columns)
    {
        // Keeps changes non-decreasing and within [0, columns], so damaged input cannot move a run
        // backwards or off the row.
        position = Math.Clamp(position, (changes.Count > 0) ? changes[^1] : 0, columns);
        // A change at the row end is dropped because nothing follows it.
        if (position < columns)
        {
            changes.Add(position);
        }
    }

    private static bool DecodeOneDimensional(BitReader reader, List<int> coding, int columns)
    {
        int num = 0;
        int num2 = 0;
        while (num < columns)
        {
            int num3 = ReadRun(reader, num2);
            if (num3 < 0)
            {
                return false;
            }

            num += num3;
            AddChange(coding, num, columns);
            // Runs alternate colour, starting with white even when the first run is zero long.
            num2 ^= 1;
        }

        return true;
    }

    private static bool DecodeTwoDimensional(BitReader reader, List<int> reference, List<int> coding, int columns)
    {
        // The coding position a0 starts before the first pixel at -1, as the 2D scheme requires.
        int num = -1;
        int num2 = 0;
        int num3 = 0;
        int count = 0;
        while (num < columns)
        {
            // Caps mode codes per line; pass modes that do not advance could otherwise loop
            // forever on damaged input.
            if (count > 2 * columns + 16)
            {
                return false;
            }

            var (mode, offset) = ReadMode(reader);
            while (num3 < reference.Count && reference[num3] <= num)
            {
                num3++;
            }

            // Finds b1, the first change on the reference line to the right of a0 whose colour is
            // opposite to the current colour; b2 is the change after it.
            int num4 = ((num3 < reference.Count && (num3 & 1) != num2) ? (num3 + 1) : num3);
            int num5 = ((num4 < reference.Count) ? reference[num4] : columns);
            int num6 = ((num4 + 1 < reference.Count) ? reference[num4 + 1] : columns);
            switch (mode)
            {
                case Mode.Pass:
                    // Pass mode skips to b2 without changing colour or recording a change.
                    num = num6;
                    break;
                case Mode.Horizontal:
                    {
                        // Horizontal mode reads two runs, current colour then the other, from a0
                        // taken as at least 0.
                        int num7 = Math.Max(num, 0);
                        int num8 = ReadRun(reader, num2);
                        int num9 = ((num8 < 0) ? (-1) : ReadRun(reader, num2 ^ 1));
                        if (num9 < 0)
                        {
                            return false;
                        }

                        AddChange(coding, num7 + num8, columns);
                        AddChange(coding, num7 + num8 + num9, columns);
                        num = num7 + num8 + num9;
                        break;
                    }
                case Mode.Vertical:
                    {
                        // Vertical mode places a1 at b1 plus the offset, clamped so it never moves
                        // left of a0 nor past the row.
                        int num11 = Math.Clamp(num5 + offset, Math.Max(num, 0), columns);
                        AddChange(coding, num11, columns);
                        num = num11;
                        num2 ^= 1;
                        break;
                    }
                default:
                    return false;
            }

            count++;
        }

        return true;
    }

    private static (Mode Mode, int Offset) ReadMode(BitReader reader)
    {
        int num = 0;
        // Mode codes are at most 7 bits; an unmatched or truncated prefix is reported as End.
        for (int i = 1; i <= 7; i++)
        {
            int num2 = reader.Read(1);
            if (num2 < 0)
            {
                return (Mode: Mode.End, Offset: 0);
            }

            num = (num << 1) | num2;
            if (ModeCodes.TryGetValue((i, num), out var value))
            {
                return value;
            }
        }

        return (Mode: Mode.End, Offset: 0);
    }

    private static int ReadRun(BitReader reader, int color)
    {
        int num = 0;
        // Makeup codes of 64 or more are summed until a terminating code under 64 ends the run;
        // the 1000 cap bounds runaway input.
        for (int i = 0; i < 1000; i++)
        {
            int num2 = 0;
            int num3 = -1;
            // Run codes are 2 to 13 bits long; the first match by (length, value) wins.
            for (int j = 1; j <= 13 && num3 < 0; j++)
            {
                int num4 = reader.Read(1);
                if (num4 < 0)
                {
                    return -1;
                }

                num2 = (num2 << 1) | num4;
                if (j >= 2 && RunCodes[color].TryGetValue((j, num2), out var value))
                {
                    num3 = value;
                }
            }

            if (num3 < 0)
            {
                return -1;
            }

            num += num3;
            if (num3 < 64)
            {
                return num;
            }
        }

        return -1;
    }

    private static bool SkipEndOfLine(BitReader reader)
    {
        if (!IsEndOfLine(reader))
        {
            return false;
        }

        // Skips the zero fill before the 1 bit that ends the EOL, so fill bits of any length are
        // accepted.
        while (reader.PeekAt(0) == 0)
        {
            reader.Read(1);
        }

        reader.Read(1);
        return true;
    }

    private static bool IsEndOfLine(BitReader reader)
    {
        // An EOL is at least 11 zeros followed by a 1; up to 63 leading zeros are allowed for
        // fill.
        for (int i = 0; i < 64; i++)
        {
            int num = reader.PeekAt(i);
            if (num != 0)
            {
                if (num == 1)
                {
                    return i >= 11;
                }

                break;
            }
        }

        return false;
    }
}
