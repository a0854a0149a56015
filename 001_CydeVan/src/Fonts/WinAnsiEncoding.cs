/*
 * Maps between single-byte WinAnsi codes and Unicode characters through a 256-entry forward table
 * and a reverse dictionary derived from it; codes with no character hold '\0'.
 */
using System.Collections.Generic;

namespace CydeVan.Fonts;

/// <summary>PDF WinAnsiEncoding (Windows-1252) for the base-14 Standard fonts.</summary>
public static class WinAnsiEncoding
{
    private static readonly char[] Table = BuildTable();
    /// <summary>
    /// Must follow Table, since static initializers run in textual order and BuildReverse reads
    /// Table.
    /// </summary>
    private static readonly Dictionary<char, byte> Reverse = BuildReverse();

    private static char[] BuildTable()
    {
        var t = new char[256];
        for (int i = 0; i < 256; i++)
            t[i] = ((i >= 32 && i < 127) || i >= 160) ? (char)i : '\0';
        string high = "€\0‚ƒ„…†‡ˆ‰Š‹Œ\0Ž\0\0‘’“”•–—˜™š›œ\0žŸ";
        for (int i = 0; i < 32; i++) t[128 + i] = high[i];
        return t;
    }

    private static Dictionary<char, byte> BuildReverse()
    {
        var r = new Dictionary<char, byte>();
        // Scanning downward lets the lowest code win a repeated character, '\0' gaps are skipped,
        // and NBSP is then remapped from 160 to 32.
        for (int i = 255; i >= 32; i--)
            if (Table[i] != '\0') r[Table[i]] = (byte)i;
        r['\u00A0'] = 32; // NBSP ≡ space
        return r;
    }

    public static char ToUnicode(int code)
        => code is >= 0 and < 256 ? Table[code] : '\0';

    /// <summary>Reverse lookup; -1 if the character isn't in WinAnsi.</summary>
    public static int ToCode(char c)
        => Reverse.TryGetValue(c, out byte b) ? b : -1;
}
