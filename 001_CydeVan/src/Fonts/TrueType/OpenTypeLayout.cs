/*
 * Parses one GSUB or GPOS table, held as a byte array, and applies its lookups in place to a list
 * of ShapingGlyph objects. Load copies the table bytes, plus GDEF when present. Callers pick
 * lookup indices with CollectLookups for a script, language and feature set, then call Apply once
 * per lookup with that feature's mask bit. Apply walks the buffer and sends each position through
 * ApplySubtable to the substitution or positioning routine for the lookup type; contextual rules
 * re-enter ApplySubtable for nested lookups through ApplyRecords. The matching settings of the
 * running call live in thread-static fields that only Apply sets, so the helpers give meaningful
 * results only inside an Apply call. WouldSubstitute answers, without changing any glyph, whether
 * a glyph sequence would be substituted.
 */
using System.Buffers.Binary;
using System.Text;

namespace CydeVan.Fonts.TrueType;

/// <summary>
/// A parser and applicator for the OpenType GSUB (glyph substitutions) and GPOS (glyph
/// positioning) tables — the machinery by which a font substitutes glyphs (Arabic joining,
/// ligatures, small caps) and positions them (kerning, mark attachment). The Arabic composed
/// shapes, ligatures and the <c>dist</c>/<c>abvm</c>/<c>blwm</c> mark rules that make a font
/// shape text like a renderer all live here, so text extraction and search get the real glyphs.
/// </summary>
internal sealed class OpenTypeLayout
{
    /// <summary>
    /// Raw table bytes. Every offset held or computed in this class is an absolute position in this
    /// array, and all reads go through the bounds-checked readers below.
    /// </summary>
    private readonly byte[] _d;
    /// <summary>
    /// Chooses the GPOS meaning of lookup types in ApplySubtable and the extension type (9 rather
    /// than 7), and makes ZWNJ always skippable in SkippableJoiner.
    /// </summary>
    private readonly bool _gpos;
    /// <summary>
    /// Absolute offsets of the ScriptList, FeatureList and LookupList, read from header bytes 4, 6
    /// and 8.
    /// </summary>
    private readonly int _scriptList, _featureList, _lookupList;
    private readonly Gdef? _gdef;
    /// <summary>
    /// Maps a feature index to the absolute offset of the feature table that replaces it. Features
    /// consults this map before it falls back to the FeatureList entry.
    /// </summary>
    private readonly Dictionary<int, int> _featureSubstitutions;

    // Lookup flags.
    private const int
        RightToLeft = 0x0001,
        IgnoreBase = 0x0002,
        IgnoreLigatures = 0x0004,
        IgnoreMarks = 0x0008,
        UseMarkFilteringSet = 0x0010;

    /// <summary>
    /// The four thread-static fields carry the settings of the running Apply call to Next,
    /// Previous, SkippableJoiner and MarkAttachment. Apply overwrites them at the start of every
    /// call, and each thread sees only its own values.
    /// </summary>
    [ThreadStatic] private static uint t_mask;          // feature bits of the running lookup
    [ThreadStatic] private static int t_syllable;       // non-zero when substituting within a syllable
    [ThreadStatic] private static bool t_keepMarkAdvance; // attached marks keep their advance
    [ThreadStatic] private static bool t_manualJoiners; // joiners take part in input matching

    /// <summary>Source of the ids that link a ligature to the marks on its components.</summary>
    private int _nextLigatureId = 1;

    /// <summary>
    /// The header offsets are 16-bit and relative to the table start. Because the table starts at
    /// index 0 of _d, they are also absolute positions.
    /// </summary>
    private OpenTypeLayout(byte[] data, bool gpos, Gdef? gdef)
    {
        // The arrays are stored as given. Load hands over fresh arrays made by ToArray.
        _d = data; _gpos = gpos; _gdef = gdef;
        _scriptList = U16(4);
        _featureList = U16(6);
        _lookupList = U16(8);
        _featureSubstitutions = DefaultFeatureSubstitutions();
    }

    /// <summary>Feature table substitutions of the first FeatureVariations record whose
    /// conditions hold at the default axis coordinates.</summary>
    private Dictionary<int, int> DefaultFeatureSubstitutions()
    {
        // An empty map leaves every feature on its FeatureList table.
        var map = new Dictionary<int, int>();
        // Only version 1.1 or later (major 1, minor at least 1) carries the 32-bit
        // FeatureVariations offset at byte 10.
        if (U16(0) != 1 || U16(2) < 1) return map;
        int versions = (int)U32(10);
        if (versions == 0) return map;
        // The record count is capped at 4096. Each record is 8 bytes: a condition-set offset and a
        // substitution-table offset, both relative to the FeatureVariations table.
        for (int n = (int)Math.Min(U32(versions + 4), 4096), i = 0; i < n; i++)
        {
            int condition = versions + 8 + i * 8;
            int conditions = (int)U32(condition), table = (int)U32(condition + 4);
            bool ok = true;
            // A condition set is a count followed by 32-bit condition offsets. A format-1
            // condition holds an axis range as F2Dot14 values at +4 and +6. At default coordinates
            // every axis sits at 0, so a condition holds when min <= 0 <= max; for example, min
            // -8192 (-0.5) and max 0 holds. A null condition set matches unconditionally.
            if (conditions != 0) { conditions += versions; for (int c = 0; c < U16(conditions) && ok; c++) { int d = conditions + (int)U32(conditions + 2 + 4 * c); ok = U16(d) == 1 && S16(d + 4) <= 0 && S16(d + 6) >= 0; } }
            if (!ok) continue;
            // The first matching record ends the search, even when it has no substitution table.
            // In that case the map stays empty.
            if (table == 0) return map;
            table += versions;
            // A substitution table has a 4-byte version and then a count at +4. Each record is 6
            // bytes: a feature index and a 32-bit offset relative to the substitution table,
            // stored here as an absolute offset.
            for (int r = 0; r < U16(table + 4); r++) { int entry = table + 6 + 6 * r; map[U16(entry)] = table + (int)U32(entry + 2); }
            return map;
        }
        return map;
    }

    /// <summary>Loads the requested table ("GSUB" or "GPOS") from the face, with GDEF class data
    /// when available; null when the font omits the table.</summary>
    public static OpenTypeLayout? Load(TrueTypeFont font, bool gpos)
    {
        var span = font.GetTable(gpos ? "GPOS" : "GSUB");
        // Fewer than 10 bytes cannot hold the header through the LookupList offset.
        if (span.Length < 10) return null;
        try
        {
            // Defensive: a malformed table yields no layout rather than a crashed extraction.
            var gdefSpan = font.GetTable("GDEF");
            // A GDEF shorter than 12 bytes is ignored. The layout then runs without glyph classes,
            // mark attachment classes or mark sets.
            var gdef = gdefSpan.Length < 12 ? null : new Gdef(gdefSpan.ToArray());
            return new OpenTypeLayout(span.ToArray(), gpos, gdef);
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException) { return null; }
    }

    /// <summary>The font's GDEF class/mark data, when present.</summary>
    public Gdef? GlyphDefinitions => _gdef;

    /// <summary>
    /// Out-of-range reads yield 0. Callers treat 0 as an empty count, a missing offset or no match,
    /// so a malformed offset tends to end in an empty loop rather than an exception.
    /// </summary>
    private int U16(int pos) => pos < 0 || pos + 2 > _d.Length ? 0 : BinaryPrimitives.ReadUInt16BigEndian(_d.AsSpan(pos));
    private short S16(int pos) => pos < 0 || pos + 2 > _d.Length ? (short)0 : BinaryPrimitives.ReadInt16BigEndian(_d.AsSpan(pos));
    private uint U32(int pos) => pos < 0 || pos + 4 > _d.Length ? 0u : BinaryPrimitives.ReadUInt32BigEndian(_d.AsSpan(pos));
    /// <summary>
    /// Past the end the result is an empty string, which matches no real four-letter tag.
    /// </summary>
    private string Tag(int pos) => pos + 4 > _d.Length ? "" : Encoding.ASCII.GetString(_d, pos, 4);

    public bool HasScript(string script)
    {
        // ScriptList records are 6 bytes each: a 4-byte tag and a 16-bit offset. The scan is
        // linear.
        int count = U16(_scriptList);
        for (int i = 0; i < count; i++)
            if (Tag(_scriptList + 2 + 6 * i) == script) return true;
        return false;
    }

    /// <summary>The lookup indices of the requested features in the script/language's LangSys,
    /// in feature-list order (ascending). Finds the LangSys — exact script tag, then "DFLT", then
    /// "latn" — in ANY script record: indic fonts often file glyph features under "latn" rather
    /// than the matching script.</summary>
    public List<(int Lookup, string Tag)> CollectLookups(IEnumerable<string> scriptCandidates, string? language, ISet<string> features)
    {
        // A negative result means no script record matched any candidate, nor DFLT or latn.
        int langSys = LanguageSystem(scriptCandidates, language);
        // The dictionary is keyed by lookup index, so the result comes out in ascending
        // lookup-index order. TryAdd keeps the tag of the first feature that lists a lookup, so a
        // lookup shared by two requested features appears once.
        var chosen = new SortedDictionary<int, string>();
        if (langSys < 0) return new List<(int, string)>();
        foreach (var (tag, record) in Features(langSys))
        {
            if (!features.Contains(tag)) continue;
            // A feature table holds FeatureParams at +0, the lookup count at +2 and 16-bit lookup
            // indices from +4. Record is the absolute offset of that table.
            int n = U16(record + 2);
            for (int k = 0; k < n; k++) chosen.TryAdd(U16(record + 4 + 2 * k), tag);
        }
        return chosen.Select(kv => (kv.Key, kv.Value)).ToList();
    }

    public bool HasFeature(IEnumerable<string> scriptCandidates, string feature)
    {
        // No language is given, so the search settles for the default LangSys or the first listed
        // one.
        int langSys = LanguageSystem(scriptCandidates, null);
        return langSys >= 0 && Features(langSys).Any(f => f.Tag == feature);
    }

    private IEnumerable<(string Tag, int Record)> Features(int langSys)
    {
        // The required feature, when present, is yielded before the listed features.
        var indices = new List<int>();
        // LangSys layout: lookupOrder at +0, the required feature index at +2 (0xFFFF means none),
        // the feature count at +4 and 16-bit feature indices from +6.
        int required = U16(langSys + 2);
        if (required != 0xFFFF) indices.Add(required);
        int n = U16(langSys + 4);
        for (int i = 0; i < n; i++) indices.Add(U16(langSys + 6 + 2 * i));
        int total = U16(_featureList);
        foreach (int idx in indices)
        {
            // Indices beyond the FeatureList count are skipped rather than read past the list.
            if (idx >= total) continue;
            // A FeatureList record is a tag followed by a 16-bit offset relative to the
            // FeatureList. A feature-variation substitution takes precedence and is already
            // absolute.
            yield return (Tag(_featureList + 2 + 6 * idx), _featureSubstitutions.TryGetValue(idx, out int sub) ? sub : _featureList + U16(_featureList + 2 + 6 * idx + 4));
        }
    }

    private int LanguageSystem(IEnumerable<string> scriptCandidates, string? language)
    {
        int langSys = -1;
        int scripts = U16(_scriptList);
        // DFLT and latn are always appended, so a candidate list of "deva" is tried as deva, DFLT,
        // latn. The first of these tags that exists in the ScriptList supplies the LangSys.
        foreach (string want in scriptCandidates.Append("DFLT").Append("latn"))
        {
            // The langSys < 0 condition stops the scan once a LangSys is found, so duplicate
            // script records after the first match are never read.
            for (int i = 0; i < scripts && langSys < 0; i++)
            {
                if (Tag(_scriptList + 2 + 6 * i) != want) continue;
                int script = _scriptList + U16(_scriptList + 2 + 6 * i + 4);
                if (language != null)
                {
                    // Script table layout: the default LangSys offset at +0, the LangSysRecord
                    // count at +2 and 6-byte records (tag and offset) from +4. When several
                    // records carry the requested language tag, the last one wins.
                    int langs = U16(script + 2);
                    for (int j = 0; j < langs; j++)
                        if (Tag(script + 4 + 6 * j) == language)
                            langSys = script + U16(script + 4 + 6 * j + 4);
                }
                // A language that is absent, or not asked for, falls back to the script's default
                // LangSys.
                if (langSys < 0 && U16(script) != 0) langSys = script + U16(script);
                // Without a default LangSys, the first LangSysRecord is used. Its offset follows
                // the 4-byte tag, hence script + 4 + 4.
                if (langSys < 0 && U16(script + 2) > 0) langSys = script + U16(script + 4 + 4); // first by default
            }
            // A script record that exists but yields no LangSys lets the search move on to the
            // next candidate tag.
            if (langSys >= 0) break;
        }
        return langSys;
    }

    /// <summary>
    /// MarkSet is -1 when the lookup has no mark filtering set, which Ignored and
    /// IgnoredByMarkFilter read as no filter.
    /// </summary>
    private readonly record struct Lookup(int Type, int Flag, int[] Subtables, int MarkSet);

    private Lookup GetLookup(int index)
    {
        // An out-of-range index gives a lookup with no subtables, which Apply and ApplyRecords
        // treat as a no-op.
        if (index >= U16(_lookupList)) return new Lookup(0, 0, Array.Empty<int>(), 0);
        // Lookup table layout: type, flag, subtable count, 16-bit subtable offsets from +6, then
        // the mark filtering set index when flag bit 0x0010 is set.
        int l = _lookupList + U16(_lookupList + 2 + 2 * index);
        int type = U16(l), flag = U16(l + 2), count = U16(l + 4);
        var subs = new int[count];
        // Extension lookups (GSUB 7, GPOS 9) wrap each real subtable. Format 1 holds the wrapped
        // type at +2 and a 32-bit offset at +4, relative to the extension subtable.
        bool extension = type == (_gpos ? 9 : 7);
        for (int i = 0; i < count; i++)
        {
            int sub = l + U16(l + 6 + 2 * i);
            subs[i] = extension && U16(sub) == 1 ? sub + (int)U32(sub + 4) : sub;
        }
        // The real type is taken from the first subtable's extension header and used for the whole
        // lookup.
        if (extension && count > 0) type = U16(l + U16(l + 6) + 2);
        int markSet = (flag & UseMarkFilteringSet) != 0 ? U16(l + 6 + 2 * count) : -1;
        return new Lookup(type, flag, subs, markSet);
    }

    /// <summary>
    /// This check covers only the mark filtering set and the mark attachment class, not the
    /// IgnoreMarks flag. MarkAttachment uses it when it looks for a preceding mark in mark-to-mark
    /// lookups.
    /// </summary>
    private bool IgnoredByMarkFilter(ShapingGlyph g, Lookup lookup)
    {
        if (g.Class != GlyphClass.Mark || _gdef == null) return false;
        if (lookup.MarkSet >= 0 && !_gdef.InMarkSet(lookup.MarkSet, g.Gid)) return true;
        // The high byte of the lookup flag holds the mark attachment type; 0 means any class.
        int attachClass = lookup.Flag >> 8;
        return attachClass != 0 && _gdef.MarkAttachClass(g.Gid) != attachClass;
    }

    /// <summary>
    /// Two marks share a base when they carry the same ligature id and either that id is 0 or they
    /// sit on the same component. With different ids, they still match if either belongs to a
    /// ligature with component 0. For example, ids 3/3 with components 2/2 match, 2/1 do not, and
    /// ids 3/0 match only when the first mark has component 0.
    /// </summary>
    private static bool SameBase(ShapingGlyph mark1, ShapingGlyph mark2) =>
        mark1.LigatureId == mark2.LigatureId
            ? mark1.LigatureId == 0 || mark1.LigatureComponent == mark2.LigatureComponent
            : mark1.LigatureId > 0 && mark1.LigatureComponent == 0 || mark2.LigatureId > 0 && mark2.LigatureComponent == 0;

    /// <summary>
    /// Class comes from the glyph itself, as set by Replace or the shaper, so a font without a GDEF
    /// glyph class table never triggers the base or ligature rules here.
    /// </summary>
    private bool Ignored(ShapingGlyph g, Lookup lookup)
    {
        int f = lookup.Flag;
        if (g.Class == GlyphClass.Base && (f & IgnoreBase) != 0) return true;
        if (g.Class == GlyphClass.Ligature && (f & IgnoreLigatures) != 0) return true;
        if (g.Class == GlyphClass.Mark)
        {
            if ((f & IgnoreMarks) != 0) return true;
            if (lookup.MarkSet >= 0 && _gdef != null && !_gdef.InMarkSet(lookup.MarkSet, g.Gid)) return true;
            int attachClass = f >> 8;
            if (attachClass != 0 && _gdef != null && _gdef.MarkAttachClass(g.Gid) != attachClass) return true;
        }
        return false;
    }

    /// <summary>
    /// Finds the nearest glyph after i that the lookup flags do not ignore. A glyph that is out of
    /// scope or fails match ends the search with -1 instead of being passed over. When input is
    /// set, the glyph must also carry the running feature mask.
    /// </summary>
    private int Next(List<ShapingGlyph> buffer, int i, Lookup lookup, bool input = false, Func<int, bool>? match = null)
    {
        for (int j = i + 1; j < buffer.Count; j++)
        {
            var g = buffer[j];
            if (Ignored(g, lookup)) continue;
            // Scope: the same syllable when substituting per syllable, and, for input glyphs, at
            // least one bit shared with the running feature mask.
            bool sameScope = (t_syllable == 0 || g.Syllable == t_syllable)
                && (!input || t_mask == 0 || (g.Mask & t_mask) != 0);
            // Skippable joiners are passed over unless the match explicitly accepts them.
            if (SkippableJoiner(g, input))
            {
                // A joiner is returned only when match accepts it. For example, in [A, ZWJ, B]
                // with a match for B from A, the ZWJ is passed over and B at index 2 is returned.
                if (sameScope && match != null && match(g.Gid)) return j;
                continue;
            }
            // With no match function, the first non-ignored, non-joiner glyph in scope is
            // returned.
            return sameScope && (match == null || match(g.Gid)) ? j : -1;
        }
        return -1;
    }

    /// <summary>
    /// The backward counterpart of Next for backtrack context. It checks the syllable but never the
    /// feature mask, and treats joiners as in context matching.
    /// </summary>
    private int Previous(List<ShapingGlyph> buffer, int i, Lookup lookup, Func<int, bool>? match = null)
    {
        for (int j = i - 1; j >= 0; j--)
        {
            var g = buffer[j];
            if (Ignored(g, lookup)) continue;
            bool sameSyllable = t_syllable == 0 || g.Syllable == t_syllable;
            if (SkippableJoiner(g, false))
            {
                if (sameSyllable && match != null && match(g.Gid)) return j;
                continue;
            }
            return sameSyllable && (match == null || match(g.Gid)) ? j : -1;
        }
        return -1;
    }

    private bool SkippableJoiner(ShapingGlyph g, bool input)
    {
        // A joiner that a substitution has already replaced is no longer treated as a joiner.
        if (g.Substituted) return false;
        // ZWNJ is always skippable in GPOS; in GSUB only in context matching and without manual
        // joiners. ZWJ is always skippable in context matching, and in input matching only without
        // manual joiners. For example, in GSUB with manual joiners off during input matching, ZWNJ
        // must match but ZWJ is passed over.
        return g.CodePoint switch
        {
            0x200C => _gpos || (!input && !t_manualJoiners),
            0x200D => !input || !t_manualJoiners,
            _ => false,
        };
    }

    /// <summary>
    /// featureBit selects which glyphs this lookup serves. perSyllable confines each match to the
    /// syllable of the glyph it starts on.
    /// </summary>
    public void Apply(List<ShapingGlyph> buffer, int lookupIndex, uint featureBit, bool perSyllable = false, bool keepMarkAdvance = false, bool manualJoiners = false)
    {
        var lookup = GetLookup(lookupIndex);
        // An out-of-range index or an empty lookup leaves the buffer untouched and the
        // thread-static settings unchanged.
        if (lookup.Subtables.Length == 0) return;
        t_mask = featureBit;
        t_keepMarkAdvance = keepMarkAdvance;
        t_manualJoiners = manualJoiners;
        // Reset so a syllable left over from an earlier call cannot narrow matching before a start
        // glyph sets it.
        t_syllable = 0;
        if (!_gpos && lookup.Type == 8)
        {
            // Reverse chaining single substitutions process backwards and do not create new glyphs.
            for (int i = buffer.Count - 1; i >= 0; i--)
            {
                if ((buffer[i].Mask & featureBit) == 0) continue; // this lookup serves other feature buckets
                if (Ignored(buffer[i], lookup)) continue;
                // Each start glyph sets the syllable that Previous and Next confine to for this
                // match.
                t_syllable = perSyllable ? buffer[i].Syllable : 0;
                foreach (int sub in lookup.Subtables)
                    if (ReverseChain(buffer, i, sub, lookup)) break;
            }
            return;
        }
        // pos grows by at least one each pass, but Multiple substitutions can lengthen the buffer.
        // The budget caps work at eight steps per starting glyph plus 64; for example, 10 glyphs
        // allow 144 passes.
        int pos = 0, budget = buffer.Count * 8 + 64;
        while (pos < buffer.Count && budget-- > 0)
        {
            // Glyphs outside this feature's mask, or skipped by the lookup flags, cannot start a
            // match.
            if ((buffer[pos].Mask & featureBit) == 0 || Ignored(buffer[pos], lookup)) { pos++; continue; }
            int next = -1;
            t_syllable = perSyllable ? buffer[pos].Syllable : 0;
            foreach (int sub in lookup.Subtables)
            {
                // Each subtable returns the position to resume from, or -1. The first subtable
                // that applies wins.
                next = ApplySubtable(buffer, pos, lookup, sub, 0);
                if (next >= 0) break;
            }
            // Resuming at the returned position skips glyphs a match has consumed. A result at or
            // before pos still advances by one, so the loop cannot stall.
            pos = next >= 0 ? Math.Max(next, pos + 1) : pos + 1;
        }
    }

    private int ApplySubtable(List<ShapingGlyph> buffer, int pos, Lookup lookup, int sub, int depth)
    {
        // Nested lookups beyond depth 8 fail, which bounds recursion through contextual rules that
        // refer to each other.
        if (depth > 8) return -1;
        int format = U16(sub);
        int gid = buffer[pos].Gid;
        if (!_gpos)
        {
            switch (lookup.Type)
            {
                case 1: // Single
                {
                    // In every substitution and single-adjustment format, the coverage offset sits
                    // at +2.
                    int idx = Coverage(sub + U16(sub + 2), gid);
                    if (idx < 0) return -1;
                    // Format 1 adds a signed 16-bit delta modulo 65536; for example, gid 100 with
                    // delta -3 gives 97. Format 2 reads the substitute array, where a coverage
                    // index at or beyond the count gives no substitution.
                    int substituteGid = format == 1 ? (gid + S16(sub + 4)) & 0xFFFF : idx < U16(sub + 4) ? U16(sub + 6 + 2 * idx) : -1;
                    if (substituteGid < 0) return -1;
                    Replace(buffer[pos], substituteGid);
                    return pos + 1;
                }
                case 2: // Multiple
                {
                    int idx = Coverage(sub + U16(sub + 2), gid);
                    if (idx < 0 || idx >= U16(sub + 4)) return -1;
                    int seq = sub + U16(sub + 6 + 2 * idx);
                    int count = U16(seq);
                    var glyph = buffer[pos];
                    // An empty sequence deletes the glyph. The following glyph now sits at pos.
                    if (count == 0) { buffer.RemoveAt(pos); return pos; }
                    Replace(glyph, U16(seq + 2));
                    // Multiplied marks a glyph expanded into several. Ligature clears it again.
                    if (count > 1) glyph.Multiplied = true;
                    for (int k = 1; k < count; k++)
                    {
                        // Each extra glyph is a clone of the first. Its Chars is emptied, so the
                        // source text stays on the first glyph alone.
                        var extra = glyph.Clone();
                        extra.Gid = U16(seq + 2 + 2 * k);
                        // The class falls back to the source glyph's class when there is no GDEF.
                        extra.Class = _gdef?.ClassOf(extra.Gid) ?? glyph.Class;
                        extra.Chars = "";
                        buffer.Insert(pos + k, extra);
                    }
                    // Resumes after the expansion; for example, three glyphs produced at pos 4
                    // occupy 4, 5 and 6, and 7 is returned.
                    return pos + count;
                }
                case 3: // Alternate — parameterless default: the first alternate.
                {
                    int idx = Coverage(sub + U16(sub + 2), gid);
                    if (idx < 0 || idx >= U16(sub + 4)) return -1;
                    int alt = sub + U16(sub + 6 + 2 * idx);
                    // An empty alternate set gives no substitution.
                    if (U16(alt) == 0) return -1;
                    Replace(buffer[pos], U16(alt + 2));
                    return pos + 1;
                }
                case 4: // Ligature
                    return Ligature(buffer, pos, lookup, sub);
                case 5: // Contextual
                    return Context(buffer, pos, lookup, sub, chained: false, depth);
                case 6: // Chained contextual
                    return Context(buffer, pos, lookup, sub, chained: true, depth);
                default:
                    return -1;
            }
        }
        switch (lookup.Type)
        {
            case 1: // Single adjustment
            {
                int idx = Coverage(sub + U16(sub + 2), gid);
                if (idx < 0) return -1;
                int valueFormat = U16(sub + 4);
                // Format 1 shares one value record among all covered glyphs. Format 2 indexes an
                // array of them by coverage index; for example, valueFormat 0x0005 takes 4 bytes,
                // so index 2 reads from sub + 8 + 8.
                int rec = format == 1 ? sub + 6 : sub + 8 + idx * ValueSize(valueFormat);
                ApplyValue(buffer[pos], sub, rec, valueFormat);
                return pos + 1;
            }
            // The remaining positioning cases hand off to dedicated routines, which locate their
            // partner glyphs themselves.
            case 2: // Pair adjustment
                return Pair(buffer, pos, lookup, sub);
            case 3: // Cursive attachment
                return Cursive(buffer, pos, lookup, sub);
            case 4: // Mark-to-base
            case 5: // Mark-to-ligature
            case 6: // Mark-to-mark
                return MarkAttachment(buffer, pos, lookup, sub, lookup.Type);
            case 7: // Contextual positioning
                return Context(buffer, pos, lookup, sub, chained: false, depth);
            case 8: // Chained contextual positioning
                return Context(buffer, pos, lookup, sub, chained: true, depth);
            default:
                return -1;
        }
    }

    private void Replace(ShapingGlyph g, int gid)
    {
        // Substituted keeps the new glyph from being treated as a skippable joiner afterwards.
        g.Gid = gid;
        g.Substituted = true;
        // The class is refreshed only when GDEF has a glyph class table; otherwise the glyph keeps
        // its old class.
        if (_gdef != null && _gdef.HasGlyphClasses) g.Class = _gdef.ClassOf(gid);
    }

    private int Ligature(List<ShapingGlyph> buffer, int pos, Lookup lookup, int sub)
    {
        // The coverage index selects the LigatureSet for the first component.
        int idx = Coverage(sub + U16(sub + 2), buffer[pos].Gid);
        if (idx < 0 || idx >= U16(sub + 4)) return -1;
        int set = sub + U16(sub + 6 + 2 * idx);
        int count = U16(set);
        for (int i = 0; i < count; i++)
        {
            // Ligature construction: the first component (already at hand) starts a set of
            // ligature candidates; each ligature record's remaining components must follow
            // in order.
            int lig = set + U16(set + 2 + 2 * i);
            // A Ligature table holds the ligature glyph, the component count including the first
            // glyph, then the ids of components 2 to n.
            int glyph = U16(lig), components = U16(lig + 2);
            var run = new List<int> { pos };
            int p = pos;
            bool ok = true;
            for (int c = 1; c < components; c++)
            {
                int expect = U16(lig + 4 + 2 * (c - 1));
                // Components are sought with input matching, so ignored glyphs may sit between
                // them, but any other glyph in between breaks this candidate.
                p = Next(buffer, p, lookup, input: true, m => m == expect);
                if (p < 0) { ok = false; break; }
                run.Add(p);
            }
            // The first ligature in the set whose components all match is the one applied.
            if (!ok) continue;
            var first = buffer[pos];
            // A run whose remaining components are all marks only counts as a ligature when
            // its first glyph is neither a base nor a mark: marks merely superimposed on a
            // base do not form an indivisible glyph.
            bool marksOnly = run.Skip(1).All(m => buffer[m].Class == GlyphClass.Mark);
            // For example, base + mark + mark under a ccmp-style rule is composed but gets no
            // ligature id, while two letters always form a ligature.
            bool makesLigature = !marksOnly || first.Class != GlyphClass.Base && first.Class != GlyphClass.Mark;
            // Interlocked.Increment returns the new value, so ids start at 2 and 0 always means
            // "not in a ligature".
            int ligatureId = makesLigature ? Interlocked.Increment(ref _nextLigatureId) : 0;
            // The ligature takes the smallest cluster of its parts.
            int firstCluster = run.Min(m => buffer[m].Cluster);
            // Sorting by Source puts Chars in source order even when shaping has reordered the
            // glyphs. A glyph with null Chars contributes its code point instead.
            var ordered = run.Select(m => buffer[m]).OrderBy(g => g.Source).ToList();
            string chars = string.Concat(ordered.Select(g => g.Chars ?? char.ConvertFromUtf32(g.CodePoint)));
            int firstSource = ordered[0].Source;
            // Marks stranded between components (filtered out of the run) keep their glyph
            // but re-home to their ligature component.
            int component = 1;
            // component counts the run members passed so far, so a stranded mark gets the number
            // of the component before it. For example, with a run at 3, 5 and 7 and marks at 4 and
            // 6, the mark at 4 gets 1 and the mark at 6 gets 2.
            for (int j = pos + 1; j < run[^1]; j++)
            {
                if (run.Contains(j)) component++;
                else if (makesLigature && buffer[j].Class == GlyphClass.Mark)
                { buffer[j].LigatureId = ligatureId; buffer[j].LigatureComponent = component; }
            }
            // Removal runs from the highest index down so the indices still to be removed stay
            // valid; the stranded marks slide left but stay.
            for (int r = run.Count - 1; r >= 1; r--) buffer.RemoveAt(run[r]);
            Replace(first, glyph);
            first.Cluster = firstCluster;
            first.Chars = chars;
            first.Source = firstSource;
            first.Ligated = true;
            first.Multiplied = false;
            if (makesLigature)
            {
                first.LigatureId = ligatureId;
                first.ComponentCount = components;
                // Without GDEF glyph classes, Replace kept the first glyph's old class, so the
                // class is set to Ligature here.
                if (_gdef == null || !_gdef.HasGlyphClasses) first.Class = GlyphClass.Ligature;
            }
            // All later components were removed, so the glyph after the ligature now sits at pos +
            // 1.
            return pos + 1;
        }
        return -1;
    }

    /// <summary>Contextual substitution/positioning. The rule's lookup records are applied at
    /// the matched positions.</summary>
    private int Context(List<ShapingGlyph> buffer, int pos, Lookup lookup, int sub, bool chained, int depth)
    {
        // Formats 1 and 2 also read their coverage at +2. Format 3 carries coverage per input
        // slot.
        int format = U16(sub);
        int gid = buffer[pos].Gid;

        // Glyph array of the matched sequence and the record positions within it.
        var matched = new List<int>();
        // matched starts with pos and collects the buffer positions of the input glyphs. The
        // record fields locate the SequenceLookupRecords of the winning rule.
        int recordsStart = -1, recordCount = 0;

        // Forward match of `count` glyphs after `start`; input positions are collected into `into`.
        bool Match(int start, int count, Func<int, int, bool> matches, List<int>? into = null)
        {
            // Input matching (when into is given) enforces the feature mask through Next, while
            // lookahead matching does not.
            int cursor = start;
            for (int n = 0; n < count; n++)
            {
                // index is copied per iteration so the lambda sees the slot number for this step,
                // not the final loop value.
                int index = n;
                cursor = Next(buffer, cursor, lookup, into != null, m => matches(index, m));
                if (cursor < 0) return false;
                into?.Add(cursor);
            }
            return true;
        }

        // Backward match of `count` glyphs before `start`.
        bool Backtrack(int start, int count, Func<int, int, bool> matches)
        {
            // Backtrack slot k is tested against the k-th glyph counting backwards from start.
            int cursor = start;
            for (int n = 0; n < count; n++)
            {
                int index = n;
                cursor = Previous(buffer, cursor, lookup, m => matches(index, m));
                if (cursor < 0) return false;
            }
            return true;
        }

        switch (format)
        {
            case 1: // glyph contexts
            {
                // The coverage index of the first glyph picks its rule set; an offset of 0 means
                // there are no rules for it.
                int idx = Coverage(sub + U16(sub + 2), gid);
                if (idx < 0 || idx >= U16(sub + 4)) return -1;
                int rs = U16(sub + 6 + 2 * idx);
                if (rs == 0) return -1;
                rs += sub;
                int rules = U16(rs);
                for (int r = 0; r < rules; r++)
                {
                    int rule = rs + U16(rs + 2 + 2 * r);
                    matched.Clear();
                    matched.Add(pos);
                    if (!chained)
                    {
                        // A plain rule holds the glyph count including the first, the record
                        // count, the ids of inputs 2 to n, then 4-byte records.
                        int total = U16(rule), records = U16(rule + 2);
                        if (total == 0) continue;
                        if (!Match(pos, total - 1, (k, g) => g == U16(rule + 4 + 2 * k), matched)) continue;
                        recordsStart = rule + 4 + 2 * (total - 1); recordCount = records;
                    }
                    else
                    {
                        // A chained rule holds the backtrack count and ids, the input count and
                        // ids for inputs 2 to n, the lookahead count and ids, then the record
                        // count and records.
                        int backtrack = U16(rule);
                        int input = rule + 2 + 2 * backtrack;
                        int inputCount = U16(input);
                        // Math.Max keeps the offset arithmetic sane before an input count of 0 is
                        // rejected just below.
                        int ahead = input + 2 + 2 * Math.Max(0, inputCount - 1);
                        int aheadCount = U16(ahead);
                        if (inputCount == 0) continue;
                        if (!Backtrack(pos, backtrack, (k, g) => g == U16(rule + 2 + 2 * k))) continue;
                        if (!Match(pos, inputCount - 1, (k, g) => g == U16(input + 2 + 2 * k), matched)) continue;
                        // Lookahead starts after the last matched input glyph, not after pos.
                        if (!Match(matched[^1], aheadCount, (k, g) => g == U16(ahead + 2 + 2 * k))) continue;
                        recordsStart = ahead + 2 + 2 * aheadCount + 2; recordCount = U16(ahead + 2 + 2 * aheadCount);
                    }
                    // The first rule whose whole context matches is applied. Later rules in the
                    // set are not tried.
                    return ApplyRecords(buffer, matched, recordsStart, recordCount, depth);
                }
                return -1;
            }
            case 2: // class contexts
            {
                if (Coverage(sub + U16(sub + 2), gid) < 0) return -1;
                // Chained format 2 has class definitions for backtrack, input and lookahead at +4,
                // +6 and +8 and the class-set count at +10. The plain form has one class
                // definition at +4 and the count at +6.
                int backClass = chained ? sub + U16(sub + 4) : 0;
                int inputClass = chained ? sub + U16(sub + 6) : sub + U16(sub + 4);
                int aheadClass = chained ? sub + U16(sub + 8) : 0;
                int classSets = chained ? sub + 10 : sub + 6;
                // The class of the first glyph picks the rule set. Glyphs absent from a class
                // definition are class 0.
                int cls = ClassOf(inputClass, gid);
                if (cls >= U16(classSets)) return -1;
                int rs = U16(classSets + 2 + 2 * cls);
                if (rs == 0) return -1;
                rs += sub;
                int rules = U16(rs);
                for (int r = 0; r < rules; r++)
                {
                    int rule = rs + U16(rs + 2 + 2 * r);
                    matched.Clear();
                    matched.Add(pos);
                    if (!chained)
                    {
                        int total = U16(rule), records = U16(rule + 2);
                        if (total == 0) continue;
                        if (!Match(pos, total - 1, (k, g) => ClassOf(inputClass, g) == U16(rule + 4 + 2 * k), matched)) continue;
                        recordsStart = rule + 4 + 2 * (total - 1); recordCount = records;
                    }
                    else
                    {
                        int backtrack = U16(rule);
                        int input = rule + 2 + 2 * backtrack;
                        int inputCount = U16(input);
                        int ahead = input + 2 + 2 * Math.Max(0, inputCount - 1);
                        int aheadCount = U16(ahead);
                        if (inputCount == 0) continue;
                        if (!Backtrack(pos, backtrack, (k, g) => ClassOf(backClass, g) == U16(rule + 2 + 2 * k))) continue;
                        if (!Match(pos, inputCount - 1, (k, g) => ClassOf(inputClass, g) == U16(input + 2 + 2 * k), matched)) continue;
                        if (!Match(matched[^1], aheadCount, (k, g) => ClassOf(aheadClass, g) == U16(ahead + 2 + 2 * k))) continue;
                        recordsStart = ahead + 2 + 2 * aheadCount + 2; recordCount = U16(ahead + 2 + 2 * aheadCount);
                    }
                    return ApplyRecords(buffer, matched, recordsStart, recordCount, depth);
                }
                return -1;
            }
            case 3: // coverage-based
            {
                // In format 3 the first input slot's coverage decides whether the rule applies at
                // pos.
                matched.Add(pos);
                if (!chained)
                {
                    // Plain format 3 holds the glyph count at +2, the record count at +4 and one
                    // coverage offset per glyph from +6. The records follow the coverage offsets.
                    int count = U16(sub + 2);
                    int records = U16(sub + 4);
                    if (count == 0 || Coverage(sub + U16(sub + 6), gid) < 0) return -1;
                    if (!Match(pos, count - 1, (k, g) => Coverage(sub + U16(sub + 8 + 2 * k), g) >= 0, matched)) return -1;
                    return ApplyRecords(buffer, matched, sub + 6 + 2 * count, records, depth);
                }
                // Chained format 3 holds the backtrack count and coverages, the input count and
                // coverages, the lookahead count and coverages, then the record count and records.
                // All coverage offsets are relative to the subtable.
                int backtrack = U16(sub + 2);
                int input = sub + 4 + 2 * backtrack;
                int inputCount = U16(input);
                int ahead = input + 2 + 2 * inputCount;
                int aheadCount = U16(ahead);
                if (inputCount == 0 || Coverage(sub + U16(input + 2), gid) < 0) return -1;
                // Backtrack coverage k is tested against the k-th glyph counting backwards from
                // pos.
                if (!Backtrack(pos, backtrack, (k, g) => Coverage(sub + U16(sub + 4 + 2 * k), g) >= 0)) return -1;
                if (!Match(pos, inputCount - 1, (k, g) => Coverage(sub + U16(input + 4 + 2 * k), g) >= 0, matched)) return -1;
                if (!Match(matched[^1], aheadCount, (k, g) => Coverage(sub + U16(ahead + 2 + 2 * k), g) >= 0)) return -1;
                int recs = ahead + 2 + 2 * aheadCount;
                return ApplyRecords(buffer, matched, recs + 2, U16(recs), depth);
            }
            default:
                return -1;
        }
    }

    /// <summary>Applies lookup records at their matched positions. Nested records that change
    /// the glyph count shift later record positions by the glyph-count delta.</summary>
    private int ApplyRecords(List<ShapingGlyph> buffer, List<int> matched, int records, int count, int depth)
    {
        // Records are applied sequentially; a record referencing a lookup whose substitution
        // changes the target's glyph-count footprint creates a gap or removes the position before
        // the next record, so later positions shift by the running insertion/deletion total.
        int highWater = matched[^1] + 1;
        // highWater starts one past the last matched input and moves with each change in glyph
        // count. The caller resumes there.
        for (int i = 0; i < count; i++)
        {
            // Each SequenceLookupRecord is 4 bytes: an index into matched and the lookup index to
            // apply there.
            int seq = U16(records + 4 * i);
            int lookup = U16(records + 4 * i + 2);
            // A sequence index beyond the matched inputs is skipped, as is a position that earlier
            // deletions have pushed off the end.
            if (seq >= matched.Count) continue;
            int at = matched[seq];
            if (at >= buffer.Count) continue;
            var nested = GetLookup(lookup);
            int before = buffer.Count;
            foreach (int sub in nested.Subtables)
                if (ApplySubtable(buffer, at, nested, sub, depth + 1) >= 0) break;
            // The change in buffer length is the only signal of a nested multiple, ligature or
            // deletion. Positioning lookups always leave it at 0.
            int delta = buffer.Count - before;
            if (delta == 0) continue;
            highWater += delta;
            if (highWater < at) { delta += at - highWater; highWater = at; } // never fill a gap before the head
            // Shift this and later matched positions by the net change, clamped so the adjusted
            // sequence stays ascending.
            int from = seq + 1;
            // A deletion may not remove more entries than follow this record. from moves past the
            // entries that are dropped.
            if (delta < 0) { delta = Math.Max(delta, from - matched.Count); from -= delta; }
            // For example, matched [2,3,4] with a record at index 0 that expands glyph 2 into
            // three (delta 2) becomes [2,3,4,5,6], and highWater goes from 5 to 7. A deletion at
            // index 1 (delta -1) gives [2,3].
            var adjusted = new List<int>(matched.Count + delta);
            for (int k = 0; k < Math.Min(from, from + delta); k++) adjusted.Add(matched[k]);
            for (int k = 0; k < delta; k++) adjusted.Add(adjusted[^1] + 1);
            for (int k = from; k < matched.Count; k++) adjusted.Add(matched[k] + delta);
            matched.Clear(); matched.AddRange(adjusted);
        }
        // The result is at least one past the first input glyph, so Apply always moves forward.
        return Math.Max(highWater, matched[0] + 1);
    }

    private bool ReverseChain(List<ShapingGlyph> buffer, int pos, int sub, Lookup lookup)
    {
        // Only format 1 exists for reverse chaining; any other format does nothing.
        if (U16(sub) != 1) return false;
        int idx = Coverage(sub + U16(sub + 2), buffer[pos].Gid);
        if (idx < 0) return false;
        // Layout: coverage at +2, backtrack count at +4, backtrack coverages from +6, lookahead
        // count and coverages, then the substitute count and substitute ids indexed by coverage
        // index.
        int backtrack = U16(sub + 4);
        int look = sub + 6 + 2 * backtrack;
        int lookCount = U16(look);
        int subst = look + 2 + 2 * lookCount;
        int lookPos = pos;
        for (int i = 0; i < backtrack; i++)
        {
            int coverage = sub + U16(sub + 6 + 2 * i);
            lookPos = Previous(buffer, lookPos, lookup, g => Coverage(coverage, g) >= 0);
            if (lookPos < 0) return false;
        }
        lookPos = pos;
        for (int i = 0; i < lookCount; i++)
        {
            int coverage = sub + U16(look + 2 + 2 * i);
            // Lookahead uses non-input matching, so the feature mask is not checked there.
            lookPos = Next(buffer, lookPos, lookup, match: g => Coverage(coverage, g) >= 0);
            if (lookPos < 0) return false;
        }
        if (idx >= U16(subst)) return false;
        // The glyph is replaced in place. The buffer length never changes, which keeps the
        // backward loop in Apply valid.
        Replace(buffer[pos], U16(subst + 2 + 2 * idx));
        return true;
    }

    public bool WouldSubstitute(IEnumerable<int> lookups, bool zeroContext, params int[] glyphs)
    {
        // Does a (possibly multi-glyph) sequence substitute under the given lookups, optionally
        // with zero context? A head glyph covered by no subtable of a lookup leaves that lookup
        // out of consideration.
        if (glyphs.Length == 0) return false;
        // Lookup indices beyond the LookupList give empty lookups and are passed over.
        foreach (int lookupIndex in lookups)
        {
            var lookup = GetLookup(lookupIndex);
            if (!lookup.Subtables.Any(sub => Coverage(PrimaryCoverage(lookup.Type, sub), glyphs[0]) >= 0)) continue;
            if (lookup.Subtables.Any(sub => WouldApply(lookup.Type, sub, glyphs, zeroContext))) return true;
        }
        return false;
    }

    /// <summary>
    /// For contextual format 3, the first input coverage is not at +2. The plain form keeps it at
    /// +6, after the glyph and record counts; the chained form keeps it after the backtrack
    /// coverage array. Every other subtable type checked here has its coverage at +2.
    /// </summary>
    private int PrimaryCoverage(int type, int sub) =>
        (type == 5 || type == 6) && U16(sub) == 3
            ? (type == 5 ? sub + U16(sub + 6) : sub + U16(sub + 4 + 2 * U16(sub + 2) + 2))
            : sub + U16(sub + 2);

    private bool WouldApply(int type, int sub, int[] g, bool zeroContext)
    {
        int n = g.Length;
        int format = U16(sub);
        switch (type)
        {
            case 1: case 2: case 3:
                // Single, multiple and alternate substitutions act on exactly one glyph, so longer
                // sequences never match.
                return n == 1 && Coverage(sub + U16(sub + 2), g[0]) >= 0;
            case 4:
            {
                int idx = Coverage(sub + U16(sub + 2), g[0]);
                if (idx < 0 || idx >= U16(sub + 4)) return false;
                int set = sub + U16(sub + 6 + 2 * idx);
                for (int i = 0; i < U16(set); i++)
                {
                    int lig = set + U16(set + 2 + 2 * i);
                    // The component count, including the first glyph, must equal the sequence
                    // length. For example, [f, i] matches only a two-component ligature whose
                    // second component is i.
                    if (U16(lig + 2) != n) continue;
                    bool all = true;
                    for (int c = 1; c < n && all; c++) all = g[c] == U16(lig + 4 + 2 * (c - 1));
                    if (all) return true;
                }
                return false;
            }
            case 5: case 6:
                return WouldMatchContext(sub, chained: type == 6, format, g, zeroContext);
            case 8:
                // Reverse chaining is judged on coverage alone; its context is not checked.
                return n == 1 && format == 1 && Coverage(sub + U16(sub + 2), g[0]) >= 0;
            default:
                return false;
        }
    }

    /// <summary>Matches the sequence against a contextual subtable's input alone; backtrack and
    /// lookahead only matter when <paramref name="zeroContext"/> requires them to be empty.
    /// Format 3 needs every slot covered.</summary>
    private bool WouldMatchContext(int sub, bool chained, int format, int[] g, bool zeroContext)
    {
        int n = g.Length;
        if (format == 1 || format == 2)
        {
            if (format == 1 && Coverage(sub + U16(sub + 2), g[0]) < 0) return false;
            // The input class definition sits at +6 in the chained form and at +4 in the plain
            // form. Format 1 compares glyph ids instead.
            int inputClass = format == 2 ? sub + U16(sub + (chained ? 6 : 4)) : 0;
            int setsAt = format == 1 ? sub + 4 : chained ? sub + 10 : sub + 6;
            int cls = format == 1 ? Coverage(sub + U16(sub + 2), g[0]) : ClassOf(inputClass, g[0]);
            // A class or coverage index past the set count, or a rule set offset of 0, means no
            // rule starts with this glyph.
            if (cls >= U16(setsAt) || U16(setsAt + 2 + 2 * cls) == 0) return false;
            int rs = sub + U16(setsAt + 2 + 2 * cls);
            for (int i = 0; i < U16(rs); i++)
            {
                int rule = rs + U16(rs + 2 + 2 * i);
                int input, at;
                if (chained)
                {
                    int backtrack = U16(rule);
                    if (zeroContext && backtrack != 0) continue;
                    int inputAt = rule + 2 + 2 * backtrack;
                    input = U16(inputAt);
                    // The lookahead count sits right after the input ids. With zeroContext, a rule
                    // that needs any lookahead is rejected, just as one that needs backtrack is.
                    if (input == 0 || (zeroContext && U16(inputAt + 2 + 2 * (input - 1)) != 0)) continue;
                    at = inputAt + 2;
                }
                else { input = U16(rule); at = rule + 4; }
                // The rule's input length must equal the sequence length exactly. Longer or
                // shorter rules never count.
                if (input != n) continue;
                bool all = true;
                for (int c = 1; c < n && all; c++)
                {
                    int expected = U16(at + 2 * (c - 1));
                    all = format == 1 ? g[c] == expected : ClassOf(inputClass, g[c]) == expected;
                }
                if (all) return true;
            }
            return false;
        }
        if (format == 3)
        {
            int at;
            if (chained)
            {
                int backtrack = U16(sub + 2);
                if (zeroContext && backtrack != 0) return false;
                int inputAt = sub + 4 + 2 * backtrack;
                // In chained format 3 the lookahead count follows the n input coverage offsets, at
                // inputAt + 2 + 2n.
                if (U16(inputAt) != n || (zeroContext && U16(inputAt + 2 + 2 * n) != 0)) return false;
                at = inputAt + 2;
            }
            else
            {
                // The plain form holds the glyph count at +2 and the coverage offsets from +6.
                if (U16(sub + 2) != n) return false;
                at = sub + 6;
            }
            // Slot k's coverage offset sits at at + 2k.
            for (int k = 1; k < n; k++)
                if (Coverage(sub + U16(at + 2 * k), g[k]) < 0) return false;
            return true;
        }
        return false;
    }

    /// <summary>The byte size of a GPOS value record of the given format.</summary>
    private static int ValueSize(int format) => 2 * System.Numerics.BitOperations.PopCount(unchecked((uint)(format & 0xFF)));

    private void ApplyValue(ShapingGlyph g, int sub, int record, int format)
    {
        // Only the XPlacement, YPlacement, XAdvance and YAdvance fields are read, in that order.
        // Device-table offsets that follow them count in ValueSize for record strides but are not
        // applied here.
        int at = record;
        if ((format & 0x0001) != 0) { g.XOffset += S16(at); at += 2; }
        if ((format & 0x0002) != 0) { g.YOffset += S16(at); at += 2; }
        if ((format & 0x0004) != 0) { g.XAdvance += S16(at); at += 2; }
        if ((format & 0x0008) != 0) { g.YAdvance += S16(at); }
    }

    private int Pair(List<ShapingGlyph> buffer, int pos, Lookup lookup, int sub)
    {
        int format = U16(sub);
        int idx = Coverage(sub + U16(sub + 2), buffer[pos].Gid);
        if (idx < 0) return -1;
        // The second glyph is found with non-input matching, so it need not carry the feature
        // mask. A non-ignored glyph that follows is always the pair partner.
        int second = Next(buffer, pos, lookup);
        if (second < 0) return -1;
        // The value formats for the first and second glyph set the size of each value record.
        int f1 = U16(sub + 4), f2 = U16(sub + 6);
        int s1 = ValueSize(f1), s2 = ValueSize(f2);
        if (format == 1)
        {
            if (idx >= U16(sub + 8)) return -1;
            // A PairSet holds a count and then records of the second glyph id followed by the two
            // value records, sorted by glyph id, which the binary search below depends on. For
            // example, formats 0x0004 and 0 give a 4-byte stride.
            int pairSet = sub + U16(sub + 10 + 2 * idx);
            int count = U16(pairSet);
            int stride = 2 + s1 + s2;
            int lo = 0, hi = count - 1, gid2 = buffer[second].Gid;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2, rec = pairSet + 2 + mid * stride;
                int key = U16(rec);
                if (key == gid2)
                {
                    ApplyValue(buffer[pos], sub, rec + 2, f1);
                    ApplyValue(buffer[second], sub, rec + 2 + s1, f2);
                    // When the second glyph has no value record it is returned as the next start,
                    // so it can open its own pair; otherwise processing resumes after it.
                    return f2 == 0 ? second : second + 1;
                }
                if (key < gid2) lo = mid + 1; else hi = mid - 1;
            }
            return -1;
        }
        if (format == 2)
        {
            // Class definitions for the first and second glyph sit at +8 and +10, and the class
            // counts at +12 and +14.
            int cls1 = ClassOf(sub + U16(sub + 8), buffer[pos].Gid);
            int cls2 = ClassOf(sub + U16(sub + 10), buffer[second].Gid);
            int classes1 = U16(sub + 12), classes2 = U16(sub + 14);
            if (cls1 >= classes1 || cls2 >= classes2) return -1;
            // The Class1 × Class2 matrix starts at +16. For example, with 3 second classes, class
            // pair (1, 2) and 2-byte records, the record is at sub + 16 + 5·2 = sub + 26.
            int rec = sub + 16 + (cls1 * classes2 + cls2) * (s1 + s2);
            ApplyValue(buffer[pos], sub, rec, f1);
            ApplyValue(buffer[second], sub, rec + s1, f2);
            return f2 == 0 ? second : second + 1;
        }
        return -1;
    }

    // Anchor coordinates in design units, or null when the offset lies outside the table.
    private (int X, int Y)? Anchor(int offset)
    {
        // An anchor table holds its format at +0, X at +2 and Y at +4. Format-specific extra data
        // is not read. An offset of 0 means no anchor.
        return offset <= 0 || offset >= _d.Length ? null : (S16(offset + 2), S16(offset + 4));
    }

    private int Cursive(List<ShapingGlyph> buffer, int pos, Lookup lookup, int sub)
    {
        int cov = sub + U16(sub + 2);
        int idx = Coverage(cov, buffer[pos].Gid);
        if (idx < 0) return -1;
        // Cursive attachment joins only adjacent non-ignored glyphs, and both must be covered by
        // the same coverage table.
        int next = Next(buffer, pos, lookup);
        if (next < 0) return -1;
        int idx2 = Coverage(cov, buffer[next].Gid);
        if (idx2 < 0) return -1;
        // Entry/exit records are 4 bytes from +6, entry offset first and exit offset second, both
        // relative to the subtable. A missing anchor on either side cancels the join.
        int exit = U16(sub + 6 + 4 * idx + 2);
        int entry = U16(sub + 6 + 4 * idx2);
        if (exit == 0 || entry == 0) return -1;
        var exitAnchor = Anchor(sub + exit);
        var entryAnchor = Anchor(sub + entry);
        if (exitAnchor == null || entryAnchor == null) return -1;
        var exitAt = exitAnchor.Value;
        var entryAt = entryAnchor.Value;
        var left = buffer[pos];
        var right = buffer[next];
        // The second glyph's origin moves so the anchors meet; standard application sets the
        // pen advance so the right glyph sits at the entry anchor.
        if ((lookup.Flag & RightToLeft) == 0)
        {
            // Left to right, the left glyph's advance ends at its exit anchor, and the right glyph
            // moves back by its entry X. For example, exit X 500 gives the left glyph an advance
            // of 500, and entry X 20 takes 20 off both the right glyph's advance and its offset.
            left.XAdvance = exitAt.X + left.XOffset;
            int shift = entryAt.X + right.XOffset;
            right.XAdvance -= shift;
            right.XOffset -= shift;
        }
        else
        {
            // Right to left, the roles swap: the left glyph is shifted by its exit X, and the
            // right glyph's advance ends at its entry anchor.
            int shift = exitAt.X + left.XOffset;
            left.XAdvance -= shift;
            left.XOffset -= shift;
            right.XAdvance = entryAt.X + right.XOffset;
        }
        // Vertically, the right glyph is raised so its entry anchor meets the left glyph's exit.
        // For example, exit Y 100 and entry Y 40 give a YOffset 60 above the left glyph's.
        right.YOffset = left.YOffset + exitAt.Y - entryAt.Y;
        right.CursiveAttached = true;
        // Returning next lets the following glyph start its own cursive join onto this one.
        return next;
    }

    private int MarkAttachment(List<ShapingGlyph> buffer, int pos, Lookup lookup, int sub, int type)
    {
        var markGlyph = buffer[pos];
        int markCov = Coverage(sub + U16(sub + 2), markGlyph.Gid);
        if (markCov < 0) return -1;
        int baseAt = -1;
        // The search runs backwards over joiners. Lookup flags are not consulted except by the
        // mark filter in mark-to-mark.
        for (int i = pos - 1; i >= 0; i--)
        {
            var candidate = buffer[i];
            if (SkippableJoiner(candidate, true)) continue;
            // Mark-to-mark attaches only to the nearest preceding mark that passes the filter and
            // shares a base. Any other glyph in the way ends the search with no attachment.
            if (type == 6)
            {
                if (candidate.Class == GlyphClass.Mark && IgnoredByMarkFilter(candidate, lookup)) continue;
                if (candidate.Class != GlyphClass.Mark || !SameBase(markGlyph, candidate)) break;
                baseAt = i;
                break;
            }
            // Mark-to-base and mark-to-ligature pass over every mark and attach to the first
            // non-mark before it.
            if (candidate.Class != GlyphClass.Mark) { baseAt = i; break; }
        }
        if (baseAt < 0) return -1;
        var baseGlyph = buffer[baseAt];
        int baseCov = Coverage(sub + U16(sub + 4), baseGlyph.Gid);
        if (baseCov < 0) return -1;
        // Subtable layout: mark coverage at +2, base coverage at +4, mark class count at +6, the
        // mark array at +8 and the base, ligature or mark2 array at +10.
        int classCount = U16(sub + 6);
        int markArray = sub + U16(sub + 8);
        int baseArray = sub + U16(sub + 10);
        if (markCov >= U16(markArray)) return -1;
        // MarkArray records are 4 bytes: the mark class and an anchor offset relative to the
        // MarkArray.
        int markClass = U16(markArray + 2 + 4 * markCov);
        var markAnchor = Anchor(markArray + U16(markArray + 2 + 4 * markCov + 2));
        if (markClass >= classCount || markAnchor == null) return -1;
        int anchorOffset;
        if (type == 5)
        {
            if (baseCov >= U16(baseArray)) return -1;
            // Each LigatureAttach table holds a component count and then classCount anchor offsets
            // per component. For example, with 2 classes, component 1 and mark class 1, the offset
            // is read at +2 + (1·2 + 1)·2 = +8.
            int ligatureArray = baseArray + U16(baseArray + 2 + 2 * baseCov);
            int components = U16(ligatureArray);
            if (components == 0) return -1;
            // A mark that belongs to a component of this ligature attaches to that component;
            // otherwise to the last component.
            int component = markGlyph.LigatureId != 0 && markGlyph.LigatureId == baseGlyph.LigatureId && markGlyph.LigatureComponent > 0
                ? Math.Min(markGlyph.LigatureComponent, components) - 1 : components - 1;
            anchorOffset = U16(ligatureArray + 2 + (component * classCount + markClass) * 2);
            if (anchorOffset == 0) return -1;
            anchorOffset += ligatureArray;
        }
        else
        {
            if (baseCov >= U16(baseArray)) return -1;
            // Mark-to-base and mark-to-mark share the layout of one row of classCount anchor
            // offsets per covered base.
            anchorOffset = U16(baseArray + 2 + (baseCov * classCount + markClass) * 2);
            if (anchorOffset == 0) return -1;
            anchorOffset += baseArray;
        }
        var baseAnchor = Anchor(anchorOffset);
        if (baseAnchor == null) return -1;
        // AttachTo records the base's buffer index at the time of attachment, so later insertions
        // or deletions before it leave the index stale.
        markGlyph.AttachTo = baseAt;
        // The offsets are overwritten, not accumulated, so earlier adjustments to the mark's
        // placement are dropped.
        markGlyph.XOffset = baseAnchor.Value.X - markAnchor.Value.X;
        markGlyph.YOffset = baseAnchor.Value.Y - markAnchor.Value.Y;
        // Attached marks take no advance unless the caller asked to keep it.
        if (!t_keepMarkAdvance) { markGlyph.XAdvance = 0; markGlyph.YAdvance = 0; }
        return pos + 1;
    }

    // ---------------------------------------------------------------- coverage / classes

    /// <returns>The coverage *index* of the glyph, or -1.</returns>
    private int Coverage(int table, int gid)
    {
        // Format 1 is a sorted glyph array, and the coverage index is the glyph's position in it.
        // Format 2 is a sorted list of 6-byte ranges (start, end, start index).
        int format = U16(table);
        if (format == 1)
        {
            int lo = 0, hi = U16(table + 2) - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                int g = U16(table + 4 + 2 * mid);
                if (g == gid) return mid;
                if (g < gid) lo = mid + 1; else hi = mid - 1;
            }
            return -1;
        }
        if (format == 2)
        {
            int lo = 0, hi = U16(table + 2) - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2, rec = table + 4 + 6 * mid;
                int start = U16(rec), end = U16(rec + 2);
                if (gid < start) hi = mid - 1;
                else if (gid > end) lo = mid + 1;
                else return U16(rec + 4) + gid - start;
            }
        }
        return -1;
    }

    /// <summary>
    /// Class definitions inside this GSUB/GPOS table are read with the same parser that GDEF uses.
    /// </summary>
    private int ClassOf(int table, int gid) => Gdef.ClassDef(_d, table, gid);

    /// <summary>GDEF glyph classes, mark-attachment classes, and mark glyph sets.</summary>
    internal sealed class Gdef
    {
        /// <summary>
        /// The GDEF bytes, with offsets of its sub-tables; 0 means the sub-table is absent.
        /// </summary>
        private readonly byte[] _d;
        private readonly int _glyphClassDef, _markAttachClassDef, _markGlyphSets;

        public Gdef(byte[] data)
        {
            _d = data;
            // GDEF header: glyph class definition at +4 and mark attachment class definition at
            // +10. The mark glyph sets offset at +12 exists only from version 1.2.
            _glyphClassDef = U16(data, 4);
            _markAttachClassDef = U16(data, 10);
            _markGlyphSets = U16(data, 0) == 1 && U16(data, 2) >= 2 ? U16(data, 12) : 0;
        }

        private static int U16(byte[] d, int pos) => pos < 0 || pos + 2 > d.Length ? 0 : BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(pos));

        public bool HasGlyphClasses => _glyphClassDef != 0;

        /// <summary>
        /// The class value is cast straight to GlyphClass; glyphs missing from the table get 0.
        /// </summary>
        public GlyphClass ClassOf(int gid) => _glyphClassDef == 0 ? GlyphClass.Unknown : (GlyphClass)(byte)ClassDef(_d, _glyphClassDef, gid);

        public int MarkAttachClass(int gid) => _markAttachClassDef == 0 ? 0 : ClassDef(_d, _markAttachClassDef, gid);

        public bool InMarkSet(int set, int gid)
        {
            // MarkGlyphSetsDef layout: format at +0, set count at +2 and 32-bit coverage offsets
            // from +4, relative to the MarkGlyphSetsDef.
            if (_markGlyphSets == 0 || set >= U16(_d, _markGlyphSets + 2)) return false;
            int coverage = _markGlyphSets + (int)BinaryPrimitives.ReadUInt32BigEndian(_d.AsSpan(_markGlyphSets + 4 + 4 * set));
            int format = U16(_d, coverage);
            if (format == 1)
            {
                int count = U16(_d, coverage + 2);
                // Coverage is scanned linearly here, not binary searched as in Coverage above.
                for (int i = 0; i < count; i++) if (U16(_d, coverage + 4 + 2 * i) == gid) return true;
            }
            else if (format == 2)
            {
                int count = U16(_d, coverage + 2);
                for (int i = 0; i < count; i++)
                {
                    int rec = coverage + 4 + 6 * i;
                    if (gid >= U16(_d, rec) && gid <= U16(_d, rec + 2)) return true;
                }
            }
            return false;
        }

        public static int ClassDef(byte[] d, int table, int gid)
        {
            // A zero or out-of-range table offset means every glyph is class 0.
            if (table <= 0 || table + 4 > d.Length) return 0;
            int format = U16(d, table);
            if (format == 1)
            {
                // Format 1 is a class array for consecutive glyphs from start. For example, start
                // 50 and count 3 covers glyphs 50–52, and glyph 52 reads the third entry.
                int start = U16(d, table + 2), count = U16(d, table + 4);
                if (gid < start || gid >= start + count) return 0;
                return U16(d, table + 6 + 2 * (gid - start));
            }
            if (format == 2)
            {
                // Format 2 is a sorted list of 6-byte ranges (start, end, class), found by binary
                // search. A glyph in no range is class 0.
                int lo = 0, hi = U16(d, table + 2) - 1;
                while (lo <= hi)
                {
                    int mid = (lo + hi) / 2, rec = table + 4 + 6 * mid;
                    int start = U16(d, rec), end = U16(d, rec + 2);
                    if (gid < start) hi = mid - 1;
                    else if (gid > end) lo = mid + 1;
                    else return U16(d, rec + 4);
                }
            }
            return 0;
        }
    }
}
