namespace CydeVan.Text;

/// <summary>
/// The PDF standard single-byte encoding (PDF 32000-1, Annex D.2) for text strings.
/// Almost identical to ISO Latin-1 with a few extra glyphs
/// (and the euro sign at 0xA0 instead of the no-break space).
/// </summary>
public static class PdfDocEncoding
{
    /// <summary>
    /// Indexed directly by a byte value, so it must hold exactly 256 entries; built before
    /// FromUnicode, which reads it.
    /// </summary>
    private static readonly char[] ToUnicode = BuildTable();
    private static readonly Dictionary<char, byte> FromUnicode = BuildReverse();

    public static string GetString(ReadOnlySpan<byte> bytes)
    {
        var chars = new char[bytes.Length];
        // Every byte maps to some char, so decoding never fails; undefined codes come out as
        // U+FFFD.
        for (var i = 0; i < bytes.Length; i++) chars[i] = ToUnicode[bytes[i]];
        return new string(chars);
    }

    /// <summary>True if every char of <paramref name="text"/> is encodable in PDFDocEncoding.</summary>
    public static bool CanEncode(string text)
    {
        // An empty string is encodable and returns true.
        foreach (var c in text) if (!FromUnicode.ContainsKey(c)) return false;
        return true;
    }

    /// <summary>Encodes <paramref name="text"/> byte-wise; chars without a PDFDocEncoding code map to '?' (0x3F).</summary>
    public static byte[] GetBytes(string text)
    {
        // One byte per UTF-16 char, so a surrogate pair becomes two '?' bytes.
        var bytes = new byte[text.Length];
        for (var i = 0; i < text.Length; i++)
            bytes[i] = FromUnicode.TryGetValue(text[i], out var b) ? b : (byte)'?';
        return bytes;
    }

    private static char[] BuildTable()
    {
        var t = new char[256];
        for (var i = 0; i < 256; i++) t[i] = (char)i;   // 0x00–0x7F and 0xA1–0xFF mostly match Latin-1
        "˘ˇˆ˙˝˛˚˜".CopyTo(0, t, 0x18, 8);                                                                    // breve..tilde modifiers, 0x18–0x1F
        "•†‡…—–ƒ⁄‹›−‰„“”‘’‚™ﬁﬂŁŒŠŸŽıłœšž".CopyTo(0, t, 0x80, 31);                                            // 0x80–0x9E
        // Codes with no assigned glyph decode to the replacement character.
        t[0x9F] = '�';
        t[0xA0] = '€';
        t[0xAD] = '�';
        return t;
    }

    private static Dictionary<char, byte> BuildReverse()
    {
        var map = new Dictionary<char, byte>();
        // Walking downward lets the lowest code win when two codes share a char.
        for (var i = 255; i >= 0; i--)
        {
            var c = ToUnicode[i];
            // Skipping U+FFFD keeps CanEncode false for the replacement character instead of
            // mapping it to an undefined code.
            if (c != '\uFFFD') map[c] = (byte)i;
        }
        return map;
    }
}
