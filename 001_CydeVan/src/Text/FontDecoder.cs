/*
 * Decodes PDF show-text byte strings into Unicode text and advance widths for one font dictionary.
 * The constructor does all the setup. For Type0 fonts it reads the encoding CMap, the /DW and /W
 * widths, and whether an embedded TrueType cmap may supply Unicode. For simple fonts it fills two
 * 256-entry tables, one of Unicode strings and one of widths, from the base encoding, the built-in
 * Symbol or ZapfDingbats maps, Differences, and Widths or standard metrics. Decode walks the bytes
 * one code at a time, asks ToUnicode first and the tables second, and yields one DecodedGlyph per
 * code.
 */
using CydeVan.Fonts;
using CydeVan.Fonts.TrueType;
using CydeVan.Objects;

namespace CydeVan.Text;

/// <summary>One character (or composite word-spacing unit) of content-stream text. Spec §9.2/§9.6.</summary>
internal readonly record struct DecodedGlyph(int Code, string Text, double Width,
    bool IsSingleByteSpace, int Length = 1, int Cid = -1);

/// <summary>
/// Decodes show-text strings into Unicode and widths for one PDF font dictionary. Resolves simple
/// fonts (standard 14, symbolic, Type3) by §9.6.6.4 and composite fonts (Identity fonts with no ToUnicode
/// ask the CIDFont's embedded TrueType cmap — PDF 32000-1:2008§9.7.6.3).
/// </summary>
internal sealed class FontDecoder
{
    private readonly bool _composite;
    private readonly CMap _toUnicode;
    private readonly CMap _encodingCMap;       // maps string bytes to CIDs
    private readonly string?[] _simpleUnicode = new string?[256]; // per code 0-255 (§9.10.2 simple fonts)
    private readonly double[] _simpleWidths = new double[256];    // per code 0-255, in glyph space units
    private readonly Dictionary<int, double> _cidWidths = []; // §9.7.4.3
    private readonly double _defaultWidth;     // §9.7.4.3 /DW default 1000
    /// <summary>
    /// Converts glyph-space widths to text space. Type3 fonts replace it with FontMatrix[0], so a
    /// matrix of [0.01 0 0 0.01 0 0] makes a width of 50 advance 0.5. The composite path ignores
    /// this field and always scales by 0.001.
    /// </summary>
    private readonly double _widthScale = 0.001; // §9.2.4
    public bool HasKnownWidths { get; }        // false when simple-font widths fell back to a default
    private readonly bool _identityUnicodeFallback;        // CIDSystemInfo Ordering is Identity, UCS or absent
    private readonly PdfStream? _embeddedTrueType;         // §9.9 /FontFile2, parsed only on fallback

    public FontDecoder(PdfDictionary font)
    {
        // Only the last simple-font width branch clears this flag, and composite fonts return
        // before reaching it, so they always report true.
        HasKnownWidths = true;
        string subtype = font.GetName(PdfName.Subtype)?.Value ?? "";
        _composite = subtype == "Type0";

        // §9.6.3 ToUnicode CMap takes precedence over any encoding Differences.
        PdfStream toUnicodeStream = font.GetStream(PdfName.ToUnicode);
        if (toUnicodeStream is not null)
        {
            // On a parse failure _toUnicode stays null, and Decode then relies on the encoding
            // tables or the embedded-font fallback.
            try { _toUnicode = CMap.Parse(toUnicodeStream.GetBytes()); }
            catch (PdfException e)
            {
                DiagnosticContext.Warning("ToUnicodeDamaged",
                    $"The ToUnicode map of font {font.GetName(PdfName.BaseFont)?.Value ?? "(unnamed)"} cannot be read ({e.Message}).",
                    font);
            }
        }

        if (_composite)
        {
            // §9.7.5: /Encoding CMap maps string bytes → CIDs; Identity-H when absent.
            _encodingCMap = font.Get(PdfName.Encoding) is PdfStream eStream ? SafeParse(eStream) : CMap.Identity2Byte();
            // A CMap with no code spaces cannot split bytes into codes, so it is treated like a
            // missing /Encoding. SafeParse makes the same substitution for unreadable streams.
            if (!_encodingCMap.HasCodeSpaces) _encodingCMap = CMap.Identity2Byte();
            PdfDictionary descendant = font.GetArray(PdfName.DescendantFonts)?.GetDictionary(0);
            _defaultWidth = descendant?.GetDouble(PdfName.Get("DW"), 1000) ?? 1000;
            PdfArray w = descendant?.GetArray(PdfName.W);
            if (w is not null) ReadCidWidths(w);
            string ordering = descendant?.GetDictionary(PdfName.CIDSystemInfo)?.GetText(PdfName.Get("Ordering"));
            // Any other ordering disables FallbackUnicode, which then returns an empty string.
            _identityUnicodeFallback = ordering is null or "Identity" or "UCS";
            _embeddedTrueType = descendant?.GetDictionary(PdfName.FontDescriptor)
                ?.GetStream(PdfName.FontFile2);
            // Returning here leaves the 256-entry simple tables at null and zero; Decode never
            // reads them for composite fonts.
            return;
        }

        // Simple fonts never read this CMap; it is assigned only because the field is readonly.
        _encodingCMap = new CMap();
        if (subtype == "Type3")
        {
            var fontMatrix = font.GetArray(PdfName.Get("FontMatrix"));
            // Only a complete six-element matrix is used, and only its horizontal scale feeds
            // widths.
            if (fontMatrix is not null && fontMatrix.Count == 6)
                _widthScale = fontMatrix.GetDouble(0, 0);
        }
        string baseFont = font.GetName(PdfName.BaseFont)?.Value ?? "";
        // Strips a subset tag, so "ABCDEF+Helvetica" becomes "Helvetica" for the built-in and
        // standard-metrics checks.
        string baseNonSubsetted = baseFont.Contains('+') ? baseFont[(baseFont.IndexOf('+') + 1)..] : baseFont;
        PdfDictionary descriptor = font.GetDictionary(PdfName.FontDescriptor);
        // Flags value 4 is the Symbolic bit. A font without a descriptor counts as nonsymbolic.
        bool nonsymbolic = descriptor is not null ? (descriptor.GetInt(PdfName.Get("Flags"), 0) & 4) == 0 : true;

        // Encoding: name, or dictionary with BaseEncoding + Differences (§9.6.6.1).
        string baseEncoding = null;
        PdfArray differences = null;
        PdfObject encObj = font.Get(PdfName.Encoding);
        if (encObj is PdfName encodingName) baseEncoding = encodingName.Value;
        else if (encObj is PdfDictionary enc)
        {
            baseEncoding = enc.GetName(PdfName.BaseEncoding)?.Value;
            differences = enc.GetArray(PdfName.Differences);
        }

        // Symbol and ZapfDingbats fonts without an /Encoding use their own built-in codes instead
        // of a named encoding.
        bool useBuiltIn = baseEncoding is null
            && (baseNonSubsetted.StartsWith("Symbol", StringComparison.Ordinal)
                || baseNonSubsetted.StartsWith("ZapfDingbats", StringComparison.Ordinal));
        if (baseEncoding is null && subtype == "TrueType" && nonsymbolic) baseEncoding = "WinAnsiEncoding"; // §9.6.6.1
        for (int code = 0; code < 256; code++)
        {
            char c = useBuiltIn ? '\0' : GlyphNames.Decode(baseEncoding, code);
            // Identity fallback for fonts with no encoding: for example, code 65 becomes "A".
            // Codes below 32 stay unmapped.
            if (c == '\0' && nonsymbolic && baseEncoding is null && code >= 32) c = (char)code; // §9.10.2 fallback 4
            if (c != '\0') _simpleUnicode[code] = c.ToString();
        }
        // Codes for which ZapfDingbatsUnicode returns 0 keep whatever the loop above stored.
        if (useBuiltIn && baseNonSubsetted.StartsWith("ZapfDingbats", StringComparison.Ordinal))
            for (int code = 0; code < 256; code++)
            {
                int unicode = ZapfDingbatsUnicode(code); // Annex D
                if (unicode > 0) _simpleUnicode[code] = ((char)unicode).ToString();
            }
        else if (useBuiltIn && StandardFontMetrics.GetGlyphBoxes("Symbol") is { } symbol)
            for (int code = 0; code < 256; code++)
                if (symbol.BuiltIn[code] is { } name && GlyphNames.ToUnicode(name) is { } text) _simpleUnicode[code] = text;

        // A number sets the current code, and each following name fills that code and advances it.
        // For example, [39 /quoteright /parenleft] sets codes 39 and 40. An unknown glyph name
        // keeps the previous entry. An out-of-range code is skipped but still counted.
        if (differences is not null)
        {
            int code = 0;
            foreach (PdfObject item in differences)
            {
                PdfObject o = item.Resolve();
                if (o is PdfNumber n) { code = n.IntValue; continue; }
                if (o is not PdfName gn) continue;
                if (code >= 0 && code < 256)
                    _simpleUnicode[code] = GlyphNames.ToUnicode(gn.Value) ?? _simpleUnicode[code];
                code++;
            }
        }

        double missingWidth = descriptor?.GetDouble(PdfName.Get("MissingWidth"), 0) ?? 0;
        PdfArray widths = font.GetArray(PdfName.Widths);
        if (widths is not null)
        {
            // Widths[0] belongs to FirstChar. With FirstChar 32, code 65 reads Widths[33], and
            // codes outside the array get MissingWidth.
            int first = font.GetInt(PdfName.FirstChar, 0);
            for (int code = 0; code < 256; code++)
            {
                int index = code - first;
                _simpleWidths[code] = index >= 0 && index < widths.Count ? widths.GetDouble(index, 0) : missingWidth;
            }
        }
        else if (StandardFontMetrics.IsStandardFont(StandardName(baseNonSubsetted)))
        {
            var std = StandardFontMetrics.Get(StandardName(baseNonSubsetted));
            for (int code = 0; code < 256; code++)
            {
                // Standard-font metrics are looked up by the WinAnsi code of the decoded
                // character. A multi-character, unmapped or control result falls back to 500.
                int widthCode = _simpleUnicode[code] is { Length: 1 } text ? WinAnsiEncoding.ToCode(text[0]) : -1;
                if (std.Symbolic) widthCode = code; // symbolic fonts look up char codes directly
                _simpleWidths[code] = widthCode >= 32 ? StandardFontMetrics.GetWidth(std, widthCode) : 500;
            }
        }
        else
        {
            // No width source was found, so every code gets MissingWidth when it is positive and
            // 500 otherwise.
            Array.Fill(_simpleWidths, missingWidth > 0 ? missingWidth : 500);
            HasKnownWidths = false;
        }
    }

    /// <summary>ZapfDingbats code → Unicode per PDF 32000-1:2008 Annex D.</summary>
    internal static int ZapfDingbatsUnicode(int code) => code switch
    {
        32 => 0x0020,
        37 => 0x260E, 42 => 0x261B, 43 => 0x261E, 72 => 0x2605, 108 => 0x25CF, 110 => 0x25A0,
        115 => 0x25B2, 116 => 0x25BC, 117 => 0x25C6, 119 => 0x25D7,
        >= 33 and <= 126 => 0x2700 + code - 32, >= 128 and <= 141 => 0x2768 + code - 128,
        >= 161 and <= 167 => 0x2761 + code - 161,
        168 => 0x2663, 169 => 0x2666, 170 => 0x2665, 171 => 0x2660,
        >= 172 and <= 181 => 0x2460 + code - 172, >= 182 and <= 212 => 0x2776 + code - 182,
        213 => 0x2192, 214 => 0x2194, 215 => 0x2195, >= 216 and <= 239 => 0x2798 + code - 216, >= 241 and <= 254 => 0x27B1 + code - 241,
        _ => 0
    };

    /// <summary>
    /// Unlike a damaged ToUnicode stream, a damaged encoding CMap raises no warning and silently
    /// becomes Identity two-byte.
    /// </summary>
    private static CMap SafeParse(PdfStream s)
    {
        try { return CMap.Parse(s.GetBytes()); } catch (PdfException) { return CMap.Identity2Byte(); }
    }

    private static string StandardName(string name) => StandardFontMetrics.CanonicalName(name);

    /// <summary>
    /// Reads both /W forms: "c [w1 w2 ...]" assigns consecutive CIDs, and "cfirst clast w" gives
    /// one width to a range. For example, [1 [500 600] 10 20 300] sets CID 1 = 500, CID 2 = 600 and
    /// CIDs 10–20 = 300. Later entries overwrite earlier ones, and an incomplete trailing entry
    /// ends the scan.
    /// </summary>
    private void ReadCidWidths(PdfArray w)
    {
        int i = 0;
        while (i < w.Count)
        {
            int start = w.GetInt(i, 0);
            if (i + 1 < w.Count && w.Get(i + 1) is PdfArray list)
            {
                for (int j = 0; j < list.Count; j++) _cidWidths[start + j] = list.GetDouble(j, 0);
                i += 2;
            }
            else if (i + 2 < w.Count)
            {
                int end = w.GetInt(i + 1, 0);
                double width = w.GetDouble(i + 2, 0);
                // The 65536 cap bounds the loop when clast is far above cfirst.
                for (int cid = start; cid <= end && cid - start < 65536; cid++) _cidWidths[cid] = width;
                i += 3;
            }
            else break;
        }
    }

    // For Identity-H fonts with no ToUnicode, reverse-map the embedded cmap (§9.7.6.3 GID → Unicode).
    private Dictionary<int, string> _glyphToUnicode;
    /// <summary>
    /// Uses the CID directly as a glyph id in the embedded font's reversed cmap.
    /// </summary>
    private string FallbackUnicode(int cid)
    {
        if (!_identityUnicodeFallback || _embeddedTrueType is null) return "";
        // The map is built on first use and cached. A parse error leaves it empty, and the parse
        // is not retried.
        if (_glyphToUnicode is null)
        {
            _glyphToUnicode = [];
            try
            {
                var tt = new TrueTypeFont(_embeddedTrueType.GetBytes());
                // Only code points from 0x20 upward that are not surrogates are accepted. TryAdd
                // keeps the first Unicode value seen for each glyph id.
                foreach (var (unicode, gid) in tt.CharacterMap)
                    if (unicode is (>= 0x20 and < 0xD800) or (>= 0xE000 and <= 0x10FFFF))
                        _glyphToUnicode.TryAdd(gid, char.ConvertFromUtf32(unicode));
            }
            catch (Exception e) when (e is PdfException or ArgumentException or IndexOutOfRangeException) { }
        }
        return _glyphToUnicode.TryGetValue(cid, out string s) ? s : "";
    }

    /// <summary>Word-spacing width for Tw handling (§9.3.3). Prefers the real space glyph width when present.</summary>
    public double SpaceWidth
    {
        get
        {
            // Uses the code-32 width only when it is positive and code 32 actually decodes to a
            // space.
            if (!_composite && _simpleWidths[32] > 0 && (_toUnicode?.GetUnicode(32) ?? _simpleUnicode[32]) == " ")
                return _simpleWidths[32] * _widthScale;
            // For composite fonts the space is assumed to be CID 3. Its width is used only if
            // ToUnicode maps code 3 to a space; otherwise the result is 0.25 text-space units.
            return _composite && _cidWidths.TryGetValue(3, out double width) && _toUnicode?.GetUnicode(3) == " "
                ? width * 0.001
                : 0.25; // §9.3.3 "typically about 0.25 unit"
        }
    }

    /// <summary>Decodes a show-text string per the current font (§9.2.3, §9.6.6.4, §9.7.6).</summary>
    public IEnumerable<DecodedGlyph> Decode(byte[] bytes)
    {
        int pos = 0;
        while (pos < bytes.Length)
        {
            if (_composite)
            {
                // ReadCode advances pos past however many bytes the code space defines and reports
                // that count.
                int code = _encodingCMap.ReadCode(bytes, ref pos, out int codeLength);
                int cid = _encodingCMap.GetCid(code);
                string unicode = _toUnicode?.GetUnicode(code) ?? FallbackUnicode(cid);
                double width = _cidWidths.TryGetValue(cid, out double w) ? w : _defaultWidth;
                // Word spacing applies only to a one-byte code 32, so two-byte code 0x0020 is not
                // flagged. Length is at least 1, so every glyph consumes some input.
                yield return new(code, unicode, width * 0.001, codeLength == 1 && code == 32, Math.Max(1, codeLength), cid);
            }
            else
            {
                int code = bytes[pos++];
                string unicode = _toUnicode?.GetUnicode(code);
                if (unicode is null) unicode = _simpleUnicode[code] ?? "";
                // Simple fonts always consume one byte per glyph, and any byte value is a valid
                // index into the 256-entry tables.
                yield return new(code, unicode, _simpleWidths[code] * _widthScale, code == 32, 1);
            }
        }
    }
}
