namespace CydeVan.Barcodes;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The Code 39 discrete symbology: digits, upper-case Latin letters and a few
/// special characters, every character is three wide and six narrow bars and
/// spaces.
/// </summary>
public sealed class Code39 : LinearBarcode
{
    /// <summary>The characters encodable in Code 39.</summary>
    private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

    /// <summary>The start / stop character, "*".</summary>
    private const int Asterisk = 0b_010_01_01_00;

    /// <summary>The widths of the nine elements of each character.</summary>
    private static readonly int[] Encodings =
    [
        0b_000110100, 0b_100100001, 0b_001100001, 0b_101100000, 0b_000110001,
        0b_100110000, 0b_001110000, 0b_000100101, 0b_100100100, 0b_001100100,
        0b_100001001, 0b_001001001, 0b_101001000, 0b_000011001,
        0b_100011000, 0b_001011000, 0b_000001101, 0b_100001100,
        0b_001001100, 0b_000011100, 0b_100000011, 0b_001000011,
        0b_101000010, 0b_000010011, 0b_100010010, 0b_001010010,
        0b_000000111, 0b_100000110, 0b_001000110, 0b_000010110,
        0b_110000001, 0b_011000001, 0b_111000000, 0b_010010001,
        0b_110010000, 0b_011010000, 0b_010000101, 0b_110000100,
        0b_011000100, 0b_010101000, 0b_010100010, 0b_010001010,
        0b_000101010,
    ];

    /// <summary>
    /// Code 39 always uses a quiet zone of 10 narrow modules.
    /// </summary>
    private Code39(string text, bool[] modules, string humanReadable)
        : base(text, modules, 10, humanReadable)
    {
    }

    /// <summary>
    /// Creates a Code 39 barcode. The letters should be upper-case.
    /// </summary>
    /// <param name="text">The text to encode.</param>
    /// <param name="addCheckCharacter">
    /// True to add the modulo 43 check character.
    /// </param>
    public static Code39 Create(string text, bool addCheckCharacter = false)
    {
        ArgumentNullException.ThrowIfNull(text);
        // FirstOrDefault returns '\0' when every character is valid. '\0' is never in the
        // alphabet, so it cannot be mistaken for a valid character.
        char bad = text.FirstOrDefault(c => !Alphabet.Contains(c));
        if (bad != '\0')
        {
            throw new ArgumentException(
                $"Code 39 cannot encode '{bad}' (use upper-case letters).", nameof(text));
        }

        string data = text;
        if (addCheckCharacter)
        {
            // The check character is the sum of the alphabet indices, modulo 43. Example: "AB"
            // gives 10 + 11 = 21, which is 'L'.
            char check = Alphabet[text.Sum(c => Alphabet.IndexOf(c)) % 43];
            data = text + check;
        }

        List<bool> modules = [];
        AppendChar(modules, Asterisk);
        foreach (char c in data)
        {
            AppendChar(modules, Encodings[Alphabet.IndexOf(c)]);
        }

        AppendChar(modules, Asterisk, last: true);
        // The human-readable text includes the check character but leaves out the asterisks.
        return new Code39(text, [.. modules], data);
    }

    private static void AppendChar(List<bool> modules, int encoding, bool last = false)
    {
        List<int> widths = [];
        // Bit 8 is the first element. The bits alternate bar and space, and a set bit means a wide
        // element of 3 modules.
        for (int b = 8; b >= 0; b--)
        {
            widths.Add(((encoding >> b) & 1) != 0 ? 3 : 1);
        }

        if (!last)
        {
            // A narrow gap separates characters. None follows the stop character, so the symbol
            // ends on a bar.
            widths.Add(1);
        }

        AppendWidths(modules, widths, true);
    }
}
