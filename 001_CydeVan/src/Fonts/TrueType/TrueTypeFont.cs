/*
 * Parses a TrueType or OpenType font held in a byte array, or one face of a collection, into
 * metrics, names and a code point to glyph id map. The constructor reads the table directory into
 * a tag-to-range dictionary, then runs the table readers in a fixed order because later readers
 * use earlier results: hmtx needs the hhea metric count and the maxp glyph count, OS/2 falls back
 * on the hhea ascender, and the cmap readers check glyph ids against NumGlyphs. GSUB/GPOS layout
 * and legacy kerning are built only on first access. Every integer is read big-endian through U16,
 * S16 and U32.
 */
using System.Buffers.Binary;
using System.Text;

namespace CydeVan.Fonts.TrueType;

/// <summary>Minimal TrueType/OpenType (glyf-based) reader: metrics, cmap and glyph data for subsetting.</summary>
internal sealed class TrueTypeFont
{
    private readonly byte[] _data;
    private readonly Dictionary<string, (int Offset, int Length)> _tables = new(StringComparer.Ordinal);
    private ushort[] _advanceWidths = [];
    private readonly Dictionary<int, int> _cmap = new();
    private OpenTypeLayout? _gsub, _gpos;
    private bool _layoutLoaded;
    private KerningTable? _legacyKerning;
    private int _numberOfHMetrics;

    /// <summary>
    /// collectionIndex only matters for a "ttcf" collection, where the 32-bit entry at 12 + 4 *
    /// index gives the start of that face's own table directory; table offsets in a collection are
    /// counted from the start of the whole file, so the ranges read below need no rebasing.
    /// </summary>
    public TrueTypeFont(byte[] data, int collectionIndex = 0)
    {
        _data = data;
        var pos = 0;
        if (Tag(0) == "ttcf")
        {
            var count = (int)U32(8);
            if (collectionIndex < 0 || collectionIndex >= count) throw new PdfException("Invalid font index in TrueType collection.");
            pos = (int)U32(12 + 4 * collectionIndex);
        }
        // 0x00010000 and "true" mark TrueType outlines and "OTTO" marks CFF outlines; anything
        // else is rejected before any table is read.
        if (U32(pos) != 0x00010000 && Tag(pos) != "OTTO" && Tag(pos) != "true") throw new PdfException("Unsupported font format (expected TrueType or OpenType).");
        int numTables = U16(pos + 4);
        for (int i = 0; i < numTables; i++)
        {
            // The directory has a 12-byte header followed by 16-byte records (tag, checksum,
            // offset, length); the checksum is not read, and a repeated tag overwrites the earlier
            // entry.
            var rec = pos + 12 + 16 * i;
            _tables[Tag(rec)] = ((int)U32(rec + 8), (int)U32(rec + 12));
        }
        IsCff = _tables.ContainsKey("CFF ") || _tables.ContainsKey("CFF2");
        // The order is required: hmtx uses hhea's metric count and maxp's NumGlyphs, OS/2 derives
        // cap and x heights from hhea's ascender, and the cmap readers drop glyph ids at or beyond
        // NumGlyphs.
        ReadHead(); ReadHhea(); ReadMaxp(); ReadHmtx(); ReadOs2(); ReadPost(); ReadName(); ReadCmap();
    }

    public int UnitsPerEm { get; private set; } = 1000;
    public int WeightClass { get; private set; } = 400;
    public string PostScriptName { get; private set; } = "Font";
    public string FamilyName { get; private set; } = "";
    public bool IsCff { get; }

    public int FsType { get; private set; }
    public double ItalicAngle { get; private set; }
    public bool IsFixedPitch { get; private set; }
    public short UnderlinePosition { get; private set; }
    public short UnderlineThickness { get; private set; }

    public byte[] Data => _data;
    public short XMin { get; private set; }
    public short YMin { get; private set; }
    public short XMax { get; private set; }
    public short YMax { get; private set; }
    public int MacStyle { get; private set; }
    public int IndexToLocFormat { get; private set; }
    public short Ascender { get; private set; }
    public short Descender { get; private set; }
    public short LineGap { get; private set; }
    public short CapHeight { get; private set; }
    public short XHeight { get; private set; }
    public int NumGlyphs { get; private set; }
    /// <summary>
    /// Only the low four usage-permission bits are tested, and value 2 means restricted embedding;
    /// for example fsType 0x0202 gives 2 and counts as restricted, while 0x0008 does not.
    /// </summary>
    public bool IsEmbeddingRestricted => (FsType & 0x0F) == 0x0002;
    public bool IsSymbolic { get; private set; }

    public bool HasTable(string tag) => _tables.ContainsKey(tag);
    /// <summary>
    /// Returns an empty span both when the tag is absent and when its recorded range runs past the
    /// end of the data, so callers cannot tell the two cases apart.
    /// </summary>
    public ReadOnlySpan<byte> GetTable(string tag) => _tables.TryGetValue(tag, out var t) && t.Offset + t.Length <= _data.Length
        ? _data.AsSpan(t.Offset, t.Length) : ReadOnlySpan<byte>.Empty;
    public IEnumerable<string> TableTags => _tables.Keys;

    /// <summary>
    /// Symbol fonts (cmap 3,0) usually place single-byte codes in the U+F000 private range, so a
    /// code below 0x100 such as 0x41 is retried as 0xF041; an unmapped code yields glyph 0,
    /// .notdef.
    /// </summary>
    public int GetGlyphId(int codePoint)
    {
        if (_cmap.TryGetValue(codePoint, out var gid)) return gid;
        if (IsSymbolic && codePoint < 0x100 && _cmap.TryGetValue(0xF000 + codePoint, out gid)) return gid;
        return 0;
    }

    public IReadOnlyDictionary<int, int> CharacterMap => _cmap;
    public OpenTypeLayout Gsub { get { LoadLayout(); return _gsub!; } }
    public OpenTypeLayout Gpos { get { LoadLayout(); return _gpos!; } }
    public KerningTable LegacyKerning => _legacyKerning ??= KerningTable.Load(this);

    /// <summary>
    /// The flag is checked again inside the lock so two threads racing on first access load the
    /// tables once, and it is set only after both tables are assigned.
    /// </summary>
    private void LoadLayout()
    {
        if (_layoutLoaded) return;
        lock (_cmap)
        {
            if (_layoutLoaded) return;
            _gsub = OpenTypeLayout.Load(this, false);
            _gpos = OpenTypeLayout.Load(this, true);
            _layoutLoaded = true;
        }
    }
    /// <summary>
    /// Glyph ids past the end of the array take the last advance; without hmtx every glyph is given
    /// half an em, e.g. 1024 when UnitsPerEm is 2048.
    /// </summary>
    public int GetAdvanceWidth(int glyphId) => _advanceWidths.Length == 0 ? UnitsPerEm / 2
        : _advanceWidths[glyphId >= _advanceWidths.Length ? ^1 : glyphId];
    /// <summary>
    /// Rescales to a 1000-unit em, e.g. an advance of 1024 in a 2048-unit font becomes 500.
    /// </summary>
    public double ToPdfUnits(double fontUnits) => fontUnits * 1000d / UnitsPerEm;

    private void ReadHead()
    {
        var o = Offset("head");
        if (o < 0) throw new PdfException("Font has no head table.");
        // Clamped to at least 16 so ToPdfUnits never divides by zero or by a tiny value.
        UnitsPerEm = Math.Max((int)U16(o + 18), 16);
        XMin = S16(o + 36); YMin = S16(o + 38); XMax = S16(o + 40); YMax = S16(o + 42);
        MacStyle = U16(o + 44);
        // 0 means loca holds 16-bit offsets divided by two and 1 means 32-bit offsets; the
        // subsetter reads this value to decode loca.
        IndexToLocFormat = S16(o + 50);
    }

    private void ReadHhea()
    {
        var o = Offset("hhea");
        if (o < 0) return;
        Ascender = S16(o + 4); Descender = S16(o + 6); LineGap = S16(o + 8);
        _numberOfHMetrics = U16(o + 34);
    }

    private void ReadMaxp()
    {
        var o = Offset("maxp");
        NumGlyphs = o >= 0 ? U16(o + 4) : 0;
    }

    /// <summary>
    /// hmtx holds numberOfHMetrics 4-byte (advance, left side bearing) pairs, and later glyphs
    /// repeat the last advance; for example with 5 glyphs and 3 metrics the widths are a0, a1, a2,
    /// a2, a2. A pair that would run past the data also keeps the previous width.
    /// </summary>
    private void ReadHmtx()
    {
        var o = Offset("hmtx");
        if (o < 0 || _numberOfHMetrics == 0) return;
        var total = Math.Max(NumGlyphs, _numberOfHMetrics);
        _advanceWidths = new ushort[total];
        ushort last = 0;
        for (int gid = 0; gid < total; gid++)
        {
            if (gid < _numberOfHMetrics && o + 4 * gid + 2 <= _data.Length) last = U16(o + 4 * gid);
            _advanceWidths[gid] = last;
        }
    }

    private void ReadOs2()
    {
        var o = Offset("OS/2");
        // These estimates from the hhea ascender stand unless OS/2 version 2 or later supplies
        // real values; an ascender of 800 gives CapHeight 560 and XHeight 400.
        CapHeight = (short)(Ascender * 0.7); XHeight = (short)(Ascender * 0.5);
        if (o < 0) return;
        ushort version = U16(o);
        WeightClass = U16(o + 4);
        FsType = U16(o + 8);
        short typoAsc = S16(o + 68), typoDesc = S16(o + 70);
        // The typographic ascender and descender are used only when hhea was missing or gave an
        // ascender of zero.
        if (Ascender == 0) { Ascender = typoAsc; Descender = typoDesc; }
        // sxHeight and sCapHeight exist only from version 2 on and sit at offsets 86 and 88, so
        // the table must be at least 90 bytes long.
        if (version >= 2 && _tables["OS/2"].Length >= 90)
        {
            XHeight = S16(o + 86);
            CapHeight = S16(o + 88);
        }
    }

    private void ReadPost()
    {
        var o = Offset("post");
        if (o < 0) return;
        // italicAngle is 16.16 fixed point: an integer part of -13 with a fraction of 0x8000 gives
        // -13 + 0.5 = -12.5.
        ItalicAngle = S16(o + 4) + U16(o + 6) / 65536d;
        UnderlinePosition = S16(o + 8);
        UnderlineThickness = S16(o + 10);
        IsFixedPitch = U32(o + 12) != 0;
    }

    /// <summary>
    /// Only name ids 6 (PostScript name) and 1 (family) are read. The first record that can be
    /// decoded is kept, but a later Windows record with language 0x0409 or 0 replaces it. Platforms
    /// 0 and 3 are decoded as UTF-16BE and Macintosh Roman (1,0) as Latin-1.
    /// </summary>
    private void ReadName()
    {
        var o = Offset("name");
        if (o < 0) return;
        int count = U16(o + 2);
        int storage = o + U16(o + 4);
        string? postName = null, familyName = null;
        for (int i = 0; i < count; i++)
        {
            var rec = o + 6 + 12 * i;
            int platform = U16(rec), encoding = U16(rec + 2), language = U16(rec + 4);
            int nameId = U16(rec + 6), length = U16(rec + 8), offset = U16(rec + 10);
            if (nameId is not (6 or 1)) continue;
            if (storage + offset + length > _data.Length) continue;
            string value;
            if (platform == 3 || platform == 0) value = Encoding.BigEndianUnicode.GetString(_data, storage + offset, length);
            else if (platform == 1 && encoding == 0) value = Encoding.Latin1.GetString(_data, storage + offset, length);
            else continue;
            bool english = platform == 3 && (language == 0x0409 || language == 0);
            if (nameId == 6 && (postName == null || english)) postName = value;
            if (nameId == 1 && (familyName == null || english)) familyName = value;
        }
        if (!string.IsNullOrWhiteSpace(postName))
            PostScriptName = new string(postName.Where(c => c > ' ' && c < 127 && "[](){}<>/%".IndexOf(c) < 0).ToArray());
        FamilyName = familyName ?? PostScriptName;
    }

    private void ReadCmap()
    {
        var o = Offset("cmap");
        if (o < 0) return;
        int numSubtables = U16(o + 2);
        // Pick the best-ranked Unicode subtable, else (1,0) format 0.
        int bestOffset = -1, bestScore = -1;
        bool symbol = false;
        for (int i = 0; i < numSubtables; i++)
        {
            var rec = o + 4 + 8 * i;
            int platform = U16(rec), encoding = U16(rec + 2);
            var subtable = o + (int)U32(rec + 4);
            // Subtable offsets are relative to the cmap table start; records that point past the
            // data are ignored.
            if (subtable >= _data.Length) continue;
            int format = U16(subtable);
            // A font that has both (3,1,4) and (3,10,12) uses the format 12 table because it
            // scores 6 against 4; equal scores keep the first record seen, because the comparison
            // below is strict.
            int score = (platform, encoding, format) switch
            {
                (3, 10, 12) => 6, (0, _, 12) => 5, (3, 1, 4) => 4, (0, _, 4) => 3, (3, 0, 4) => 2, (1, 0, 0) => 1, _ => -1
            };
            if (score > bestScore) { bestScore = score; bestOffset = subtable; symbol = platform == 3 && encoding == 0; }
        }
        if (bestOffset < 0) return;
        // Set only when the chosen subtable is Windows Symbol (3,0), which turns on the U+F000
        // retry in GetGlyphId.
        IsSymbolic = symbol;
        switch (U16(bestOffset))
        {
            case 4: ReadCmapFormat4(bestOffset, _cmap); break;
            case 12: ReadCmapFormat12(bestOffset, _cmap); break;
            // Format 0 is a 256-byte array of glyph ids starting after its 6-byte header.
            case 0: for (int c = 0; c < 256; c++) _cmap[c] = _data[bestOffset + 6 + c]; break;
        }
    }

    /// <summary>
    /// Format 4 stores four parallel arrays of segCountX2 bytes (endCode, startCode, idDelta,
    /// idRangeOffset), with a 2-byte pad between endCode and startCode. With no range offset, code
    /// 0x41 and delta -29 give glyph 36. A nonzero range offset is a byte distance measured from
    /// its own array slot, which is why gi adds it to rangeOffsetPos.
    /// </summary>
    internal void ReadCmapFormat4(int t, Dictionary<int, int> map)
    {
        int segCountX2 = U16(t + 6);
        int seg = segCountX2 / 2;
        int endArr = t + 14, startArr = endArr + segCountX2 + 2, deltaArr = startArr + segCountX2, rangeArr = deltaArr + segCountX2;
        // Segments are sorted by code and do not overlap; codes already covered by an earlier segment are skipped.
        int nextCode = 0;
        for (int i = 0; i < seg; i++)
        {
            int endCode = U16(endArr + 2 * i), startCode = U16(startArr + 2 * i);
            short delta = S16(deltaArr + 2 * i);
            int rangeOffsetPos = rangeArr + 2 * i;
            int rangeOffset = U16(rangeOffsetPos);
            if (startCode > endCode) continue;
            int firstCode = Math.Max(startCode, nextCode);
            nextCode = Math.Max(nextCode, endCode + 1);
            // Code 0xFFFF is the terminator that closes the last segment and is never mapped.
            for (int cp = firstCode; cp <= endCode && cp != 0xFFFF; cp++)
            {
                int gid;
                if (rangeOffset == 0) gid = (cp + delta) & 0xFFFF;
                else
                {
                    int gi = rangeOffsetPos + rangeOffset + 2 * (cp - startCode);
                    if (gi + 2 > _data.Length) continue;
                    gid = U16(gi);
                    if (gid != 0) gid = (gid + delta) & 0xFFFF;
                }
                // Glyph 0 and ids at or beyond NumGlyphs are dropped unless the glyph count is
                // unknown; TryAdd keeps any mapping already in the map.
                if (gid != 0 && (gid < NumGlyphs || NumGlyphs == 0)) map.TryAdd(cp, gid);
            }
        }
    }

    /// <summary>
    /// The group count is at offset 12 and the 12-byte groups start at offset 16, each holding
    /// start code, end code and the glyph id of the start code; for example a group 0x41 to 0x5A
    /// starting at glyph 36 maps 0x43 to glyph 38.
    /// </summary>
    internal void ReadCmapFormat12(int t, Dictionary<int, int> map)
    {
        uint groups = U32(t + 12);
        // Groups are sorted by code and do not overlap; only Unicode code points are mapped, each at most once.
        uint nextCode = 0;
        for (uint i = 0; i < groups; i++)
        {
            int g = t + 16 + 12 * (int)i;
            if (g + 12 > _data.Length) break;
            uint start = U32(g), end = U32(g + 4), startGid = U32(g + 8);
            // When end is below start the unsigned subtraction wraps to a huge value, so such
            // groups are skipped along with spans wider than Unicode.
            if (end - start > 0x10FFFF) continue;
            if (end > 0x10FFFF) end = 0x10FFFF;
            uint first = Math.Max(start, nextCode);
            if (first > end) continue;
            for (uint cp = first; cp <= end; cp++) map.TryAdd((int)cp, (int)(startGid + (cp - start)));
            nextCode = end + 1;
        }
    }

    /// <summary>
    /// Returns -1 when the table is absent or starts beyond the data, and the readers treat that as
    /// a missing table.
    /// </summary>
    internal int Offset(string tag) => _tables.TryGetValue(tag, out var t) && t.Offset < _data.Length ? t.Offset : -1;
    /// <summary>
    /// AsSpan throws ArgumentOutOfRangeException when a read would run past the end of the data.
    /// </summary>
    internal ushort U16(int pos) => BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(pos, 2));
    internal short S16(int pos) => BinaryPrimitives.ReadInt16BigEndian(_data.AsSpan(pos, 2));
    internal uint U32(int pos) => BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(pos, 4));
    private string Tag(int pos) => Encoding.ASCII.GetString(_data, pos, 4);
}
