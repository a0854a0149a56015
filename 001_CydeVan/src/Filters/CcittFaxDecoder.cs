/*
 * Decodes CCITT fax-coded black-and-white bitmaps. Decode is a stream filter driven by a parameter
 * dictionary and packs pixels into bits. DecodeMmr reads a purely two-dimensional bitmap and
 * writes one byte per pixel. Each row becomes a list of change positions: sorted column indexes
 * where the colour flips, starting from white. DecodeOneDimensional fills this list from
 * run-length codes read by ReadRun. DecodeTwoDimensional fills it from mode codes read by
 * ReadMode, measured against the previous row's list. After each row the two lists are swapped, so
 * the finished row becomes the reference for the next. BitReader supplies bits most significant
 * first.
 */
using CydeVan.Objects;

namespace CydeVan.Filters;

internal static class CcittFaxDecoder
{
    /// <summary>
    /// Reads single bits, most significant bit of each byte first, tracking the position in bits.
    /// Reading or peeking past the end returns -1 instead of throwing.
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

        /// <summary>
        /// Multiplying as long keeps the bit count from overflowing int for large buffers.
        /// </summary>
        public bool AtEnd => _position >= _data.Length * 8L;

        /// <summary>
        /// Returns the next count bits as one integer without moving the position. Returns -1 if
        /// any of those bits lies past the end.
        /// </summary>
        public int PeekBits(int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                int bit = PeekAt(i);
                if (bit < 0)
                {
                    return -1;
                }

                value = (value << 1) | bit;
            }

            return value;
        }

        public int PeekAt(int offset)
        {
            long bitIndex = _position + offset;
            if (bitIndex >= _data.Length * 8L)
            {
                return -1;
            }

            // Bit index 10 reads byte 1, shifted right by 5, which is that byte's third bit from
            // the top.
            return (_data[bitIndex >> 3] >> 7 - (int)(bitIndex & 7L)) & 1;
        }

        /// <summary>
        /// Advances one bit at a time. If the data runs out partway, the bits that did exist stay
        /// consumed even though -1 is returned.
        /// </summary>
        public int Read(int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++)
            {
                int bit = PeekAt(0);
                if (bit < 0)
                {
                    return -1;
                }

                value = (value << 1) | bit;
                _position++;
            }

            return value;
        }

        public void AlignToByte()
        {
            // Rounds up to the next multiple of 8, leaving aligned positions unchanged: 13 becomes
            // 16, 16 stays 16.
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
    /// Keys are (bit length, code value) so codes that differ only in leading zeros stay distinct.
    /// Values give the mode and, for vertical mode, the offset of a1 from b1.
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
    /// Run-code lookup indexed by colour: 0 for white, 1 for black. Each table also holds the
    /// entries of CommonCodes, which Table appends.
    /// </summary>
    private static readonly Dictionary<(int, int), int>[] RunCodes = new Dictionary<(int, int), int>[2]
    {
        Table("00110101:0 000111:1 0111:2 1000:3 1011:4 1100:5 1110:6 1111:7 10011:8 10100:9 00111:10 01000:11 001000:12 000011:13 110100:14 110101:15 101010:16 101011:17 0100111:18 0001100:19 0001000:20 0010111:21 0000011:22 0000100:23 0101000:24 0101011:25 0010011:26 0100100:27 0011000:28 00000010:29 00000011:30 00011010:31 00011011:32 00010010:33 00010011:34 00010100:35 00010101:36 00010110:37 00010111:38 00101000:39 00101001:40 00101010:41 00101011:42 00101100:43 00101101:44 00000100:45 00000101:46 00001010:47 00001011:48 01010010:49 01010011:50 01010100:51 01010101:52 00100100:53 00100101:54 01011000:55 01011001:56 01011010:57 01011011:58 01001010:59 01001011:60 00110010:61 00110011:62 00110100:63 11011:64 10010:128 010111:192 0110111:256 00110110:320 00110111:384 01100100:448 01100101:512 01101000:576 01100111:640 011001100:704 011001101:768 011010010:832 011010011:896 011010100:960 011010101:1024 011010110:1088 011010111:1152 011011000:1216 011011001:1280 011011010:1344 011011011:1408 010011000:1472 010011001:1536 010011010:1600 011000:1664 010011011:1728"),
        Table("0000110111:0 010:1 11:2 10:3 011:4 0011:5 0010:6 00011:7 000101:8 000100:9 0000100:10 0000101:11 0000111:12 00000100:13 00000111:14 000011000:15 0000010111:16 0000011000:17 0000001000:18 00001100111:19 00001101000:20 00001101100:21 00000110111:22 00000101000:23 00000010111:24 00000011000:25 000011001010:26 000011001011:27 000011001100:28 000011001101:29 000001101000:30 000001101001:31 000001101010:32 000001101011:33 000011010010:34 000011010011:35 000011010100:36 000011010101:37 000011010110:38 000011010111:39 000001101100:40 000001101101:41 000011011010:42 000011011011:43 000001010100:44 000001010101:45 000001010110:46 000001010111:47 000001100100:48 000001100101:49 000001010010:50 000001010011:51 000000100100:52 000000110111:53 000000111000:54 000000100111:55 000000101000:56 000001011000:57 000001011001:58 000000101011:59 000000101100:60 000001011010:61 000001100110:62 000001100111:63 0000001111:64 000011001000:128 000011001001:192 000001011011:256 000000110011:320 000000110100:384 000000110101:448 0000001101100:512 0000001101101:576 0000001001010:640 0000001001011:704 0000001001100:768 0000001001101:832 0000001110010:896 0000001110011:960 0000001110100:1024 0000001110101:1088 0000001110110:1152 0000001110111:1216 0000001010010:1280 0000001010011:1344 0000001010100:1408 0000001010101:1472 0000001011010:1536 0000001011011:1600 0000001100100:1664 0000001100101:1728")
    };

    /// <summary>
    /// Parses space-separated "bits:run" entries into a map keyed by (number of bits, binary
    /// value). Duplicate keys keep the later entry.
    /// </summary>
    private static Dictionary<(int, int), int> Table(string codes)
    {
        Dictionary<(int, int), int> codeTable = new Dictionary<(int, int), int>();
        string[] entries = (codes + " " + CommonCodes).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < entries.Length; i++)
        {
            string[] codeAndRun = entries[i].Split(':');
            codeTable[(codeAndRun[0].Length, Convert.ToInt32(codeAndRun[0], 2))] = int.Parse(codeAndRun[1]);
        }

        return codeTable;
    }

    /// <summary>
    /// Reads rows until Rows is reached, two end-of-line codes appear in a row, the data ends, or a
    /// row fails to decode. The rows are then packed into a bitmap padded or cut to the final row
    /// count.
    /// </summary>
    public static byte[] Decode(byte[] data, PdfDictionary? parms)
    {
        // Missing parameters fall back to K 0, Columns 1728, Rows 0 and both flags false. Rows 0,
        // like a negative Rows, means the count is unknown and decoding runs until the data stops.
        int k = parms?.GetInt(PdfName.Get("K"), 0) ?? 0;
        int columns = parms?.GetInt(PdfName.Get("Columns"), 1728) ?? 1728;
        int rows = Math.Max(0, parms?.GetInt(PdfName.Get("Rows"), 0) ?? 0);
        bool encodedByteAlign = parms?.GetBool(PdfName.Get("EncodedByteAlign"), defaultValue: false) ?? false;
        bool blackIs1 = parms?.GetBool(PdfName.Get("BlackIs1"), defaultValue: false) ?? false;
        if (columns <= 0 || columns > 1000000)
        {
            throw new PdfException($"Invalid CCITT /Columns {columns}.");
        }

        // Rows are padded to whole bytes: 1728 columns give 216 bytes, and 10 columns give 2.
        int rowBytes = (columns + 7) / 8;
        if (rows > 0)
        {
            // With a known row count, the full output size is checked against the limits before
            // any bits are read.
            PdfLimits.Current.CheckDecodedSize((long)rows * rowBytes);
        }

        BitReader bitReader = new BitReader(data);
        List<byte[]> decodedRows = new List<byte[]>();
        List<int> referenceChanges = new List<int>();
        List<int> codingChanges = new List<int>();
        while (rows == 0 || decodedRows.Count < rows)
        {
            // K below 0 makes every row two-dimensional. K of 0 makes every row one-dimensional. K
            // above 0 lets a tag bit after the end-of-line choose for each row.
            bool twoDimensional = k < 0;
            if (k >= 0)
            {
                // An end-of-line code followed directly by another one ends the data.
                bool foundEndOfLine = SkipEndOfLine(bitReader);
                if (foundEndOfLine && IsEndOfLine(bitReader))
                {
                    break;
                }

                // Byte alignment is applied here only when no end-of-line code came before the
                // row.
                if (!foundEndOfLine && encodedByteAlign)
                {
                    bitReader.AlignToByte();
                }

                if (k > 0)
                {
                    // A tag bit of 0 selects two-dimensional coding for the row, and 1 selects
                    // one-dimensional.
                    twoDimensional = bitReader.Read(1) == 0;
                }
            }
            else if (encodedByteAlign)
            {
                bitReader.AlignToByte();
            }

            if (bitReader.AtEnd)
            {
                break;
            }

            codingChanges.Clear();
            // A row that fails to decode ends the loop and is discarded. Rows decoded before it
            // are kept.
            if (!(twoDimensional
                ? DecodeTwoDimensional(bitReader, referenceChanges, codingChanges, columns)
                : DecodeOneDimensional(bitReader, codingChanges, columns)))
            {
                break;
            }

            decodedRows.Add(Pixels(codingChanges, columns, rowBytes, blackIs1));
            // The running size is checked after every row, which matters when Rows is unknown and
            // nothing was checked up front.
            PdfLimits.Current.CheckDecodedSize((long)decodedRows.Count * rowBytes);
            (referenceChanges, codingChanges) = (codingChanges, referenceChanges);
        }

        // With a known Rows, rows that were never decoded keep the white fill below.
        int rowCount = ((rows > 0) ? rows : decodedRows.Count);
        byte[] output = new byte[(long)rowCount * rowBytes];
        // The background is white. Without BlackIs1 that means all one bits; with it, the zeroed
        // array is already white.
        if (!blackIs1)
        {
            Array.Fill(output, (byte)255);
        }

        for (int i = 0; i < decodedRows.Count && i < rowCount; i++)
        {
            decodedRows[i].CopyTo(output, i * rowBytes);
        }

        return output;
    }

    /// <summary>
    /// Decodes rows of a purely two-dimensional stream taken from data at offset, with the length
    /// clamped to the array. Black pixels are 1 and white are 0, one byte each. end receives the
    /// offset of the first byte after the bits consumed. A row that fails to decode stops the loop,
    /// leaving later rows white.
    /// </summary>
    public static byte[] DecodeMmr(byte[] data, int offset, int length, int columns, int rows, out int end)
    {
        if (columns <= 0 || rows < 0)
        {
            throw new PdfException("Invalid MMR bitmap size.");
        }

        // The check covers columns times rows because each pixel takes a whole byte.
        PdfLimits.Current.CheckDecodedSize((long)columns * rows);
        byte[] bitmap = new byte[(long)columns * rows];
        BitReader bitReader = new BitReader(data.AsSpan(offset, Math.Max(0, Math.Min(length, data.Length - offset))).ToArray());
        List<int> referenceChanges = new List<int>();
        List<int> codingChanges = new List<int>();
        for (int i = 0; i < rows; i++)
        {
            codingChanges.Clear();
            if (!DecodeTwoDimensional(bitReader, referenceChanges, codingChanges, columns))
            {
                break;
            }

            // Changes come in pairs: an even index starts a black run, and the next index ends it,
            // or the row end ends it if there is no next index.
            for (int j = 0; j < codingChanges.Count; j += 2)
            {
                int runStart = codingChanges[j];
                int runEnd = ((j + 1 < codingChanges.Count) ? codingChanges[j + 1] : columns);
                for (int k = Math.Max(0, runStart); k < Math.Min(columns, runEnd); k++)
                {
                    bitmap[(long)i * columns + k] = 1;
                }
            }

            (referenceChanges, codingChanges) = (codingChanges, referenceChanges);
        }

        // A fixed 24-bit trailing marker is consumed when present, so end points past it.
        if (bitReader.PeekBits(24) == 4097)
        {
            bitReader.Read(24);
        }

        // A partly used byte counts as consumed: 17 bits read gives offset + 3.
        end = offset + (int)((bitReader.Position + 7) / 8L);
        return bitmap;
    }

    /// <summary>
    /// Starts from an all-white row, then sets or clears the bit of every column inside each black
    /// run between change pairs. Column 0 is the top bit of byte 0. Padding bits after the last
    /// column stay white.
    /// </summary>
    private static byte[] Pixels(List<int> changes, int columns, int rowBytes, bool blackIs1)
    {
        byte[] row = new byte[rowBytes];
        if (!blackIs1)
        {
            Array.Fill(row, (byte)255);
        }

        for (int i = 0; i < changes.Count; i += 2)
        {
            int runStart = changes[i];
            int runEnd = ((i + 1 < changes.Count) ? changes[i + 1] : columns);
            for (int j = runStart; j < runEnd; j++)
            {
                byte mask = (byte)(128 >> (j & 7));
                if (blackIs1)
                {
                    row[j >> 3] |= mask;
                }
                else
                {
                    row[j >> 3] &= (byte)(~mask);
                }
            }
        }

        return row;
    }

    private static void AddChange(List<int> changes, int position, int columns)
    {
        // Clamping between the previous change and columns keeps the list non-decreasing. A change
        // exactly at columns is dropped because nothing follows the row end. A first white run of
        // length 0 records a change at 0, so the row starts black.
        position = Math.Clamp(position, (changes.Count > 0) ? changes[^1] : 0, columns);
        if (position < columns)
        {
            changes.Add(position);
        }
    }

    /// <summary>
    /// Alternates white and black runs, starting with white, until the position reaches columns.
    /// Each run end is recorded as a change. For example, on 10 columns, runs of 3 white, 2 black
    /// and 5 white give changes 3 and 5; the change at 10 is dropped. Returns false if a run code
    /// cannot be read.
    /// </summary>
    private static bool DecodeOneDimensional(BitReader reader, List<int> coding, int columns)
    {
        int position = 0;
        int color = 0;
        while (position < columns)
        {
            int runLength = ReadRun(reader, color);
            if (runLength < 0)
            {
                return false;
            }

            position += runLength;
            AddChange(coding, position, columns);
            color ^= 1;
        }

        return true;
    }

    /// <summary>
    /// a0 is the current position, starting at -1 before the first column, and color is the colour
    /// of the run that begins there. Each mode code places the next change relative to b1 and b2 on
    /// the reference row. The row ends when a0 reaches columns. Returns false on a bad or missing
    /// code, or when too many codes are read.
    /// </summary>
    private static bool DecodeTwoDimensional(BitReader reader, List<int> reference, List<int> coding, int columns)
    {
        int a0 = -1;
        int color = 0;
        int referenceIndex = 0;
        int count = 0;
        while (a0 < columns)
        {
            // This cap ends rows whose codes leave a0 in place, such as horizontal runs of length
            // zero, which would otherwise loop without end.
            if (count > 2 * columns + 16)
            {
                return false;
            }

            var (mode, offset) = ReadMode(reader);
            while (referenceIndex < reference.Count && reference[referenceIndex] <= a0)
            {
                referenceIndex++;
            }

            // b1 is the first reference change to the right of a0 that switches to the colour
            // opposite the current one. Skipping one index fixes the parity when the nearest
            // change goes the other way. b1 and b2 both become columns when the reference runs
            // out.
            int b1Index = ((referenceIndex < reference.Count && (referenceIndex & 1) != color) ? (referenceIndex + 1) : referenceIndex);
            int b1 = ((b1Index < reference.Count) ? reference[b1Index] : columns);
            int b2 = ((b1Index + 1 < reference.Count) ? reference[b1Index + 1] : columns);
            switch (mode)
            {
                case Mode.Pass:
                    // Pass mode moves a0 under b2 without recording a change, and the colour stays
                    // the same.
                    a0 = b2;
                    break;
                case Mode.Horizontal:
                    {
                        // At row start a0 is -1, but the runs count from column 0.
                        int start = Math.Max(a0, 0);
                        int firstRun = ReadRun(reader, color);
                        // The two runs have opposite colours, so after both the colour is back to
                        // where it began and is not flipped.
                        int secondRun = ((firstRun < 0) ? (-1) : ReadRun(reader, color ^ 1));
                        if (secondRun < 0)
                        {
                            return false;
                        }

                        AddChange(coding, start + firstRun, columns);
                        AddChange(coding, start + firstRun + secondRun, columns);
                        a0 = start + firstRun + secondRun;
                        break;
                    }
                case Mode.Vertical:
                    {
                        // For example, b1 at 20 with offset -2 puts a change at 18. The clamp
                        // keeps a1 between a0 and the row end, and the colour flips.
                        int a1 = Math.Clamp(b1 + offset, Math.Max(a0, 0), columns);
                        AddChange(coding, a1, columns);
                        a0 = a1;
                        color ^= 1;
                        break;
                    }
                default:
                    // Mode.End, meaning the data ended or no code matched within seven bits, fails
                    // the row.
                    return false;
            }

            count++;
        }

        return true;
    }

    /// <summary>
    /// Reads up to seven bits one at a time, checking ModeCodes after each by (length, value).
    /// Returns End when the data runs out or nothing matches. The bits read are consumed either
    /// way.
    /// </summary>
    private static (Mode Mode, int Offset) ReadMode(BitReader reader)
    {
        int code = 0;
        for (int i = 1; i <= 7; i++)
        {
            int bit = reader.Read(1);
            if (bit < 0)
            {
                return (Mode: Mode.End, Offset: 0);
            }

            code = (code << 1) | bit;
            if (ModeCodes.TryGetValue((i, code), out var value))
            {
                return value;
            }
        }

        return (Mode: Mode.End, Offset: 0);
    }

    /// <summary>
    /// Adds up codes for one colour. Codes of 64 or more are makeup codes, so another code follows;
    /// the first code below 64 ends the run, so 64 then 5 gives 69. Each code is matched bit by
    /// bit, from length 2 up to 13 bits. Returns -1 on end of data, no match, or 1000 makeup codes
    /// in a row.
    /// </summary>
    private static int ReadRun(BitReader reader, int color)
    {
        int runLength = 0;
        for (int i = 0; i < 1000; i++)
        {
            int code = 0;
            int codeRunLength = -1;
            for (int j = 1; j <= 13 && codeRunLength < 0; j++)
            {
                int bit = reader.Read(1);
                if (bit < 0)
                {
                    return -1;
                }

                code = (code << 1) | bit;
                if (j >= 2 && RunCodes[color].TryGetValue((j, code), out var value))
                {
                    codeRunLength = value;
                }
            }

            if (codeRunLength < 0)
            {
                return -1;
            }

            runLength += codeRunLength;
            if (codeRunLength < 64)
            {
                return runLength;
            }
        }

        return -1;
    }

    /// <summary>
    /// If an end-of-line code comes next, consumes its zero bits and the closing 1 bit and returns
    /// true. Otherwise nothing is consumed.
    /// </summary>
    private static bool SkipEndOfLine(BitReader reader)
    {
        if (!IsEndOfLine(reader))
        {
            return false;
        }

        while (reader.PeekAt(0) == 0)
        {
            reader.Read(1);
        }

        reader.Read(1);
        return true;
    }

    /// <summary>
    /// Looks ahead without consuming anything. Returns true when at least 11 zero bits come before
    /// the next 1 bit. Returns false if the data ends first or 64 zeros are seen.
    /// </summary>
    private static bool IsEndOfLine(BitReader reader)
    {
        for (int i = 0; i < 64; i++)
        {
            int bit = reader.PeekAt(i);
            if (bit != 0)
            {
                if (bit == 1)
                {
                    return i >= 11;
                }

                break;
            }
        }

        return false;
    }
}
