/*
 * Turns a string or byte array into a PDF417 module matrix. Text containing a character above 127
 * becomes an ECI codeword pair followed by byte compaction of its UTF-8 bytes. Other text goes to
 * a high-level encoder that splits it into numeric runs of 13 or more digits, text runs and byte
 * sub-blocks, and byte arrays go straight to byte compaction. Build validates the options, picks
 * the error correction level and the grid, prepends the length descriptor, pads, and appends
 * Reed-Solomon codewords. Each row is then drawn as start pattern, left row indicator, data
 * codewords, right row indicator and stop pattern, using the pattern table of the row's cluster.
 */
namespace CydeVan.Barcodes;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;

/// <summary>Options for creating a PDF417 symbol.</summary>
public sealed class Pdf417Options
{
    /// <summary>
    /// The error correction level, 0-8, null to choose a recommended one
    /// based on the number of data codewords.
    /// </summary>
    public int? ErrorCorrectionLevel { get; set; }

    /// <summary>The number of data columns, null to calculate it.</summary>
    public int? Columns { get; set; }

    /// <summary>The height of each row in modules. Default: 3.</summary>
    public int RowHeight { get; set; } = 3;
}

/// <summary>
/// The PDF417 stacked 2D symbology, up to 928 codewords per symbol, each
/// codeword is four bars and four spaces, 17 modules wide.
/// </summary>
public sealed class Pdf417 : MatrixBarcode
{
    private Pdf417(string text, bool[,] modules, int level, int columns, int rows)
        : base(text, modules, 2)
    {
        ErrorCorrectionLevel = level;
        DataColumns = columns;
        CodewordRows = rows;
    }

    /// <summary>The error correction level, 0-8.</summary>
    public int ErrorCorrectionLevel { get; }

    /// <summary>The number of data columns.</summary>
    public int DataColumns { get; }

    /// <summary>The number of codeword rows.</summary>
    public int CodewordRows { get; }

    // The latches and shifts of the high level encodation.
    private const int TextLatch = 900;

    /// <summary>
    /// Byte compaction latch used when the byte count is not a multiple of 6; ByteLatchSix is used
    /// otherwise.
    /// </summary>
    private const int ByteLatch = 901;
    private const int NumericLatch = 902;
    private const int ByteLatchSix = 924;
    private const int Eci = 927;

    /// <summary>The start pattern, 17 modules.</summary>
    private const int StartPattern = 0b_11111111010101000;

    /// <summary>The stop pattern, 18 modules.</summary>
    private const int StopPattern = 0b_111111101000101001;

    /// <summary>Creates a PDF417 symbol with the default options.</summary>
    public static Pdf417 Create(string text, Pdf417Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        List<int> codewords = [];
        // A single char above 127 sends the whole text through UTF-8 byte mode; otherwise ASCII
        // conversion is lossless.
        if (text.Any(c => c > 127))
        {
            codewords.Add(Eci);
            codewords.Add(26);
            EncodeBytes(Encoding.UTF8.GetBytes(text), codewords);
        }
        else
        {
            EncodeHighLevel(Encoding.ASCII.GetBytes(text), codewords);
        }

        return Build(text, codewords, options ?? new Pdf417Options());
    }

    /// <summary>
    /// Creates a PDF417 symbol encoding the bytes in byte mode.
    /// </summary>
    public static Pdf417 Create(byte[] data, Pdf417Options? options = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        List<int> codewords = [];
        EncodeBytes(data, codewords);
        // The symbol's text is the hexadecimal form of the bytes.
        return Build(Convert.ToHexString(data), codewords, options ?? new Pdf417Options());
    }

    private static bool IsDigit(byte b) => b is >= (byte)'0' and <= (byte)'9';

    /// <summary>
    /// Printable ASCII plus tab, LF and CR.
    /// </summary>
    private static bool IsText(byte b) =>
        b is >= 32 and <= 126 or (byte)'\n' or (byte)'\r' or (byte)'\t';

    /// <summary>
    /// Returns 0 when the byte at start is not a digit.
    /// </summary>
    private static int DigitRun(byte[] data, int start)
    {
        int end = start;
        while (end < data.Length && IsDigit(data[end]))
        {
            end++;
        }

        return end - start;
    }

    /// <summary>
    /// Shorter digit runs are skipped whole, so "AB" followed by 14 digits gives a text run of 2,
    /// leaving the digits for numeric mode.
    /// </summary>
    private static int TextRun(byte[] data, int start)
    {
        int end = start;
        while (end < data.Length && IsText(data[end]))
        {
            // A digit run of 13 or more is not allowed inside a text run,
            // numeric mode is used for it.
            int digits = DigitRun(data, end);
            if (digits >= 13)
            {
                break;
            }

            end += digits > 0 ? digits : 1;
        }

        return end - start;
    }

    private static void EncodeHighLevel(byte[] data, List<int> codewords)
    {
        // Starts true, so no latch precedes a first text sub-block; submode persists across
        // consecutive text sub-blocks.
        bool textMode = true;
        int submode = 0;
        int i = 0;
        while (i < data.Length)
        {
            int digits = DigitRun(data, i);
            if (digits >= 13)
            {
                codewords.Add(NumericLatch);
                EncodeNumeric(data, i, digits, codewords);
                textMode = false;
                i += digits;
                continue;
            }

            int text = TextRun(data, i);

            if (text >= 5 || (text > 0 && i + text == data.Length && i == 0))
            {
                if (!textMode)
                {
                    codewords.Add(TextLatch);
                    textMode = true;
                    // A latch back into text mode restarts at the alpha submode.
                    submode = 0;
                }

                submode = EncodeText(data, i, text, codewords, submode);
                i += text;
                continue;
            }

            // Otherwise a byte sub-block, up to where a numeric or text
            // sub-block begins.
            int end = i;
            while (end < data.Length)
            {
                if (DigitRun(data, end) >= 13 || TextRun(data, end) >= 5)
                {
                    break;
                }

                end++;
            }

            // Ensures at least one byte is consumed so the loop always advances.
            if (end == i)
            {
                end = i + 1;
            }

            // Each byte sub-block gets its own latch codeword from EncodeBytes.
            EncodeBytes(data[i..end], codewords);
            // Forces a TextLatch before any following text sub-block.
            textMode = false;
            i = end;
        }
    }

    /// <summary>Submodes: alpha, lower, mixed, punctuation.</summary>
    private const int Alpha = 0;

    private const int Lower = 1;
    private const int Mixed = 2;
    private const int Punctuation = 3;
    /// <summary>
    /// A character's index in this string is its mixed-submode value, for example '&amp;' is 10.
    /// </summary>
    private const string MixedChars = "0123456789&\r\t,:#-.$/+%*=^";
    private const string PunctuationChars = ";<>@[\\]_`~!\r\t,:\n-.$/\"|*()?{}'";

    private static bool IsAlpha(byte b) => b is >= (byte)'A' and <= (byte)'Z' or (byte)' ';
    private static bool IsLower(byte b) => b is >= (byte)'a' and <= (byte)'z' or (byte)' ';
    private static bool IsMixed(byte b) => MixedChars.IndexOf((char)b) >= 0;
    private static bool IsPunctuation(byte b) => PunctuationChars.IndexOf((char)b) >= 0;

    /// <summary>
    /// Maps each byte to a value 0-29 in the current submode. Switching submodes emits a latch
    /// value and decrements i, so the same byte is re-read in the new submode; a shift value covers
    /// only the next byte. The values are packed in pairs into codewords, and the final submode is
    /// returned so the next text sub-block continues from it.
    /// </summary>
    private static int EncodeText(
        byte[] data, int start, int count, List<int> codewords, int submode)
    {
        List<int> values = [];
        for (int i = start; i < start + count; i++)
        {
            byte b = data[i];
            switch (submode)
            {
                case Alpha:
                    if (IsAlpha(b))
                    {
                        // 'C' gives 2 and space gives 26.
                        values.Add(b == ' ' ? 26 : b - 'A');
                    }
                    else if (IsLower(b))
                    {
                        values.Add(27);
                        submode = Lower;
                        i--;
                    }
                    else if (IsMixed(b))
                    {
                        values.Add(28);
                        submode = Mixed;
                        i--;
                    }
                    else
                    {
                        // Value 29 followed by the punctuation index encodes one character; the
                        // submode stays alpha.
                        values.Add(29);
                        values.Add(PunctuationChars.IndexOf((char)b));
                    }

                    break;

                case Lower:
                    if (IsLower(b))
                    {
                        values.Add(b == ' ' ? 26 : b - 'a');
                    }
                    else if (IsAlpha(b))
                    {
                        // Value 27 followed by the upper-case value encodes one capital; the
                        // submode stays lower.
                        values.Add(27);
                        values.Add(b - 'A');
                    }
                    else if (IsMixed(b))
                    {
                        values.Add(28);
                        submode = Mixed;
                        i--;
                    }
                    else
                    {
                        values.Add(29);
                        values.Add(PunctuationChars.IndexOf((char)b));
                    }

                    break;

                case Mixed:
                    if (IsMixed(b))
                    {
                        values.Add(MixedChars.IndexOf((char)b));
                    }
                    else if (b == ' ')
                    {
                        values.Add(26);
                    }
                    else if (IsAlpha(b))
                    {
                        values.Add(28);
                        submode = Alpha;
                        i--;
                    }
                    else if (IsLower(b))
                    {
                        values.Add(27);
                        submode = Lower;
                        i--;
                    }
                    else if (
                        i + 1 < start + count &&
                        !IsMixed(data[i + 1]) &&
                        IsPunctuation(data[i + 1]))
                    {
                        values.Add(25);
                        submode = Punctuation;
                        i--;
                    }
                    else
                    {
                        values.Add(29);
                        values.Add(PunctuationChars.IndexOf((char)b));
                    }

                    break;

                default:
                    if (IsPunctuation(b))
                    {
                        values.Add(PunctuationChars.IndexOf((char)b));
                    }
                    else
                    {
                        // Any byte outside the punctuation set returns to alpha with 29, and that
                        // byte is then re-read.
                        values.Add(29);
                        submode = Alpha;
                        i--;
                    }

                    break;
            }
        }

        // An odd number of values is padded with 29.
        if (values.Count % 2 == 1)
        {
            // "AB" gives values 0, 1 and codeword 1; "ABC" gives 0, 1, 2, 29 and codewords 1, 89.
            values.Add(29);
        }

        for (int i = 0; i < values.Count; i += 2)
        {
            // Each codeword is at most 30 * 29 + 29 = 899, below the latch codewords.
            codewords.Add(30 * values[i] + values[i + 1]);
        }

        return submode;
    }

    /// <summary>
    /// Encodes the digits in groups of up to 44, each group as base 900
    /// codewords.
    /// </summary>
    private static void EncodeNumeric(byte[] data, int start, int count, List<int> codewords)
    {
        for (int i = start; i < start + count; i += 44)
        {
            int len = Math.Min(44, start + count - i);
            // The leading "1" keeps leading zeros in the value. Dividing by TextLatch divides by
            // 900; a trailing group "123" gives 1123, which becomes codewords 1 and 223.
            BigInteger value = BigInteger.Parse("1" + Encoding.ASCII.GetString(data, i, len));
            List<int> digits = [];
            for (; value > 0; value /= TextLatch)
            {
                digits.Add((int)(value % TextLatch));
            }

            digits.Reverse();
            codewords.AddRange(digits);
        }
    }

    private static void EncodeBytes(byte[] data, List<int> codewords)
    {
        codewords.Add(data.Length % 6 == 0 ? ByteLatchSix : ByteLatch);
        int i = 0;
        // Six bytes form a 48-bit value, and 900^5 is above 2^48, so five base-900 codewords, most
        // significant first, hold it.
        for (; i + 6 <= data.Length; i += 6)
        {
            long value = 0;
            for (int k = 0; k < 6; k++)
            {
                value = (value << 8) | data[i + k];
            }

            int[] codes = new int[5];
            for (int k = 4; k >= 0; k--)
            {
                codes[k] = (int)(value % 900);
                value /= 900;
            }

            codewords.AddRange(codes);
        }

        // The 0-5 remaining bytes are emitted one codeword each, with values 0-255.
        for (; i < data.Length; i++)
        {
            codewords.Add(data[i]);
        }
    }

    /// <summary>
    /// The recommended error correction level by the number of data
    /// codewords.
    /// </summary>
    private static int RecommendedLevel(int dataCodewords) => dataCodewords switch
    {
        <= 40 => 2,
        <= 160 => 3,
        <= 320 => 4,
        _ => 5,
    };

    private static Pdf417 Build(string text, List<int> data, Pdf417Options options)
    {
        if (options.RowHeight is < 2 or > 10)
        {
            throw new ArgumentOutOfRangeException(nameof(options), "RowHeight must be 2-10.");
        }

        // The + 1 counts the length descriptor.
        int level = options.ErrorCorrectionLevel ?? RecommendedLevel(data.Count + 1);
        if (level is < 0 or > 8)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options), "ErrorCorrectionLevel must be 0-8.");
        }

        // A null Columns matches neither bound and passes.
        if (options.Columns is < 1 or > 30)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options), "Columns must be 1-30.");
        }

        // The count is 2^(level+1): level 0 gives 2, level 2 gives 8 and level 8 gives 512.
        int errorCodewords = 2 << level;
        int capacity = data.Count + 1 + errorCodewords; // with the length descriptor
        if (capacity > 928)
        {
            throw new ArgumentException("The data does not fit into a PDF417 symbol.");
        }

        int columns = 0;
        int rows = 0;
        double bestRatio = double.MaxValue;

        // The columns are chosen for a width/height ratio near 2, with little
        // unused space.
        for (int cols = options.Columns ?? 1; cols <= (options.Columns ?? 30); cols++)
        {
            // Rows are the ceiling of capacity / cols, with a minimum of 3; capacity 29 with 3
            // columns gives 10 rows.
            int rws = Math.Max(3, (capacity + cols - 1) / cols);
            if (rws > 90 || (rws * cols) > 928)
            {
                continue;
            }

            // Width in modules (17 * cols + 69) is divided by height (rws * RowHeight) and halved,
            // so the log is 0 at a 2:1 shape; each unused slot adds 0.01. With capacity 29 and
            // RowHeight 3, cols 2 scores about 0.145 and cols 3 about 0.703, so 2 columns and 15
            // rows win.
            double ratio = Math.Abs(
                Math.Log(((17d * cols) + 69) / (rws * options.RowHeight) / 2)) +
                ((rws * cols - capacity) / 100d);
            // Strict comparison keeps the smaller column count on a tie.
            if (ratio < bestRatio)
            {
                bestRatio = ratio;
                columns = cols;
                rows = rws;
            }
        }

        if (columns == 0)
        {
            throw new ArgumentException(
                "The data does not fit into a PDF417 symbol with this number of columns.");
        }

        // Grid slots left after the error correction codewords, counting the length descriptor and
        // padding.
        int dataCodewords = (rows * columns) - errorCodewords;

        // The length descriptor: all data codewords used.
        List<int> all = new(rows * columns) { dataCodewords };
        all.AddRange(data);

        // Padded with text mode latches to the full length.
        while (all.Count < dataCodewords)
        {
            all.Add(TextLatch);
        }

        // The Reed-Solomon codewords cover the length descriptor, the data and the padding.
        all.AddRange(ErrorCorrection(all, errorCodewords));

        // Each codeword is 17 modules wide, plus the start, the stop and the
        // row indicators.
        int width = (17 * (columns + 4)) + 1;
        bool[,] modules = new bool[rows * options.RowHeight, width];

        for (int row = 0; row < rows; row++)
        {
            // The cluster decides which pattern table is used and how the row indicator values
            // rotate.
            int cluster = row % 3;
            // With 15 rows, 2 columns and level 2: row 0 has indicators 4 and 1, row 1 has 8 and
            // 4, and row 2 has 1 and 8.
            int left = (30 * (row / 3)) + cluster switch
            {
                0 => (rows - 1) / 3,
                1 => (level * 3) + ((rows - 1) % 3),
                _ => columns - 1,
            };
            int right = (30 * (row / 3)) + cluster switch
            {
                0 => columns - 1,
                1 => (rows - 1) / 3,
                _ => (level * 3) + ((rows - 1) % 3),
            };
            int[] patterns = Pdf417Patterns.Codewords[cluster];
            int position = 0;

            void Put(int pattern, int length)
            {
                // Writes the pattern most significant bit first, advancing one column per bit, and
                // fills every pixel line of the row for set bits.
                for (int bit = length - 1; bit >= 0; bit--)
                {
                    if (((pattern >> bit) & 1) != 0)
                    {
                        for (int r = 0; r < options.RowHeight; r++)
                        {
                            modules[(row * options.RowHeight) + r, position] = true;
                        }
                    }

                    position++;
                }
            }

            Put(StartPattern, 17);
            Put(patterns[left], 17); // left row indicator
            for (int column = 0; column < columns; column++)
            {
                // The codewords are laid out row-major, columns per row.
                Put(patterns[all[(row * columns) + column]], 17);
            }

            Put(patterns[right], 17); // right row indicator
            Put(StopPattern, 18);
        }

        return new Pdf417(text, modules, level, columns, rows);
    }

    /// <summary>
    /// The Reed-Solomon error correction codewords over the GF(929)
    /// generator polynomial, with the roots: the successive powers of 3.
    /// </summary>
    internal static int[] ErrorCorrection(List<int> data, int count)
    {
        // The generator polynomial: product of (x - 3^i), i = 1..count.
        int[] gen = new int[count + 1];
        // Each step multiplies the polynomial by (x - 3^i) mod 929. Iterating j downward keeps
        // gen[j - 1] at its old value, and adding 929 keeps the result non-negative.
        gen[0] = 1;
        int power = 1;
        for (int i = 1; i <= count; i++)
        {
            power = (power * 3) % 929;
            for (int j = i; j >= 0; j--)
            {
                gen[j] = (((j > 0 ? gen[j - 1] : 0) - (gen[j] * power) % 929) + 929) % 929;
            }
        }

        // Shift register holding the remainder of the data polynomial divided by the generator,
        // with the highest-degree term in the last slot.
        int[] lfsr = new int[count];
        foreach (int value in data)
        {
            int v = (value + lfsr[count - 1]) % 929;
            for (int j = count - 1; j >= 1; j--)
            {
                lfsr[j] = (lfsr[j - 1] + 929 - ((v * gen[j]) % 929)) % 929;
            }

            lfsr[0] = (929 - ((v * gen[0]) % 929)) % 929;
        }

        int[] result = new int[count];
        for (int i = count - 1; i >= 0; i--)
        {
            // The register is read in reverse order and each value is negated mod 929, with 0 kept
            // as 0.
            result[count - 1 - i] = lfsr[i] == 0 ? 0 : 929 - lfsr[i];
        }

        return result;
    }
}
