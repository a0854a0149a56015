namespace CydeVan.Barcodes;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The Interleaved 2 of 5 symbology: pairs of digits in the bars and the
/// spaces, usually of an even length, optionally with a modulo 10 check digit.
/// </summary>
public sealed class Interleaved2Of5 : LinearBarcode
{
    /// <summary>
    /// The five element widths of each digit, "w" is wide, "n" is narrow,
    /// the bars and the spaces alternate.
    /// </summary>
    private static readonly string[] Patterns =
    [
        "nnwwn", "wnnnw", "nwnnw", "wwnnn", "nnwnw",
        "wnwnn", "nwwnn", "nnnww", "wnnwn", "nwnwn",
    ];

    private Interleaved2Of5(string text, bool[] modules)
        : base(text, modules, 10)
    {
    }

    /// <summary>Creates an Interleaved 2 of 5 barcode.</summary>
    public static Interleaved2Of5 Create(string digits, bool addCheckDigit = false)
    {
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("Only digits are allowed.", nameof(digits));
        }

        // The check digit uses the same weights as EAN: 3 for the digit nearest the check, then
        // alternating.
        string data = addCheckDigit
            ? digits + Ean.CheckDigit(digits).ToString()
            : digits;

        // An odd number of digits gets a leading zero, as the digits are
        // encoded in pairs.
        if (data.Length % 2 == 1)
        {
            data = "0" + data;
        }

        // The start pattern: narrow bar, narrow space, narrow bar, narrow space.
        List<int> widths = [1, 1, 1, 1];
        for (int i = 0; i < data.Length; i += 2)
        {
            // In each pair, the first digit sets the five bar widths and the second sets the five
            // space widths.
            string bars = Patterns[data[i] - '0'];
            string spaces = Patterns[data[i + 1] - '0'];
            for (int e = 0; e < 5; e++)
            {
                widths.Add(bars[e] == 'w' ? 3 : 1);
                widths.Add(spaces[e] == 'w' ? 3 : 1);
            }
        }

        // The stop pattern: wide bar, narrow space, narrow bar.
        widths.AddRange([3, 1, 1]);

        List<bool> modules = [];
        AppendWidths(modules, widths, true);
        // The stored text includes any padding zero and check digit.
        return new Interleaved2Of5(data, [.. modules]);
    }
}
