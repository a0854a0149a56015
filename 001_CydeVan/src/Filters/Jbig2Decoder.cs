/*
 * Turns a JBIG2 stream, optionally preceded by a globals stream, into a packed one-bit raster.
 * DecodePage runs both byte arrays through one DecodingContext. That context splits them into
 * segments and keeps each by number, so later segments reach earlier results through their
 * referred lists. It then dispatches dictionaries, code tables, page information and regions; a
 * region either stores its bitmap on its segment or is combined into the page. Generic,
 * refinement, pattern and halftone data run on the MQ decoder or MMR, while symbol dictionaries
 * and text regions use either the MQ decoder with integer contexts or Huffman tables. A
 * thread-static pixel counter, reset per page, is charged as bitmaps are built and combined.
 */
using System.Buffers.Binary;
using System.Runtime;

namespace CydeVan.Filters;

/// <summary>The JBIG2Decode filter (one-bit bitmaps): generic, refinement, text and halftone regions, symbol and pattern dictionaries, coded with the MQ arithmetic coder, Huffman tables or MMR.</summary>
internal static class Jbig2Decoder
{
    /// <summary>
    /// Context index for the per-row typical-prediction bit, chosen by the generic template number
    /// 0 to 3; DecodeGeneric indexes this array with its template, so it must keep exactly four
    /// entries.
    /// </summary>
    private static readonly int[] TypicalPredictionContexts = [0x9B25, 0x0795, 0x00E5, 0x0195];

    /// <summary>Decodes <paramref name="data"/> and packs the first <paramref name="width"/> x <paramref name="height"/> pixels into MSB-first 1-bit rows (0 = black), padded with white.</summary>
    public static byte[] Decode(byte[] data, byte[]? globals, int width, int height)
    {
        // The whole page is decoded first; the requested size is only applied when copying out.
        Bitmap page = DecodePage(data, globals);
        // A width or height of zero or less falls back to the decoded page's own size.
        int w = width > 0 ? width : page.Width, h = height > 0 ? height : page.Height;
        // Rows are padded to whole bytes, e.g. a width of 10 gives 2 bytes per row.
        int rowBytes = (w + 7) / 8;
        // The limit is checked before the output array is allocated, so an oversized request fails
        // without allocating.
        PdfLimits.Current.CheckDecodedSize((long)rowBytes * h);
        byte[] output = new byte[(long)rowBytes * h];
        // Starting from all ones makes every bit white; pixels beyond the decoded page, when the
        // requested size is larger, simply stay white.
        Array.Fill(output, (byte)0xFF);
        // Both loops stop at the smaller of requested and page size, which crops a larger page and
        // leaves the rest of a larger output white.
        for (int y = 0; y < Math.Min(h, page.Height); y++)
        {
            int sourceRow = y * page.Width, destinationRow = y * rowBytes;
            for (int x = 0; x < Math.Min(w, page.Width); x++)
            {
                if (page.Pixels[sourceRow + x] != 0)
                {
                    // A set (black) page pixel clears its bit; for x = 10 this clears mask 0x20 in
                    // byte 1 of the row.
                    output[destinationRow + (x >> 3)] &= (byte)~(0x80 >> (x & 7));
                }
            }
        }
        return output;
    }

    /// <summary>Decodes one JBIG2 (embedded or standalone) page bitmap.</summary>
    internal static Bitmap DecodePage(byte[] data, byte[]? globals)
    {
        // A fresh context per call, so segments and page state never leak between pages.
        DecodingContext context = new();
        // The pixel counter is thread-static, so it is reset here to give each page its own
        // budget.
        t_decoded = 0;
        try
        {
            // Globals are processed first so their dictionaries and tables are already stored by
            // number when the page data refers to them.
            if (globals != null && globals.Length > 0) context.Process(globals);
            context.Process(data);
        }
        catch (Exception exception) when (exception is IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException or InvalidOperationException or OverflowException or DivideByZeroException)
        {
            throw new PdfException("Damaged JBIG2 data.", exception);
        }
        // A stream without a page information segment leaves Page null and is rejected here.
        return context.Page ?? throw new PdfException("JBIG2 data without page information.");
    }

    /// <summary>
    /// One counter per thread, so concurrent decodes on different threads keep separate budgets.
    /// </summary>
    [ThreadStatic]
    private static long t_decoded;

    /// <summary>
    /// Adds to the running total and throws once the total passes the configured maximum; callers
    /// charge before doing the work being counted.
    /// </summary>
    private static void Charge(long pixels)
    {
        t_decoded += pixels;
        if (t_decoded > PdfLimits.Current.MaxDecodedStreamSize)
        {
            throw new PdfException($"JBIG2 data decodes to more than {PdfLimits.Current.MaxDecodedStreamSize} pixels (PdfLimits.MaxDecodedStreamSize).");
        }
    }

    /// <summary>
    /// Smallest bit count b with 2^b &gt;= n: 1 gives 0, 5 gives 3, 8 gives 3, 9 gives 4; zero or
    /// negative n gives 0. The shift is done on a long so it cannot wrap.
    /// </summary>
    private static int CeilLog2(int n)
    {
        int bits = 0;
        while (1L << bits < n) bits++;
        return bits;
    }

    /// <summary>
    /// Data holds the whole buffer the segment came from, with Start and Length locating its body;
    /// Result holds what later segments look up through their referred lists: a dictionary, a code
    /// table or an intermediate bitmap.
    /// </summary>
    private sealed class Segment
    {
        public int Number, Type, Page, Start, Length;
        public int[] Referred = [];
        public byte[] Data = [];
        public object? Result;
    }

    /// <summary>
    /// One byte per pixel, 0 or 1, stored row by row; all region and dictionary code works on this
    /// layout and only Decode packs it to bits.
    /// </summary>
    internal sealed class Bitmap
    {
        public readonly int Width, Height;
        public byte[] Pixels;

        /// <summary>
        /// The size limit is checked before allocating; page bitmaps skip the pixel charge so
        /// growing or creating the page does not use up the region budget.
        /// </summary>
        public Bitmap(int width, int height, byte fill = 0, bool page = false)
        {
            if (width < 0 || height < 0) throw new PdfException("Invalid JBIG2 bitmap size.");
            PdfLimits.Current.CheckDecodedSize((long)width * height);
            if (!page) Charge((long)width * height);
            (Width, Height) = (width, height);
            Pixels = new byte[(long)width * height];
            if (fill != 0) Array.Fill(Pixels, fill);
        }

        /// <summary>
        /// Wraps an already decoded pixel array, as returned by the MMR decoder, and charges its
        /// area.
        /// </summary>
        public Bitmap(int width, int height, byte[] pixels) { Charge((long)width * height); (Width, Height, Pixels) = (width, height, pixels); }

        /// <summary>
        /// The unsigned comparison rejects negative coordinates too; anything outside the bitmap
        /// reads as 0, which the context templates rely on.
        /// </summary>
        public int Get(int x, int y) => (uint)x < Width && (uint)y < Height ? Pixels[y * Width + x] : 0;

        /// <summary>
        /// Source rows and columns are clipped to the destination. Example: x = -3, source width
        /// 10, destination width 100 gives sourceX = 3 and destinationX = 10, so source columns 3
        /// to 9 land on destination columns 0 to 6.
        /// </summary>
        public void Combine(Bitmap source, int x, int y, int op)
        {
            int sourceX = Math.Max(0, -x), sourceY = Math.Max(0, -y);
            int destinationX = Math.Min(source.Width, Width - x), destinationY = Math.Min(source.Height, Height - y);
            // Nothing overlaps, so nothing is charged or written.
            if (destinationX <= sourceX || destinationY <= sourceY) return;
            // Only the clipped overlap area is charged.
            Charge((long)(destinationX - sourceX) * (destinationY - sourceY));
            for (int row = sourceY; row < destinationY; row++)
            {
                int sourceRow = row * source.Width, destinationRow = (row + y) * Width + x;
                for (int column = sourceX; column < destinationX; column++)
                {
                    byte value = source.Pixels[sourceRow + column];
                    ref byte target = ref Pixels[destinationRow + column];
                    // 0 or, 1 and, 2 xor, 3 xnor, 4 replace
                    target = op switch { 0 => (byte)(target | value), 1 => (byte)(target & value), 2 => (byte)(target ^ value), 3 => (byte)(1 - (target ^ value)), _ => value };
                }
            }
        }

        /// <summary>
        /// Reads through Get, so parts of the rectangle outside this bitmap come out as 0 rather
        /// than failing.
        /// </summary>
        public Bitmap Crop(int x, int y, int width, int height)
        {
            Bitmap result = new(width, height);
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    result.Pixels[row * width + column] = (byte)Get(x + column, y + row);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// One adaptive state byte for each 16-bit generic context value; Clone lets a symbol
    /// dictionary continue from retained states without changing the dictionary that kept them.
    /// </summary>
    internal sealed class GenericContexts
    {
        public readonly byte[] Cx = new byte[1 << 16];
        public GenericContexts Clone() { GenericContexts copy = new(); Cx.CopyTo(copy.Cx, 0); return copy; }
    }

    /// <summary>
    /// Same as the generic contexts but sized for the 13-bit refinement context.
    /// </summary>
    internal sealed class RefinementContexts
    {
        public readonly byte[] Cx = new byte[1 << 13];
        public RefinementContexts Clone() { RefinementContexts copy = new(); Cx.CopyTo(copy.Cx, 0); return copy; }
    }

    internal sealed class IntegerContext
    {
        /// <summary>
        /// 512 states, indexed by the running prefix value built in Decode.
        /// </summary>
        private readonly byte[] _cx = new byte[512];

        /// <summary>
        /// Returns the decoded integer, or null for the out-of-band value (negative sign with
        /// magnitude 0).
        /// </summary>
        public int? Decode(MqDecoder decoder)
        {
            // The context starts at 1 and gains one bit per decoded bit, so each position in the
            // prefix tree has its own state.
            int prev = 1;
            int ReadBits(int count)
            {
                int value = 0;
                for (int i = 0; i < count; i++)
                {
                    int bit = decoder.Decode(_cx, prev);
                    // Below 256 the value just grows; afterwards only the low 8 bits are kept and
                    // bit 8 stays set, so the index never exceeds 511.
                    prev = prev < 256 ? (prev << 1) | bit : (((prev << 1) | bit) & 0x1FF) | 256;
                    value = (value << 1) | bit;
                }
                return value;
            }
            int sign = ReadBits(1);
            // A prefix of 1 bits selects the range: 0 then 2 bits gives 0-3, 10 then 4 bits gives
            // 4-19, 110 then 6 bits 20-83, 1110 then 8 bits 84-339, 11110 then 12 bits 340-4435,
            // 11111 then 32 bits from 4436. Example: bits 1, 0, 0101 give 5 + 4 = 9.
            long magnitude = ReadBits(1) == 0 ? ReadBits(2)
                : ReadBits(1) == 0 ? ReadBits(4) + 4
                : ReadBits(1) == 0 ? ReadBits(6) + 20
                : ReadBits(1) == 0 ? ReadBits(8) + 84
                : ReadBits(1) == 0 ? ReadBits(12) + 340
                : (uint)ReadBits(32) + 4436L;
            // Magnitudes are clamped to int.MaxValue so the 32-bit branch cannot overflow the
            // cast.
            return sign == 0 ? (int)Math.Min(magnitude, int.MaxValue) : magnitude == 0 ? null : (int)-Math.Min(magnitude, int.MaxValue);
        }
    }

    /// <summary>
    /// Each integer kind has its own context so their statistics adapt separately; an instance is
    /// shared across all values of one region or dictionary.
    /// </summary>
    internal sealed class IntegerContexts
    {
        public readonly IntegerContext Dh = new(), Dw = new(), Ex = new(), Ai = new();
        public readonly IntegerContext Dt = new(), Fs = new(), Ds = new(), It = new();
        public readonly IntegerContext Ri = new(), Rdw = new(), Rdh = new(), Rdx = new(), Rdy = new();

        /// <summary>
        /// Context array for symbol IDs, sized 2^length and reallocated when the code length
        /// changes.
        /// </summary>
        private byte[] _id = [];

        /// <summary>
        /// Reads length bits MSB first, using the growing value as the context, then removes the
        /// leading 1. Example: length 3 with bits 1, 0, 1 gives 1, 3, 6, 13, and 13 - 8 = 5.
        /// </summary>
        public int DecodeId(MqDecoder decoder, int length)
        {
            if (_id.Length != 1 << length) _id = new byte[1 << Math.Min(length, 24)];
            int value = 1;
            for (int i = 0; i < length; i++) value = (value << 1) | decoder.Decode(_id, value);
            return value - (1 << length);
        }
    }

    /// <summary>
    /// Reads bits MSB first; _bit equal to 8 means no byte is partly consumed.
    /// </summary>
    internal sealed class BitReader
    {
        private readonly byte[] _data;
        private readonly int _end;
        private int _position, _bit = 8;

        public BitReader(byte[] data, int start, int end) { _data = data; _position = start; _end = Math.Min(end, data.Length); }

        /// <summary>
        /// Rounds up to the next whole byte when a byte is partly read, which is where aligned
        /// sub-streams start.
        /// </summary>
        public int Position => _bit == 8 ? _position : _position + 1;

        public int ReadBit()
        {
            if (_bit == 8)
            {
                // The end check happens only when a new byte is started, so a partly read byte can
                // always be finished.
                if (_position >= _end) throw new PdfException("Unexpected end of JBIG2 data.");
                _bit = 0;
            }
            int bit = (_data[_position] >> (7 - _bit)) & 1;
            if (++_bit == 8) _position++;
            return bit;
        }

        public int ReadBits(int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++) value = (value << 1) | ReadBit();
            return value;
        }

        /// <summary>
        /// Drops the unread bits of the current byte.
        /// </summary>
        public void AlignToByte() { if (_bit != 8) { _position++; _bit = 8; } }

        /// <summary>
        /// Aligns first, so skipped byte counts are measured from a byte boundary; the end is not
        /// checked here, the next read does that.
        /// </summary>
        public void Skip(int bytes) { AlignToByte(); _position += bytes; }
    }

    /// <summary>A prefix code table (standard or user defined, segment type 53).</summary>
    internal sealed class HuffmanTable
    {
        /// <summary>
        /// Codes are looked up by (prefix length, code value) pairs as bits arrive.
        /// </summary>
        private readonly Dictionary<(int Length, int Code), Line> _codes = [];
        private readonly int _maxLength;

        /// <summary>
        /// When no codes are given they are assigned canonically; lines with prefix length 0 get no
        /// code and can never be decoded.
        /// </summary>
        private HuffmanTable(List<Line> lines, int[]? codes = null)
        {
            codes ??= AssignCodes(lines);
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].PrefixLength > 0)
                {
                    _codes[(lines[i].PrefixLength, codes[i])] = lines[i];
                    _maxLength = Math.Max(_maxLength, lines[i].PrefixLength);
                }
            }
        }

        /// <summary>
        /// Canonical code assignment: codes of each length follow on from the previous length,
        /// shifted left. Example lengths 1, 2, 3, 3 give codes 0, 2, 6, 7. Zero-length lines are
        /// counted but count[0] is cleared so they do not shift the codes.
        /// </summary>
        private static int[] AssignCodes(List<Line> lines)
        {
            int max = lines.Max(l => l.PrefixLength);
            int[] count = new int[max + 1];
            foreach (Line l in lines) count[l.PrefixLength]++;
            count[0] = 0;
            int[] codes = new int[lines.Count];
            int code = 0;
            for (int length = 1; length <= max; length++)
            {
                code = (code + count[length - 1]) << 1;
                int value = code;
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].PrefixLength == length) codes[i] = value++;
                }
            }
            return codes;
        }

        /// <summary>
        /// Extends the code one bit at a time until a known pair is found; a lower-range line
        /// counts down from RangeLow, others count up. Out-of-band lines return null. A 32-bit
        /// range is read as unsigned and the result clamped to int.
        /// </summary>
        public int? Decode(BitReader reader)
        {
            int code = 0;
            for (int length = 1; length <= _maxLength; length++)
            {
                code = (code << 1) | reader.ReadBit();
                if (_codes.TryGetValue((length, code), out Line line))
                {
                    if (line.OutOfBand) return null;
                    long offset = line.RangeLength == 32 ? (uint)reader.ReadBits(32) : reader.ReadBits(line.RangeLength);
                    long value = line.Lower ? line.RangeLow - offset : line.RangeLow + offset;
                    return (int)Math.Clamp(value, int.MinValue, int.MaxValue);
                }
            }
            // No code matched within the longest prefix length.
            throw new PdfException("Invalid JBIG2 Huffman code.");
        }

        /// <summary>
        /// Shared by every decode on every thread, so it is only touched under the lock in
        /// Standard.
        /// </summary>
        private static readonly Dictionary<int, HuffmanTable> StandardTables = [];

        /// <summary>The standard tables 1-15: {RangeLow, PrefixLength, RangeLength, Code[, lower range line]}, or {PrefixLength, Code} for the out-of-band line.</summary>
        private static readonly int[][][] StandardData =
        [
            [[0, 1, 4, 0], [16, 2, 8, 2], [272, 3, 16, 6], [65808, 3, 32, 7]],
            [[0, 1, 0, 0], [1, 2, 0, 2], [2, 3, 0, 6], [3, 4, 3, 14], [11, 5, 6, 30], [75, 6, 32, 62], [6, 63]],
            [[-256, 8, 8, 254], [0, 1, 0, 0], [1, 2, 0, 2], [2, 3, 0, 6], [3, 4, 3, 14], [11, 5, 6, 30], [-257, 8, 32, 255, 1], [75, 7, 32, 126], [6, 62]],
            [[1, 1, 0, 0], [2, 2, 0, 2], [3, 3, 0, 6], [4, 4, 3, 14], [12, 5, 6, 30], [76, 5, 32, 31]],
            [[-255, 7, 8, 126], [1, 1, 0, 0], [2, 2, 0, 2], [3, 3, 0, 6], [4, 4, 3, 14], [12, 5, 6, 30], [-256, 7, 32, 127, 1], [76, 6, 32, 62]],
            [[-2048, 5, 10, 28], [-1024, 4, 9, 8], [-512, 4, 8, 9], [-256, 4, 7, 10], [-128, 5, 6, 29], [-64, 5, 5, 30], [-32, 4, 5, 11], [0, 2, 7, 0], [128, 3, 7, 2], [256, 3, 8, 3], [512, 4, 9, 12], [1024, 4, 10, 13], [-2049, 6, 32, 62, 1], [2048, 6, 32, 63]],
            [[-1024, 4, 9, 8], [-512, 3, 8, 0], [-256, 4, 7, 9], [-128, 5, 6, 26], [-64, 5, 5, 27], [-32, 4, 5, 10], [0, 4, 5, 11], [32, 5, 5, 28], [64, 5, 6, 29], [128, 4, 7, 12], [256, 3, 8, 1], [512, 3, 9, 2], [1024, 3, 10, 3], [-1025, 5, 32, 30, 1], [2048, 5, 32, 31]],
            [[-15, 8, 3, 252], [-7, 9, 1, 508], [-5, 8, 1, 253], [-3, 9, 0, 509], [-2, 7, 0, 124], [-1, 4, 0, 10], [0, 2, 1, 0], [2, 5, 0, 26], [3, 6, 0, 58], [4, 3, 4, 4], [20, 6, 1, 59], [22, 4, 4, 11], [38, 4, 5, 12], [70, 5, 6, 27], [134, 5, 7, 28], [262, 6, 7, 60], [390, 7, 8, 125], [646, 6, 10, 61], [-16, 9, 32, 510, 1], [1670, 9, 32, 511], [2, 1]],
            [[-31, 8, 4, 252], [-15, 9, 2, 508], [-11, 8, 2, 253], [-7, 9, 1, 509], [-5, 7, 1, 124], [-3, 4, 1, 10], [-1, 3, 1, 2], [1, 3, 1, 3], [3, 5, 1, 26], [5, 6, 1, 58], [7, 3, 5, 4], [39, 6, 2, 59], [43, 4, 5, 11], [75, 4, 6, 12], [139, 5, 7, 27], [267, 5, 8, 28], [523, 6, 8, 60], [779, 7, 9, 125], [1291, 6, 11, 61], [-32, 9, 32, 510, 1], [3339, 9, 32, 511], [2, 0]],
            [[-21, 7, 4, 122], [-5, 8, 0, 252], [-4, 7, 0, 123], [-3, 5, 0, 24], [-2, 2, 2, 0], [2, 5, 0, 25], [3, 6, 0, 54], [4, 7, 0, 124], [5, 8, 0, 253], [6, 2, 6, 1], [70, 5, 5, 26], [102, 6, 5, 55], [134, 6, 6, 56], [198, 6, 7, 57], [326, 6, 8, 58], [582, 6, 9, 59], [1094, 6, 10, 60], [2118, 7, 11, 125], [-22, 8, 32, 254, 1], [4166, 8, 32, 255], [2, 2]],
            [[1, 1, 0, 0], [2, 2, 1, 2], [4, 4, 0, 12], [5, 4, 1, 13], [7, 5, 1, 28], [9, 5, 2, 29], [13, 6, 2, 60], [17, 7, 2, 122], [21, 7, 3, 123], [29, 7, 4, 124], [45, 7, 5, 125], [77, 7, 6, 126], [141, 7, 32, 127]],
            [[1, 1, 0, 0], [2, 2, 0, 2], [3, 3, 1, 6], [5, 5, 0, 28], [6, 5, 1, 29], [8, 6, 1, 60], [10, 7, 0, 122], [11, 7, 1, 123], [13, 7, 2, 124], [17, 7, 3, 125], [25, 7, 4, 126], [41, 8, 5, 254], [73, 8, 32, 255]],
            [[1, 1, 0, 0], [2, 3, 0, 4], [3, 4, 0, 12], [4, 5, 0, 28], [5, 4, 1, 13], [7, 3, 3, 5], [15, 6, 1, 58], [17, 6, 2, 59], [21, 6, 3, 60], [29, 6, 4, 61], [45, 6, 5, 62], [77, 7, 6, 126], [141, 7, 32, 127]],
            [[-2, 3, 0, 4], [-1, 3, 0, 5], [0, 1, 0, 0], [1, 3, 0, 6], [2, 3, 0, 7]],
            [[-24, 7, 4, 124], [-8, 6, 2, 60], [-4, 5, 1, 28], [-2, 4, 0, 12], [-1, 3, 0, 4], [0, 1, 0, 0], [1, 3, 0, 5], [2, 4, 0, 13], [3, 5, 1, 29], [5, 6, 2, 61], [9, 7, 4, 125], [-25, 7, 32, 126, 1], [25, 7, 32, 127]],
        ];

        /// <summary>Builds (and caches) the standard table 1-15.</summary>
        public static HuffmanTable Standard(int number)
        {
            // Built once per table number and reused afterwards.
            lock (StandardTables)
            {
                if (StandardTables.TryGetValue(number, out HuffmanTable? cached)) return cached;
                List<Line> lines = [];
                List<int> codes = [];
                foreach (int[] row in StandardData[number - 1])
                {
                    // Two-element rows are the out-of-band line: prefix length and code only.
                    if (row.Length == 2)
                    {
                        lines.Add(new Line(0, row[0], 0, false, true));
                        codes.Add(row[1]);
                    }
                    else
                    {
                        // A fifth element marks the lower range line; the codes come from the data
                        // rather than canonical assignment.
                        lines.Add(new Line(row[0], row[1], row[2], row.Length > 4, false));
                        codes.Add(row[3]);
                    }
                }
                return StandardTables[number] = new HuffmanTable(lines, codes.ToArray());
            }
        }

        /// <summary>Parses a user-defined code table segment (flags, RangeLow/RangeHigh, line definitions).</summary>
        public static HuffmanTable FromSegment(byte[] d, int p, int end)
        {
            // Flag bit 0 adds an out-of-band line; bits 1-3 and 4-6 hold the bit widths, minus
            // one, of each prefix length and range length field.
            byte flags = d[p];
            bool lazy = (flags & 1) != 0;
            int prefixBits = ((flags >> 1) & 7) + 1, rangeBits = ((flags >> 4) & 7) + 1;
            int rangeLow = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(p + 1)), rangeHigh = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(p + 5));
            BitReader bits = new(d, p + 9, end);
            List<Line> lines = [];
            // Lines are read until they cover RangeLow up to RangeHigh; each line covers 2^range
            // values. Example: low 0, high 10, ranges 3 then 2 give 0-7 and 8-11, then stop. The
            // limit is a long so the sum cannot overflow.
            long limit = rangeLow;
            while (limit < rangeHigh)
            {
                int length = bits.ReadBits(prefixBits), range = bits.ReadBits(rangeBits);
                lines.Add(new Line((int)limit, length, range, false, false));
                limit += 1L << range;
                // Caps the number of lines a damaged table can produce.
                if (lines.Count > 1 << 16) throw new PdfException("Invalid JBIG2 code table.");
            }
            // The lower line reads a 32-bit offset counted down from RangeLow - 1, the upper line
            // one counted up from RangeHigh.
            lines.Add(new Line(rangeLow - 1, bits.ReadBits(prefixBits), 32, true, false));
            lines.Add(new Line(rangeHigh, bits.ReadBits(prefixBits), 32, false, false));
            if (lazy) lines.Add(new Line(0, bits.ReadBits(prefixBits), 0, false, true));
            return new HuffmanTable(lines);
        }

        /// <summary>A nested table of 35 four-bit lengths (symbol ID table in a Huffman text region).</summary>
        public static HuffmanTable SymbolIdTable(BitReader reader, int symbols)
        {
            // Thirty-five run-code lengths: values 0-31 are code lengths themselves, 32 repeats
            // the previous length 3-6 times, 33 gives 3-10 zero lengths and 34 gives 11-138 zero
            // lengths.
            List<Line> runCodes = [];
            for (int i = 0; i < 35; i++) runCodes.Add(new Line(i, reader.ReadBits(4), 0, false, false));
            HuffmanTable runTable = new(runCodes);
            List<Line> lines = new(symbols);
            // Each line's RangeLow is its position, so decoding with the finished table returns
            // the symbol index.
            while (lines.Count < symbols)
            {
                int run = runTable.Decode(reader).GetValueOrDefault();
                if (run < 32)
                {
                    lines.Add(new Line(lines.Count, run, 0, false, false));
                    continue;
                }
                (int repeat, int length) = run switch
                {
                    32 when lines.Count == 0 => throw new PdfException("Invalid JBIG2 symbol id table."),
                    32 => (reader.ReadBits(2) + 3, lines[^1].PrefixLength),
                    33 => (reader.ReadBits(3) + 3, 0),
                    _ => (reader.ReadBits(7) + 11, 0),
                };
                // Repeats are cut off once every symbol has a length.
                for (int i = 0; i < repeat && lines.Count < symbols; i++) lines.Add(new Line(lines.Count, length, 0, false, false));
            }
            // The table ends on a byte boundary before the region data.
            reader.AlignToByte();
            return new HuffmanTable(lines);
        }

        /// <summary>
        /// One code-table line: first value, prefix length, number of extra offset bits, whether it
        /// counts down, and whether it is the out-of-band line.
        /// </summary>
        private readonly record struct Line(int RangeLow, int PrefixLength, int RangeLength, bool Lower, bool OutOfBand);
    }

    /// <summary>
    /// The 17-byte region header shared by every region segment; width and height are clamped into
    /// int, and only the low 3 bits of the last byte are the combination operator.
    /// </summary>
    private sealed class RegionInfo
    {
        public int Width, Height, X, Y, CombinationOperator;

        public static RegionInfo Read(byte[] d, int p) => new()
        {
            Width = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p))),
            Height = (int)Math.Min(int.MaxValue, BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p + 4))),
            X = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(p + 8)),
            Y = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(p + 12)),
            CombinationOperator = d[p + 16] & 7,
        };
    }

    /// <summary>
    /// Exported holds the symbols later segments see; the contexts are kept only when the
    /// dictionary asks to retain them.
    /// </summary>
    private sealed class SymbolDictionary
    {
        public required List<Bitmap> Exported;
        public GenericContexts? Generic;
        public RefinementContexts? Refinement;
    }

    /// <summary>
    /// Width and Height are the size of each pattern, all patterns being the same size.
    /// </summary>
    private sealed class PatternDictionary
    {
        public required List<Bitmap> Patterns;
        public int Width, Height;
    }

    private sealed class DecodingContext
    {
        /// <summary>
        /// Every segment read so far, by number; referred lists look up results here.
        /// </summary>
        private readonly Dictionary<int, Segment> _segments = new();
        public Bitmap? Page;
        /// <summary>
        /// Default page pixel, also used to fill rows added by GrowPage.
        /// </summary>
        private int _pageDefault;
        /// <summary>
        /// Set when the page height is unknown; the page then starts with no rows and grows as
        /// regions and end-of-stripe segments arrive.
        /// </summary>
        private bool _pageHeightUnknown;

        public void Process(byte[] data)
        {
            int position = 0;
            // A standalone file header is recognised by its four signature bytes; the flags at
            // byte 8 decide its length.
            if (data.Length >= 9 && data[0] == 0x97 && data[1] == 0x4A && data[2] == 0x42 && data[3] == 0x32)
            {
                byte flags = data[8];
                // Flag bit 1 clear means a 4-byte page count follows, making the header 13 bytes
                // instead of 9.
                position = 9 + ((flags & 2) == 0 ? 4 : 0);
                // Only the sequential layout is read, where each segment header is followed
                // directly by its data.
                if ((flags & 1) == 0) throw new PdfException("JBIG2 files in random-access organization are not supported.");
            }
            // Stops when not even the smallest segment header fits.
            while (position + 11 <= data.Length)
            {
                Segment segment = ReadHeader(data, ref position);
                // A negative (unknown and not found) or overlong length is cut to the rest of the
                // data.
                if (segment.Length < 0 || position + segment.Length > data.Length) segment.Length = data.Length - position;
                segment.Data = data;
                segment.Start = position;
                position += segment.Length;
                // A later segment with the same number replaces the earlier one.
                _segments[segment.Number] = segment;
                if (segment.Page > 1) continue; // only the embedded page, or the standalone page image
                try
                {
                    ProcessSegment(segment);
                }
                catch (Exception exception) when (exception is IndexOutOfRangeException or ArgumentOutOfRangeException or InvalidOperationException)
                {
                    throw new PdfException($"Damaged JBIG2 segment {segment.Number} (type {segment.Type}).", exception);
                }
                if (segment.Type is 49 or 51) break; // end of page / end of file
            }
        }

        private static Segment ReadHeader(byte[] d, ref int p)
        {
            // Flags: the low 6 bits are the segment type, bit 6 selects a 4-byte page association.
            Segment segment = new() { Number = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p)) };
            int flags = d[p + 4];
            segment.Type = flags & 0x3F;
            bool bigPages = (flags & 0x40) != 0;
            p += 5;
            int countByte = d[p];
            int referredCount;
            // A count field of 7 selects the long form: the count sits in the low 29 bits of 4
            // bytes, followed by one retention bit per referred segment plus one, rounded to
            // bytes. Example: 10 referred segments gives 4 + 2 bytes.
            if (countByte >> 5 == 7)
            {
                referredCount = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p)) & 0x1FFFFFFF;
                p += 4 + (referredCount + 8) / 8;
            }
            else
            {
                referredCount = countByte >> 5;
                p++;
            }
            if (referredCount > 1 << 16) throw new PdfException("Too many referred JBIG2 segments.");
            // Referred numbers are 1, 2 or 4 bytes wide depending on this segment's own number.
            int referenceSize = segment.Number <= 256 ? 1 : segment.Number <= 65536 ? 2 : 4;
            segment.Referred = new int[referredCount];
            for (int i = 0; i < referredCount; i++)
            {
                segment.Referred[i] = referenceSize switch { 1 => d[p], 2 => BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(p)), _ => (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p)) };
                p += referenceSize;
            }
            segment.Page = (int)(bigPages ? BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p)) : d[p]);
            p += bigPages ? 4 : 1;
            uint length = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p));
            p += 4;
            // The all-ones length means unknown and is searched for; other lengths are clamped
            // into int.
            segment.Length = length == uint.MaxValue ? FindUnknownLength(d, p, segment.Type) : (int)Math.Min(length, int.MaxValue);
            return segment;
        }

        /// <summary>Locates the end of data of a segment with unknown length (immediate generic region): the end row marker, or the end of the data.</summary>
        private static int FindUnknownLength(byte[] d, int p, int type)
        {
            // Only immediate generic regions are searched; any other unknown length returns -1,
            // which Process turns into the rest of the data.
            if (type != 38 && type != 39 || p + 18 > d.Length) return -1;
            int height = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p + 4));
            // Bit 0 of the byte after the 17-byte region info picks the marker: two zero bytes
            // when set, 0xFF 0xAC otherwise.
            bool lr = (d[p + 17] & 1) != 0;
            for (int q = p + 18; q + 6 <= d.Length; q++)
            {
                if (d[q] != (lr ? 0 : 0xFF) || d[q + 1] != (lr ? 0 : 0xAC)) continue;
                uint row = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(q + 2));
                // A marker counts only when the 4-byte row count after it is not above the region
                // height; the returned length includes the marker and row count.
                if (row <= (uint)height) return q + 6 - p;
            }
            // No marker found: the segment runs to the end of the data.
            return d.Length - p;
        }

        /// <summary>
        /// Keeps the referred order and silently drops numbers that were never read.
        /// </summary>
        private IEnumerable<Segment> Referred(Segment s) => s.Referred.Select(n => _segments.TryGetValue(n, out Segment? r) ? r : null).Where(r => r != null)!;

        private void ProcessSegment(Segment s)
        {
            byte[] d = s.Data;
            int p = s.Start, end = s.Start + s.Length;
            // Region segments met before any page information are dropped, since there is nothing
            // to combine them into.
            bool ignore = Page == null && s.Type is 4 or 6 or 7 or 20 or 22 or 23 or 36 or 38 or 39 or 40 or 42 or 43;
            if (ignore) return; // a region segment without page information
            switch (s.Type)
            {
                // Results of dictionaries and tables are stored on the segment for later
                // referrers.
                case 0: s.Result = DecodeSymbolDictionary(s, d, p, end); break;
                case 4 or 6 or 7: DecodeTextRegion(s, d, p, end); break;
                case 16: s.Result = DecodePatternDictionary(d, p, end); break;
                case 20 or 22 or 23: DecodeHalftoneRegion(s, d, p, end); break;
                case 36 or 38 or 39: DecodeGenericRegion(s, d, p, end); break;
                case 40 or 42 or 43: DecodeRefinementRegion(s, d, p, end); break;
                case 48: PageInformation(d, p); break;
                // End-of-stripe only matters for unknown page height: the page grows to cover the
                // stated row (row + 1 rows).
                case 50 when _pageHeightUnknown && Page != null: GrowPage((int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p)) + 1); break;
                case 53: s.Result = HuffmanTable.FromSegment(d, p, end); break;
            }
        }

        private void PageInformation(byte[] d, int p)
        {
            // Width and height are 4-byte fields; the flags byte sits 16 bytes in, with bit 2 as
            // the default pixel.
            int width = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p));
            uint height = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p + 4));
            int flags = d[p + 16];
            _pageDefault = (flags >> 2) & 1;
            _pageHeightUnknown = height == uint.MaxValue;
            // With unknown height the page starts with zero rows.
            Page = new Bitmap(width, (int)(_pageHeightUnknown ? 0 : height), (byte)_pageDefault, page: true);
        }

        private void GrowPage(int height)
        {
            // Only ever grows; a smaller or equal height leaves the page alone.
            if (Page == null || height <= Page.Height) return;
            Bitmap grown = new(Page.Width, height, (byte)_pageDefault, page: true);
            // Old rows are copied over and new rows keep the default pixel.
            Array.Copy(Page.Pixels, grown.Pixels, Page.Pixels.Length);
            Page = grown;
        }

        private void PlaceRegion(Segment s, RegionInfo info, Bitmap region)
        {
            // Intermediate region types are kept on the segment for refinement or other referrers
            // instead of being drawn.
            if (s.Type is 4 or 20 or 36 or 40)
            {
                s.Result = region; // intermediate-only
                return;
            }
            if (Page == null) return;
            // Grows the page first so a region below the current last row is not clipped away.
            if (_pageHeightUnknown) GrowPage(info.Y + region.Height);
            Page.Combine(region, info.X, info.Y, info.CombinationOperator);
        }

        private void DecodeGenericRegion(Segment s, byte[] d, int p, int end)
        {
            RegionInfo info = RegionInfo.Read(d, p);
            p += 17;
            // Flags: bit 0 MMR, bits 1-2 template, bit 3 typical prediction.
            byte flags = d[p++];
            bool mmr = (flags & 1) != 0;
            int template = (flags >> 1) & 3;
            bool typicalPrediction = (flags & 8) != 0;
            // Template 0 has four adaptive pixels (8 bytes), the others one (2 bytes); MMR data
            // carries none.
            sbyte[] at = new sbyte[template == 0 ? 8 : 2];
            if (!mmr)
            {
                for (int i = 0; i < at.Length; i++) at[i] = (sbyte)d[p + i];
                p += at.Length;
            }
            Bitmap region;
            if (mmr)
            {
                region = new Bitmap(info.Width, info.Height, CcittFaxDecoder.DecodeMmr(d, p, end - p, info.Width, info.Height, out _));
            }
            else
            {
                MqDecoder decoder = new(d, p, end);
                // Each generic region starts with fresh contexts.
                region = DecodeGeneric(decoder, new GenericContexts(), info.Width, info.Height, template, typicalPrediction, null, at);
            }
            PlaceRegion(s, info, region);
        }

        private void DecodeRefinementRegion(Segment s, byte[] d, int p, int end)
        {
            RegionInfo info = RegionInfo.Read(d, p);
            p += 17;
            byte flags = d[p++];
            // Flags: bit 0 template, bit 1 typical prediction; only template 0 carries its four
            // adaptive-pixel bytes.
            int template = flags & 1;
            bool typicalPrediction = (flags & 2) != 0;
            sbyte[] at = new sbyte[4];
            if (template == 0)
            {
                for (int i = 0; i < 4; i++) at[i] = (sbyte)d[p + i];
                p += 4;
            }
            // The reference is the first referred bitmap result; without one, the page area under
            // the region is used, and without a page a blank bitmap.
            Bitmap reference = Referred(s).Select(r => r.Result).OfType<Bitmap>().FirstOrDefault()
                ?? Page?.Crop(info.X, info.Y, info.Width, info.Height) ?? new Bitmap(info.Width, info.Height);
            MqDecoder decoder = new(d, p, end);
            Bitmap region = DecodeRefinement(decoder, new RefinementContexts(), info.Width, info.Height, template, reference, 0, 0, typicalPrediction, at);
            // When the reference came from a referred segment, the region is intermediate, or
            // there is no page, it is placed normally; otherwise it refines the page itself, so it
            // replaces that page area directly (operator 4).
            if (s.Type == 40 || Page == null || Referred(s).Any(r => r.Result is Bitmap)) PlaceRegion(s, info, region);
            else
            {
                if (_pageHeightUnknown) GrowPage(info.Y + region.Height);
                Page.Combine(region, info.X, info.Y, 4);
            }
        }

        // === symbol dictionary =================================================

        private SymbolDictionary DecodeSymbolDictionary(Segment s, byte[] d, int p, int end)
        {
            // Flag word: bit 0 Huffman, bit 1 refinement, bits 2-7 Huffman table choices, bits 8-9
            // context use and retention, bits 10-11 generic template, bit 12 refinement template.
            ushort nb = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(p));
            p += 2;
            bool huffman = (nb & 1) != 0, refine = (nb & 2) != 0;
            int huffmanDh = (nb >> 2) & 3, huffmanDw = (nb >> 4) & 3, huffmanBmSize = (nb >> 6) & 1, huffmanAggInst = (nb >> 7) & 1;
            bool contextsUsed = (nb & 0x100) != 0, contextsRetained = (nb & 0x200) != 0;
            int template = (nb >> 10) & 3, refinementTemplate = (nb >> 12) & 1;
            sbyte[] at = new sbyte[huffman ? 0 : (template == 0 ? 8 : 2)];
            for (int i = 0; i < at.Length; i++) at[i] = (sbyte)d[p + i];
            p += at.Length;
            sbyte[] rat = new sbyte[4];
            if (refine && refinementTemplate == 0)
            {
                for (int i = 0; i < 4; i++) rat[i] = (sbyte)d[p + i];
                p += 4;
            }
            int exportedSymbols = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p));
            int newSymbols = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p + 4));
            p += 8;
            // Bounds the number of new symbols before any lists are sized from it.
            if (newSymbols < 0 || newSymbols > 1 << 20 || exportedSymbols < 0) throw new PdfException("Invalid JBIG2 symbol count.");
            List<Segment> referred = Referred(s).ToList();
            // Input symbols are all symbols exported by referred dictionaries, in referral order;
            // new symbols are numbered after them.
            List<Bitmap> previous = referred.Select(r => r.Result).OfType<SymbolDictionary>().SelectMany(x => x.Exported).ToList();
            // User tables are taken from the queue in the order the flags below ask for them.
            Queue<HuffmanTable> userTables = new(referred.Select(r => r.Result).OfType<HuffmanTable>());
            // Retained contexts come from the last referred dictionary.
            SymbolDictionary? retained = referred.Select(r => r.Result).OfType<SymbolDictionary>().LastOrDefault();

            HuffmanTable? dw = null, dh = null, size = null, aggregate = null;
            if (huffman)
            {
                dh = huffmanDh switch { 0 => HuffmanTable.Standard(4), 1 => HuffmanTable.Standard(5), _ => userTables.Dequeue() };
                dw = huffmanDw switch { 0 => HuffmanTable.Standard(2), 1 => HuffmanTable.Standard(3), _ => userTables.Dequeue() };
                size = huffmanBmSize == 0 ? HuffmanTable.Standard(1) : userTables.Dequeue();
                aggregate = huffmanAggInst == 0 ? HuffmanTable.Standard(1) : userTables.Dequeue();
            }
            // Clones, so the retained dictionary's own contexts are not changed.
            GenericContexts cx = contextsUsed && retained?.Generic != null ? retained.Generic.Clone() : new GenericContexts();
            RefinementContexts rcx = contextsUsed && retained?.Refinement != null ? retained.Refinement.Clone() : new RefinementContexts();
            IntegerContexts ints = new();
            MqDecoder? decoder = huffman ? null : new MqDecoder(d, p, end);
            BitReader? bits = huffman ? new BitReader(d, p, end) : null;

            // Enough bits to address every input and new symbol. Example: 3 input and 5 new
            // symbols give 3 bits; Huffman coding uses at least 1.
            int symbolCodeLength = Math.Max(huffman ? 1 : 0, CeilLog2(previous.Count + newSymbols));
            List<Bitmap> fresh = new(newSymbols);
            List<Bitmap> all = new(previous);
            // guard counts height classes in a row that add no symbol; it is reset whenever a
            // symbol is decoded.
            int height = 0, guard = 0;
            while (fresh.Count < newSymbols)
            {
                if (++guard > 1 << 10) throw new PdfException("Invalid JBIG2 symbol dictionary.");
                int heightDelta = huffman ? dh!.Decode(bits!).GetValueOrDefault() : ints.Dh.Decode(decoder!).GetValueOrDefault();
                height += heightDelta;
                // Symbol heights are accumulated deltas and must stay within 0 to 65536.
                if (height < 0 || height > 1 << 16) throw new PdfException("Invalid JBIG2 symbol height.");
                int width = 0, assigned = 0;
                List<int> batch = [];
                while (true)
                {
                    int? deltaWidth = huffman ? dw!.Decode(bits!) : ints.Dw.Decode(decoder!);
                    if (deltaWidth == null) break; // OOB: end of the height class
                    width += deltaWidth.Value;
                    // assigned is the running total width, which becomes the width of the
                    // collective bitmap.
                    assigned += width;
                    // Also rejects a class that would produce more symbols than announced.
                    if (width < 0 || width > 1 << 16 || fresh.Count + batch.Count >= newSymbols) throw new PdfException("Invalid JBIG2 symbol width.");
                    guard = 0;
                    if (huffman && !refine)
                    {
                        // Without refinement, Huffman symbols of one height class share one
                        // collective bitmap, read after the class ends.
                        batch.Add(width); // collective bitmap
                        continue;
                    }
                    if (!refine)
                    {
                        // Generic symbols share one context set for the whole dictionary and use
                        // no typical prediction.
                        fresh.Add(DecodeGeneric(decoder!, cx, width, height, template, false, null, at));
                        continue;
                    }
                    // Number of instances making up this symbol; 1 means a single refined symbol.
                    int refinementAggregate = huffman ? aggregate!.Decode(bits!).GetValueOrDefault() : ints.Ai.Decode(decoder!).GetValueOrDefault();
                    while (all.Count < previous.Count + fresh.Count) all.Add(fresh[all.Count - previous.Count]);
                    if (refinementAggregate == 1)
                    {
                        if (huffman)
                        {
                            // Huffman refinement reads the symbol index, dx, dy and a byte count,
                            // then decodes an aligned MQ sub-stream of that many bytes and skips
                            // over it.
                            int refinementIndex = bits!.ReadBits(symbolCodeLength), dx = HuffmanTable.Standard(15).Decode(bits).GetValueOrDefault(), dy = HuffmanTable.Standard(15).Decode(bits).GetValueOrDefault();
                            int ri = HuffmanTable.Standard(1).Decode(bits).GetValueOrDefault();
                            bits.AlignToByte();
                            MqDecoder ed = new(d, bits.Position, Math.Min(end, bits.Position + ri));
                            if ((uint)refinementIndex >= (uint)all.Count) throw new PdfException("Invalid JBIG2 symbol id.");
                            fresh.Add(DecodeRefinement(ed, rcx, width, height, refinementTemplate, all[refinementIndex], dx, dy, false, rat));
                            bits.Skip(ri);
                        }
                        else
                        {
                            int refinementIndex = ints.DecodeId(decoder!, symbolCodeLength);
                            int dx = ints.Rdx.Decode(decoder!).GetValueOrDefault(), dy = ints.Rdy.Decode(decoder!).GetValueOrDefault();
                            if ((uint)refinementIndex >= (uint)all.Count) throw new PdfException("Invalid JBIG2 symbol id.");
                            fresh.Add(DecodeRefinement(decoder!, rcx, width, height, refinementTemplate, all[refinementIndex], dx, dy, false, rat));
                        }
                        continue;
                    }
                    // An aggregate of several symbols is decoded as a one-strip text region sized
                    // like the new symbol, drawing from all symbols known so far.
                    TextRegionParameters text = new()
                    {
                        Huffman = huffman, Refine = true, Width = width, Height = height, Instances = refinementAggregate, Strips = 1, Symbols = all, CodeLength = symbolCodeLength,
                        Combination = 0, DefaultPixel = 0, Transposed = false, RefCorner = 1, DsOffset = 0, RTemplate = refinementTemplate, Rat = rat,
                    };
                    if (huffman)
                    {
                        // Huffman aggregates use fixed standard tables; SymbolCodes null makes
                        // DecodeText read fixed-length symbol IDs.
                        text.Fs = HuffmanTable.Standard(6);
                        text.Ds = HuffmanTable.Standard(8);
                        text.Dt = HuffmanTable.Standard(11);
                        text.Rdw = text.Rdh = text.Rdx = text.Rdy = HuffmanTable.Standard(15);
                        text.RSize = HuffmanTable.Standard(1);
                        text.SymbolCodes = null;
                    }
                    // Shares the dictionary's integer and refinement contexts with the aggregate.
                    fresh.Add(DecodeText(text, decoder, bits, ints, rcx, d, end));
                }
                if (huffman && !refine)
                {
                    // an aggregate of collective bitmaps
                    int collectiveSize = size!.Decode(bits!).GetValueOrDefault();
                    bits!.AlignToByte();
                    Bitmap collective;
                    if (collectiveSize == 0)
                    {
                        collective = new Bitmap(assigned, height);
                        // Uncompressed rows are packed MSB first and padded to whole bytes; bytes
                        // past the segment end read as 0.
                        int row = (assigned + 7) / 8;
                        for (int y = 0; y < height; y++)
                        {
                            for (int x = 0; x < assigned; x++)
                            {
                                int at0 = bits.Position + y * row + (x >> 3);
                                if (at0 < end && (d[at0] & (0x80 >> (x & 7))) != 0) collective.Pixels[y * assigned + x] = 1;
                            }
                        }
                        bits.Skip(row * height);
                    }
                    else
                    {
                        collective = new Bitmap(assigned, height, CcittFaxDecoder.DecodeMmr(d, bits.Position, collectiveSize, assigned, height, out _));
                        bits.Skip(collectiveSize);
                    }
                    int offset = 0;
                    // The collective bitmap is cut into symbols left to right by their widths,
                    // e.g. widths 3 and 5 become columns 0-2 and 3-7.
                    foreach (int symbolWidth in batch)
                    {
                        fresh.Add(collective.Crop(offset, 0, symbolWidth, height));
                        offset += symbolWidth;
                    }
                }
            }
            List<Bitmap> symbols = previous.Concat(fresh).ToList();
            List<Bitmap> exported = new(Math.Min(exportedSymbols, symbols.Count));
            bool copy = false;
            int i2 = 0, operations = 0;
            while (i2 < symbols.Count)
            {
                // Export flags are alternating run lengths starting with a run of not exported
                // symbols. Example: runs 2, 3 over 5 symbols skip the first 2 and export the last
                // 3.
                int run = huffman ? HuffmanTable.Standard(1).Decode(bits!).GetValueOrDefault() : ints.Ex.Decode(decoder!).GetValueOrDefault();
                // Runs may be zero, but must stay inside the symbol list, and the number of runs
                // is capped.
                if (run < 0 || i2 + run > symbols.Count || ++operations > 2 * symbols.Count + 2) throw new PdfException("Invalid JBIG2 export run.");
                if (copy) exported.AddRange(symbols.GetRange(i2, run));
                i2 += run;
                copy = !copy;
            }
            return new SymbolDictionary { Exported = exported, Generic = contextsRetained ? cx : null, Refinement = contextsRetained ? rcx : null };
        }

        // === text region =======================================================

        private void DecodeTextRegion(Segment s, byte[] d, int p, int end)
        {
            RegionInfo info = RegionInfo.Read(d, p);
            p += 17;
            // Flags: bit 0 Huffman, bit 1 refinement, bits 2-3 log2 strip size, bits 4-5 reference
            // corner, bit 6 transposed, bits 7-8 combination, bit 9 default pixel, bits 10-14
            // signed S offset, bit 15 refinement template.
            int flags = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(p));
            p += 2;
            TextRegionParameters t = new()
            {
                Huffman = (flags & 1) != 0, Refine = (flags & 2) != 0, Strips = 1 << ((flags >> 2) & 3), RefCorner = (flags >> 4) & 3,
                Transposed = (flags & 64) != 0, Combination = (flags >> 7) & 3, DefaultPixel = (flags >> 9) & 1,
                DsOffset = ((flags >> 10) & 31) is var o && o > 15 ? o - 32 : o, RTemplate = (flags >> 15) & 1,
                Width = info.Width, Height = info.Height,
            };
            int huffmanFlags = 0;
            if (t.Huffman)
            {
                huffmanFlags = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(p));
                p += 2;
            }
            t.Rat = new sbyte[4];
            if (t.Refine && t.RTemplate == 0)
            {
                for (int i = 0; i < 4; i++) t.Rat[i] = (sbyte)d[p + i];
                p += 4;
            }
            // Instance count, used by DecodeText as its loop bound.
            t.Instances = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p));
            p += 4;
            List<Segment> referred = Referred(s).ToList();
            // Symbols are concatenated from referred dictionaries in referral order; symbol IDs
            // index this list.
            t.Symbols = referred.Select(r => r.Result).OfType<SymbolDictionary>().SelectMany(x => x.Exported).ToList();
            Queue<HuffmanTable> userTables = new(referred.Select(r => r.Result).OfType<HuffmanTable>());
            t.CodeLength = CeilLog2(t.Symbols.Count);
            BitReader? bits = null;
            MqDecoder? decoder = null;
            if (t.Huffman)
            {
                // A selector below the count of standard choices picks a standard table, anything
                // else the next user table. Example: a DS selector of 3 takes a user table.
                static HuffmanTable Get(int value, int[] standard, Queue<HuffmanTable> tables) => value < standard.Length ? HuffmanTable.Standard(standard[value]) : tables.Dequeue();
                t.Fs = Get(huffmanFlags & 3, [6, 7], userTables);
                t.Ds = Get((huffmanFlags >> 2) & 3, [8, 9, 10], userTables);
                t.Dt = Get((huffmanFlags >> 4) & 3, [11, 12, 13], userTables);
                t.Rdw = Get((huffmanFlags >> 6) & 3, [14, 15], userTables);
                t.Rdh = Get((huffmanFlags >> 8) & 3, [14, 15], userTables);
                t.Rdx = Get((huffmanFlags >> 10) & 3, [14, 15], userTables);
                t.Rdy = Get((huffmanFlags >> 12) & 3, [14, 15], userTables);
                t.RSize = Get((huffmanFlags >> 14) & 1, [1], userTables);
                bits = new BitReader(d, p, end);
                // The symbol ID code table comes first in the Huffman bit stream, before the
                // region data.
                t.SymbolCodes = HuffmanTable.SymbolIdTable(bits, t.Symbols.Count);
            }
            else
            {
                decoder = new MqDecoder(d, p, end);
            }
            Bitmap region = DecodeText(t, decoder, bits, new IntegerContexts(), new RefinementContexts(), d, end);
            PlaceRegion(s, info, region);
        }

        /// <summary>Decodes a text region (6.4.5); also used for refinement aggregates of symbols.</summary>
        private static Bitmap DecodeText(TextRegionParameters t, MqDecoder? decoder, BitReader? bits, IntegerContexts ints, RefinementContexts refinement, byte[] d, int end)
        {
            // The region starts filled with the default pixel and symbols are combined into it.
            Bitmap region = new(t.Width, t.Height, (byte)t.DefaultPixel);
            // Reads one value through either the Huffman table or the arithmetic context,
            // depending on the region's coding.
            int? DecodeValue(IntegerContext arithmetic, HuffmanTable? table) => t.Huffman ? table!.Decode(bits!) : arithmetic.Decode(decoder!);
            // STRIPT starts at minus the first DT times the strip size; each strip then adds its
            // own DT.
            int stript = -DecodeValue(ints.Dt, t.Dt).GetValueOrDefault() * t.Strips;
            int firstS = 0, instance = 0;
            while (instance < t.Instances)
            {
                stript += DecodeValue(ints.Dt, t.Dt).GetValueOrDefault() * t.Strips;
                bool first = true;
                int currentS = 0;
                for (; ; )
                {
                    // Bounds the loop on damaged data that keeps producing instances.
                    if (instance > t.Instances + 1024) throw new PdfException("Too many JBIG2 symbol instances.");
                    // Each instance is charged a fixed amount so long runs of small symbols still
                    // count against the limit.
                    Charge(64);
                    int tt;
                    if (first)
                    {
                        // The first S of each strip is relative to the previous strip's first S.
                        firstS += DecodeValue(ints.Fs, t.Fs).GetValueOrDefault();
                        currentS = firstS;
                        first = false;
                    }
                    else
                    {
                        int? deltaS = DecodeValue(ints.Ds, t.Ds);
                        // An out-of-band delta ends the strip, which is the only way out of this
                        // loop.
                        if (deltaS == null) break; // OOB: end of the strip
                        currentS += deltaS.Value + t.DsOffset;
                    }
                    // T offset inside the strip; with one-row strips it is always 0, with Huffman
                    // it is read as ceil(log2 strips) raw bits.
                    int ti = t.Strips == 1 ? 0 : (t.Huffman ? bits!.ReadBits(CeilLog2(t.Strips)) : ints.It.Decode(decoder!).GetValueOrDefault());
                    tt = stript + ti;
                    int symbol = t.Huffman ? (t.SymbolCodes != null ? t.SymbolCodes.Decode(bits!).GetValueOrDefault() : bits!.ReadBits(t.CodeLength)) : ints.DecodeId(decoder!, t.CodeLength);
                    // IDs outside the symbol list are rejected before indexing.
                    if ((uint)symbol >= (uint)t.Symbols.Count) throw new PdfException("Invalid JBIG2 symbol id.");
                    int refinementApplies = t.Refine ? (t.Huffman ? bits!.ReadBits(1) : ints.Ri.Decode(decoder!).GetValueOrDefault()) : 0;
                    Bitmap ib = t.Symbols[symbol];
                    if (refinementApplies != 0)
                    {
                        int w = DecodeValue(ints.Rdw, t.Rdw).GetValueOrDefault();
                        int h = DecodeValue(ints.Rdh, t.Rdh).GetValueOrDefault();
                        int x = DecodeValue(ints.Rdx, t.Rdx).GetValueOrDefault();
                        int y = DecodeValue(ints.Rdy, t.Rdy).GetValueOrDefault();
                        int sizeW = ib.Width + w, sizeH = ib.Height + h;
                        // The refined bitmap is placed at half the size change plus the decoded
                        // offset, rounding down: w = -3 gives -2.
                        int dx = FloorDiv2(w) + x, dy = FloorDiv2(h) + y;
                        if (sizeW < 0 || sizeH < 0) throw new PdfException("Invalid JBIG2 refinement size.");
                        if (t.Huffman)
                        {
                            // Huffman refinement reads a byte count, then decodes an aligned MQ
                            // sub-stream and skips it.
                            int dataLength = t.RSize!.Decode(bits!).GetValueOrDefault();
                            bits!.AlignToByte();
                            MqDecoder ed = new(d, bits.Position, Math.Min(end, bits.Position + dataLength));
                            ib = DecodeRefinement(ed, refinement, sizeW, sizeH, t.RTemplate, ib, dx, dy, false, t.Rat);
                            bits.Skip(dataLength);
                        }
                        else
                        {
                            ib = DecodeRefinement(decoder!, refinement, sizeW, sizeH, t.RTemplate, ib, dx, dy, false, t.Rat);
                        }
                    }
                    int b_w = ib.Width, b_h = ib.Height;
                    // Corners 2 and 3 anchor the symbol by its right edge, corners 0 and 2 by its
                    // bottom edge.
                    bool strw = t.RefCorner is 2 or 3, strh = t.RefCorner is 0 or 2;
                    // For right or bottom anchoring along S the cursor moves to the far edge
                    // before placing; otherwise after. Either way the cursor ends on the far edge.
                    // Example: S = 10, width 4, corner 2: cursor 13, placed at 13 - 4 + 1 = 10.
                    if (!t.Transposed && strw) currentS += b_w - 1;
                    else if (t.Transposed && strh) currentS += b_h - 1;
                    // When transposed the S cursor runs down the page and T across, so the roles
                    // of x and y swap.
                    int s = !t.Transposed ? (strw ? currentS - b_w + 1 : currentS) : (strw ? tt - b_w + 1 : tt);
                    int o = t.Transposed ? (strh ? currentS - b_h + 1 : currentS) : (strh ? tt - b_h + 1 : tt);
                    region.Combine(ib, s, o, t.Combination);
                    if (!t.Transposed && !strw) currentS += b_w - 1;
                    else if (t.Transposed && !strh) currentS += b_h - 1;
                    instance++;
                }
            }
            return region;
        }

        /// <summary>
        /// Halves with rounding toward negative infinity: -3 gives -2, 3 gives 1.
        /// </summary>
        private static int FloorDiv2(int value) => value < 0 ? -((-value + 1) / 2) : value / 2;

        // === pattern dictionary ================================================

        private static PatternDictionary? DecodePatternDictionary(byte[] d, int p, int end)
        {
            // Flags: bit 0 MMR, bits 1-2 template; pattern width and height are one byte each.
            byte flags = d[p];
            bool mmr = (flags & 1) != 0;
            int template = (flags >> 1) & 3;
            int width = d[p + 1], height = d[p + 2];
            int maxPattern = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p + 3));
            p += 7;
            // maxPattern is the highest pattern index; a zero width would make every crop empty.
            if (maxPattern < 0 || maxPattern > 1 << 16 || width == 0) throw new PdfException("Invalid JBIG2 pattern dictionary.");
            // All patterns sit side by side in one collective bitmap: 16 patterns of width 4 give
            // width 64.
            int totalWidth = (maxPattern + 1) * width;
            Bitmap collective;
            if (mmr)
            {
                collective = new Bitmap(totalWidth, height, CcittFaxDecoder.DecodeMmr(d, p, end - p, totalWidth, height, out _));
            }
            else
            {
                // The first adaptive pixel is one pattern width to the left, the same position in
                // the previous pattern; the rest are fixed.
                sbyte[] at = template == 0 ? [(sbyte)-width, 0, -3, -1, 2, -2, -2, -2] : [(sbyte)-width, 0];
                collective = DecodeGeneric(new MqDecoder(d, p, end), new GenericContexts(), totalWidth, height, template, false, null, at);
            }
            List<Bitmap> patterns = new(maxPattern + 1);
            // Crops the collective bitmap into patterns, left to right.
            for (int i = 0; i <= maxPattern; i++) patterns.Add(collective.Crop(i * width, 0, width, height));
            return new PatternDictionary { Patterns = patterns, Width = width, Height = height };
        }

        // === halftone region ===================================================

        private void DecodeHalftoneRegion(Segment s, byte[] d, int p, int end)
        {
            RegionInfo info = RegionInfo.Read(d, p);
            p += 17;
            // Flags: bit 0 MMR, bits 1-2 template, bit 3 skip, bits 4-6 combination, bit 7 default
            // pixel.
            byte flags = d[p++];
            bool mmr = (flags & 1) != 0;
            int template = (flags >> 1) & 3;
            bool enableSkip = (flags & 8) != 0;
            int combination = (flags >> 4) & 7;
            int defaultPixel = (flags >> 7) & 1;
            int gridWidth = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p));
            int gridHeight = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p + 4));
            // Grid origin and step vectors are fixed point with 8 fractional bits.
            int gridX = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(p + 8));
            int gridY = BinaryPrimitives.ReadInt32BigEndian(d.AsSpan(p + 12));
            int stepX = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(p + 16));
            int stepY = BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(p + 18));
            p += 20;
            // The first referred pattern dictionary supplies the patterns; without one the region
            // cannot be decoded.
            PatternDictionary patterns = Referred(s).Select(r => r.Result).OfType<PatternDictionary>().FirstOrDefault() ?? throw new PdfException("JBIG2 halftone region without pattern dictionary.");
            if (gridWidth < 0 || gridHeight < 0) throw new PdfException("Invalid JBIG2 halftone grid.");
            // This is the pattern count, not the highest index.
            int maxPattern = patterns.Patterns.Count;
            // One bit plane per value bit: 16 patterns need 4 planes.
            int bitsPerValue = CeilLog2(maxPattern);
            // Checks the grayscale work before it is done: cells times planes.
            PdfLimits.Current.CheckDecodedSize((long)gridWidth * gridHeight * Math.Max(1, bitsPerValue));
            Bitmap patternRegion = new(info.Width, info.Height, (byte)defaultPixel);
            (long X, long Y) Coordinate(int m, int n)
            {
                // vertical and horizontal grid vectors (8.2.3 steps 4 (b), (c))
                return (
                    (((long)gridX + (long)m * stepY + (long)n * stepX) >> 8),
                    (((long)gridY + (long)m * stepX - (long)n * stepY) >> 8));
            }
            Bitmap? skip = null;
            if (enableSkip)
            {
                // Marks grid cells whose pattern would lie entirely outside the region; those
                // cells are neither decoded nor drawn.
                skip = new Bitmap(gridWidth, gridHeight);
                for (int m = 0; m < gridHeight; m++)
                {
                    for (int n = 0; n < gridWidth; n++)
                    {
                        (long X, long Y) = Coordinate(m, n);
                        if (X + patterns.Width <= 0 || X >= info.Width || Y + patterns.Height <= 0 || Y >= info.Height) skip.Pixels[m * gridWidth + n] = 1;
                    }
                }
            }
            // decode the grayscale bit planes (Gray-coded; the most significant plane first)
            int[] gray = new int[(long)gridWidth * gridHeight];
            GenericContexts cx = new();
            MqDecoder? decoder = mmr ? null : new MqDecoder(d, p, end);
            // Adaptive pixels are fixed by the template rather than read from the data.
            sbyte[] at = template == 0 ? [3, -1, -3, -1, 2, -2, -2, -2] : [(sbyte)(template <= 1 ? 3 : 2), -1];
            Bitmap? previous = null;
            // Planes are decoded from the most significant bit down, sharing one context set.
            for (int plane = bitsPerValue - 1; plane >= 0; plane--)
            {
                Bitmap bitplane;
                if (mmr)
                {
                    bitplane = new Bitmap(gridWidth, gridHeight, CcittFaxDecoder.DecodeMmr(d, p, end - p, gridWidth, gridHeight, out int planeEnd));
                    // In MMR mode the offset after the plane's data, as the decoder reports it,
                    // becomes the start of the next plane.
                    p = planeEnd;
                }
                else
                {
                    // Skipped cells are left 0 in the plane.
                    bitplane = DecodeGeneric(decoder!, cx, gridWidth, gridHeight, template, false, skip, at);
                }
                if (previous != null)
                {
                    // XOR with the previous plane converts Gray code to binary: planes 1, 1 become
                    // 1, 0, giving index 2.
                    for (int i = 0; i < bitplane.Pixels.Length; i++) bitplane.Pixels[i] ^= previous.Pixels[i];
                }
                for (int i = 0; i < bitplane.Pixels.Length; i++) gray[i] |= bitplane.Pixels[i] << plane;
                previous = bitplane;
            }
            for (int m = 0; m < gridHeight; m++)
            {
                for (int n = 0; n < gridWidth; n++)
                {
                    if (skip != null && skip.Pixels[m * gridWidth + n] != 0) continue;
                    (long X, long Y) = Coordinate(m, n);
                    if (X + patterns.Width <= 0 || X >= info.Width || Y + patterns.Height <= 0 || Y >= info.Height) continue;
                    // Indexes past the last pattern fall back to the last pattern.
                    int index = Math.Min(gray[m * gridWidth + n], maxPattern - 1);
                    // Each cell's pattern is combined into the region at its grid position with
                    // the halftone's own operator.
                    patternRegion.Combine(patterns.Patterns[index], (int)X, (int)Y, combination);
                }
            }
            // The finished grid bitmap is then placed like any other region.
            PlaceRegion(s, info, patternRegion);
        }

        /// <summary>The parameters of a text region decoding (6.4.5).</summary>
        private sealed class TextRegionParameters
        {
            /// <summary>
            /// Holds everything DecodeText needs, filled either from a text region segment or from
            /// a symbol dictionary aggregate; the tables are set only for Huffman coding, and a
            /// null SymbolCodes means fixed-length symbol IDs.
            /// </summary>
            public bool Huffman, Refine, Transposed;
            public int Width, Height, Instances, Strips, CodeLength;
            public int Combination, DefaultPixel, RefCorner, DsOffset, RTemplate;
            public HuffmanTable? Fs, Ds, Dt, Rdw, Rdh, Rdx, Rdy, RSize, SymbolCodes;
            public List<Bitmap> Symbols = [];
            public sbyte[] Rat = new sbyte[4];
        }
    }

    // === arithmetic region decoders ============================================

    /// <summary>Decodes a generic region (6.2.5.7).</summary>
    internal static Bitmap DecodeGeneric(MqDecoder decoder, GenericContexts contexts, int width, int height, int template, bool typicalPrediction, Bitmap? skip, sbyte[] at)
    {
        // A new bitmap each call, while the contexts may be shared by the caller across several
        // calls.
        Bitmap image = new(width, height);
        byte[] cx = contexts.Cx, px = image.Pixels;
        // Pixels outside the bitmap, including rows above the first, read as 0.
        int P(int x, int y) => (uint)x < width && (uint)y < height ? px[y * width + x] : 0;
        // Missing adaptive-pixel offsets default to 0; only template 0 reads all four pairs.
        int a1 = at[0], a2 = at[1], a3 = at.Length > 2 ? at[2] : 0, a4 = at.Length > 2 ? at[3] : 0;
        int a5 = at.Length > 4 ? at[4] : 0, a6 = at.Length > 4 ? at[5] : 0, a7 = at.Length > 6 ? at[6] : 0, a8 = at.Length > 6 ? at[7] : 0;
        bool ltp = false;
        for (int y = 0; y < height; y++)
        {
            if (typicalPrediction)
            {
                // A decoded 1 toggles the typical-prediction state; while it is on, the row is
                // copied from the row above without decoding, and the first row stays 0.
                ltp ^= decoder.Decode(cx, TypicalPredictionContexts[template]) != 0;
                if (ltp)
                {
                    if (y > 0) Array.Copy(px, (y - 1) * width, px, y * width, width);
                    continue;
                }
            }
            int rowOffset = y * width;
            for (int x = 0; x < width; x++)
            {
                // Skipped pixels are neither decoded nor charged and stay 0.
                if (skip != null && skip.Pixels[rowOffset + x] != 0) continue;
                // Template 0 builds a 16-bit context, templates 1 to 3 use 13, 10 and 10 bits from
                // the pixels already decoded above and to the left.
                int context = template switch
                {
                    0 => P(x - 1, y) | P(x - 2, y) << 1 | P(x - 3, y) << 2 | P(x - 4, y) << 3
                        | P(x + a1, y + a2) << 4 | P(x + 2, y - 1) << 5 | P(x + 1, y - 1) << 6 | P(x, y - 1) << 7 | P(x - 1, y - 1) << 8 | P(x - 2, y - 1) << 9
                        | P(x + a3, y + a4) << 10 | P(x + a5, y + a6) << 11 | P(x + 1, y - 2) << 12 | P(x, y - 2) << 13 | P(x - 1, y - 2) << 14 | P(x + a7, y + a8) << 15,
                    1 => P(x - 1, y) | P(x - 2, y) << 1 | P(x - 3, y) << 2 | P(x + a1, y + a2) << 3
                        | P(x + 2, y - 1) << 4 | P(x + 1, y - 1) << 5 | P(x, y - 1) << 6 | P(x - 1, y - 1) << 7 | P(x - 2, y - 1) << 8
                        | P(x + 2, y - 2) << 9 | P(x + 1, y - 2) << 10 | P(x, y - 2) << 11 | P(x - 1, y - 2) << 12,
                    2 => P(x - 1, y) | P(x - 2, y) << 1 | P(x + a1, y + a2) << 2
                        | P(x + 1, y - 1) << 3 | P(x, y - 1) << 4 | P(x - 1, y - 1) << 5 | P(x - 2, y - 1) << 6
                        | P(x + 1, y - 2) << 7 | P(x, y - 2) << 8 | P(x - 1, y - 2) << 9,
                    _ => P(x - 1, y) | P(x - 2, y) << 1 | P(x - 3, y) << 2 | P(x - 4, y) << 3 | P(x + a1, y + a2) << 4
                        | P(x + 1, y - 1) << 5 | P(x, y - 1) << 6 | P(x - 1, y - 1) << 7 | P(x - 2, y - 1) << 8 | P(x - 3, y - 1) << 9,
                };
                px[rowOffset + x] = (byte)decoder.Decode(cx, context);
            }
        }
        return image;
    }

    /// <summary>Decodes a refinement region (6.3.5.6) from <paramref name="reference"/> positioned at (<paramref name="dx"/>, <paramref name="dy"/>).</summary>
    internal static Bitmap DecodeRefinement(MqDecoder decoder, RefinementContexts contexts, int width, int height, int template, Bitmap reference, int dx, int dy, bool typicalPrediction, sbyte[] at)
    {
        // Decodes a fresh bitmap; the refinement contexts may be shared by the caller.
        Bitmap image = new(width, height);
        byte[] cx = contexts.Cx, px = image.Pixels;
        int P(int x, int y) => (uint)x < width && (uint)y < height ? px[y * width + x] : 0;
        // Reference pixels are read shifted by the offset: with dx = 2, target column 5 reads
        // reference column 3; outside the reference reads 0.
        int R(int x, int y) => reference.Get(x - dx, y - dy);
        bool tpgrdon = false;
        for (int y = 0; y < height; y++)
        {
            if (typicalPrediction)
            {
                // A decoded 1 toggles the prediction state for this and following rows.
                tpgrdon ^= decoder.Decode(cx, template == 0 ? 0x0100 : 0x0080) != 0;
            }
            for (int x = 0; x < width; x++)
            {
                if (tpgrdon)
                {
                    int rr = R(x, y);
                    // When the reference pixel and all eight neighbours agree, the pixel is copied
                    // from the reference without decoding.
                    if (R(x - 1, y - 1) == rr && R(x, y - 1) == rr && R(x + 1, y - 1) == rr && R(x - 1, y) == rr && R(x + 1, y) == rr && R(x - 1, y + 1) == rr && R(x, y + 1) == rr && R(x + 1, y + 1) == rr)
                    {
                        px[y * width + x] = (byte)rr;
                        continue;
                    }
                }
                // Template 0 forms a 13-bit context with two adaptive pixels, one in each bitmap;
                // template 1 forms a 10-bit one from fixed positions only.
                int context = template == 0
                    ? P(x - 1, y) | P(x + 1, y - 1) << 1 | P(x, y - 1) << 2 | P(x + at[0], y + at[1]) << 3
                        | R(x + 1, y + 1) << 4 | R(x, y + 1) << 5 | R(x - 1, y + 1) << 6 | R(x + 1, y) << 7 | R(x, y) << 8 | R(x - 1, y) << 9 | R(x + 1, y - 1) << 10 | R(x, y - 1) << 11 | R(x + at[2], y + at[3]) << 12
                    : P(x - 1, y) | P(x + 1, y - 1) << 1 | P(x, y - 1) << 2 | P(x - 1, y - 1) << 3
                        | R(x + 1, y + 1) << 4 | R(x, y + 1) << 5 | R(x + 1, y) << 6 | R(x, y) << 7 | R(x - 1, y) << 8 | R(x, y - 1) << 9;
                px[y * width + x] = (byte)decoder.Decode(cx, context);
            }
        }
        return image;
    }
}
