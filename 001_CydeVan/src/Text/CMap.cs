/*
 * Turns CMap stream bytes into lookup tables that map character codes to Unicode text and to CIDs,
 * and splits string bytes into codes. Parse walks the lexer tokens and buffers the operands found
 * between a begin keyword and an end keyword, then hands that buffer to Apply, which fills the
 * table for that section. ReadCode, GetUnicode and GetCid only read the tables afterwards.
 * _entries is shared by every bfrange section, so the entry limit applies to the whole stream, not
 * to each section.
 */
using CydeVan.Fonts;
using CydeVan.IO;

namespace CydeVan.Text;

/// <summary>
/// A small, tolerant ToUnicode/CMap reader. Every real-world generator has its own subset of the
/// PostScript machinery, and most of it is copy/paste with the same defects; this handles the useful
/// part: codespacerange (variable byte widths), bfchar, bfrange, cidchar, and cidrange.
/// </summary>
internal sealed class CMap
{
    /// <summary>
    /// Running count of codes covered by bfrange ranges across all sections; no other section adds
    /// to it, and it is never reset.
    /// </summary>
    private long _entries;
    /// <summary>
    /// Lo and Hi always have equal length, which is what ReadCode relies on when comparing bytes
    /// one by one.
    /// </summary>
    private readonly List<(byte[] Lo, byte[] Hi)> _codeSpaces = [];
    private readonly Dictionary<int, string> _unicode = [];
    /// <summary>
    /// Offset is the CID assigned to Lo; later codes in the range count up from it.
    /// </summary>
    private readonly List<(int Lo, int Hi, int Offset)> _cidRanges = [];
    private readonly Dictionary<int, int> _cids = [];

    public bool HasCodeSpaces => _codeSpaces.Count > 0;
    public bool HasCidMappings => _cids.Count > 0 || _cidRanges.Count > 0;

    public static CMap Identity2Byte()
    {
        // One two-byte codespace from 0000 to FFFF and no mappings, so ReadCode takes two bytes
        // per code and GetCid returns each code unchanged.
        return new CMap { _codeSpaces = { (new byte[] { 0, 0 }, new byte[] { 0xFF, 0xFF }) } };
    }

    public string? GetUnicode(int code) => _unicode.TryGetValue(code, out var s) ? s : null;

    public int GetCid(int code)
    {
        // Single mappings win over ranges, and ranges are tried in insertion order. Example: range
        // <0010><0020> 100 gives code 0x15 the CID 100 + 5 = 105. An unmapped code is returned as
        // its own CID.
        if (_cids.TryGetValue(code, out var c)) return c;
        foreach (var r in _cidRanges)
            if (code >= r.Lo && code <= r.Hi) return r.Offset + (code - r.Lo);
        return code;
    }

    /// <summary>Reads the next character code from a string's bytes using the codespace ranges.</summary>
    public int ReadCode(byte[] bytes, ref int pos, out int length)
    {
        // With no codespaces each byte is a code, so pos must be inside bytes.
        if (_codeSpaces.Count == 0) { length = 1; return bytes[pos++]; }

        var code = 0;
        // Lengths 1 to 4 are tried, and the code grows big-endian by one byte each time. Each byte
        // is checked against its own bounds. Example: for codespace <8140><9FFC> and bytes 81 40,
        // no one-byte range exists, and at length 2 both bytes fall in range, so the code is
        // 0x8140 with length 2.
        for (var len = 1; len <= 4 && pos + len <= bytes.Length; len++)
        {
            code = (code << 8) | bytes[pos + len - 1];
            foreach (var (lo, hi) in _codeSpaces)
            {
                if (lo.Length != len) continue;
                var inRange = true;
                for (var i = 0; i < len; i++)
                    if (bytes[pos + i] < lo[i] || bytes[pos + i] > hi[i]) { inRange = false; break; }
                if (inRange)
                {
                    pos += len;
                    length = len;
                    return code;
                }
            }
        }

        // No codespace range matched: consume as many bytes as the shortest codespace range.
        var n = Math.Max(1, _codeSpaces.Min(r => r.Lo.Length));
        n = Math.Min(n, bytes.Length - pos);
        code = 0;
        for (var i = 0; i < n; i++) code = (code << 8) | bytes[pos + i];
        pos += n;
        length = n;
        return code;
    }

    public static CMap Parse(byte[] data)
    {
        var cmap = new CMap();
        var lexer = new PdfLexer(data);
        // Strings and hex strings are both stored as HexString with their raw bytes.
        var tokens = new List<(TokenKind Kind, string Text, byte[] Bytes, long IntValue)>();
        string? section = null;

        while (lexer.Next())
        {
            if (lexer.Kind == TokenKind.Keyword)
            {
                switch (lexer.Text)
                {
                    // A begin keyword discards the buffer, so a section with no end keyword is
                    // never applied.
                    case "begincodespacerange" or "beginbfchar" or "beginbfrange" or "begincidchar" or "begincidrange":
                        section = lexer.Text;
                        tokens.Clear();
                        continue;
                    case "endcodespacerange" or "endbfchar" or "endbfrange" or "endcidchar" or "endcidrange":
                        // Apply receives the begin keyword, so any end keyword closes whichever
                        // section is open.
                        if (section != null) cmap.Apply(section, tokens);
                        section = null;
                        continue;
                }
            }

            // Operands outside a section, such as the count before a begin keyword, are dropped,
            // and so are token kinds not listed below.
            if (section == null) continue;
            switch (lexer.Kind)
            {
                case TokenKind.String:
                case TokenKind.HexString:
                    tokens.Add((TokenKind.HexString, "", lexer.Bytes, 0L));
                    break;
                case TokenKind.Integer:
                    tokens.Add((TokenKind.Integer, "", Array.Empty<byte>(), lexer.IntValue));
                    break;
                case TokenKind.ArrayStart:
                case TokenKind.ArrayEnd:
                    tokens.Add((lexer.Kind, "", Array.Empty<byte>(), 0L));
                    break;
                case TokenKind.Name:
                    // Needed for character-name targets in bfchar.
                    tokens.Add((TokenKind.Name, lexer.Text, Array.Empty<byte>(), 0L));
                    break;
            }
        }

        return cmap;
    }

    /// <summary>
    /// Big-endian value of at most the first four bytes; an empty array gives 0. Example:
    /// &lt;0102&gt; gives 258.
    /// </summary>
    private static int ToInt(byte[] b)
    {
        var v = 0;
        foreach (var x in b.Take(4)) v = (v << 8) | x;
        return v;
    }

    /// <summary>
    /// A single byte becomes the char with that value; otherwise the bytes are read as UTF-16BE and
    /// any odd trailing byte is dropped.
    /// </summary>
    private static string Utf16(byte[] b)
    {
        if (b.Length == 1) return ((char)b[0]).ToString();
        return System.Text.Encoding.BigEndianUnicode.GetString(b, 0, b.Length - (b.Length % 2));
    }

    private void Apply(string section, List<(TokenKind Kind, string Text, byte[] Bytes, long IntValue)> t)
    {
        var i = 0;
        switch (section)
        {
            case "begincodespacerange":
                // Pairs that are not two strings of equal length are skipped two tokens at a time.
                for (; i + 1 < t.Count; i += 2)
                    if (t[i].Kind == TokenKind.HexString && t[i + 1].Kind == TokenKind.HexString &&
                        t[i].Bytes.Length == t[i + 1].Bytes.Length)
                        _codeSpaces.Add((t[i].Bytes, t[i + 1].Bytes));
                break;
            case "beginbfchar":
                for (; i + 1 < t.Count; i += 2)
                    if (t[i].Kind == TokenKind.HexString)
                    {
                        var next = t[i + 1];
                        var target = next.Kind switch
                        {
                            TokenKind.HexString => Utf16(next.Bytes),
                            TokenKind.Name => GlyphNames.ToUnicode(next.Text),
                            _ => null
                        };
                        // A later entry for the same code overwrites an earlier one; a null target
                        // leaves the map unchanged.
                        if (target != null) _unicode[ToInt(t[i].Bytes)] = target;
                    }
                break;
            case "beginbfrange":
                // Each range needs three tokens; a non-string start moves on by one token to find
                // the next pair.
                while (i + 2 < t.Count)
                {
                    if (t[i].Kind != TokenKind.HexString || t[i + 1].Kind != TokenKind.HexString)
                    {
                        i++;
                        continue;
                    }

                    var lo = ToInt(t[i].Bytes);
                    var hi = ToInt(t[i + 1].Bytes);
                    // Some generators emit 0000-FFFF with a start of <0000>: cap ranges sensibly.
                    if (hi - lo > 0xFFFF) hi = lo + 0xFFFF;
                    // A reversed range (hi < lo) still counts as one entry.
                    _entries += Math.Max(1, hi - lo + 1);
                    // Past the limit, the rest of this section is skipped; because the count
                    // persists, every later bfrange section also stops at its first range.
                    if (_entries > PdfLimits.Current.MaxCMapEntries) return;

                    if (t[i + 2].Kind == TokenKind.ArrayStart)
                    {
                        var j = i + 3;
                        var code = lo;
                        // Array elements map to consecutive codes, and a non-string element still
                        // uses up a code; elements beyond hi are ignored.
                        for (; j < t.Count && t[j].Kind != TokenKind.ArrayEnd; j++)
                        {
                            if (t[j].Kind == TokenKind.HexString && code <= hi) _unicode[code] = Utf16(t[j].Bytes);
                            code++;
                        }
                        i = j + 1;
                    }
                    else
                    {
                        // An integer or name in this position has empty Bytes, so its range maps
                        // nothing but still takes three tokens.
                        var baseStr = t[i + 2].Bytes;
                        if (baseStr.Length > 0)
                        {
                            for (var c = lo; c <= hi; c++)
                            {
                                var bytes = (byte[])baseStr.Clone();
                                // Increment the final UTF-16 code unit (the common case), carrying upwards.
                                for (int k = c - lo, idx = bytes.Length - 1; idx >= 0 && k > 0; idx--)
                                {
                                    var sum = bytes[idx] + k;
                                    bytes[idx] = (byte)sum;
                                    k = sum >> 8;
                                }
                                _unicode[c] = Utf16(bytes);
                            }
                        }
                        i += 3;
                    }
                }
                break;
            case "begincidchar":
                for (; i + 1 < t.Count; i += 2)
                    if (t[i].Kind == TokenKind.HexString && t[i + 1].Kind == TokenKind.Integer)
                        _cids[ToInt(t[i].Bytes)] = (int)t[i + 1].IntValue;
                break;
            case "begincidrange":
                for (; i + 2 < t.Count; i += 3)
                    if (t[i].Kind == TokenKind.HexString && t[i + 1].Kind == TokenKind.HexString &&
                        t[i + 2].Kind == TokenKind.Integer)
                        _cidRanges.Add((ToInt(t[i].Bytes), ToInt(t[i + 1].Bytes), (int)t[i + 2].IntValue));
                break;
        }
    }
}
