/*
 * Builds a kerning lookup for a TrueTypeFont, taking pair-positioning lookups of the GPOS 'kern'
 * feature, or format-0 subtables of the legacy kern table when GPOS yields nothing. Load parses
 * once: glyph-specific pairs go into a dictionary and class-based subtables into a list of class
 * matrices. Get consults the dictionary first and then each class matrix in load order. Offsets
 * are read big-endian straight from the table bytes. Malformed offsets surface as range or
 * overflow exceptions, which Load absorbs, keeping whatever was parsed before the failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Buffers.Binary;
using System.Text;

namespace CydeVan.Fonts.TrueType;

/// <summary>
/// Kerning from GPOS PairPos lookups or format-0 'kern' subtables: glyphID pair → FUnits to add to the first glyph's advance.
/// </summary>
internal sealed class KerningTable
{
    /// <summary>
    /// Exact pairs map to an XAdvance change in FUnits, filled with TryAdd, so the first value read
    /// for a pair is kept and later lookups or subtables cannot override it.
    /// </summary>
    private readonly Dictionary<(int L, int R), int> _pairs = new();
    private readonly List<ClassPairs> _classPairs = new();

    /// <summary>
    /// Holds one PairPos format-2 subtable: the first glyphs it covers, glyph-to-class maps for
    /// both sides, and a row-major class1 × class2 matrix of XAdvance values.
    /// </summary>
    private sealed class ClassPairs
    {
        public required HashSet<int> Coverage;
        public required Dictionary<int, int> Class1;
        public required Dictionary<int, int> Class2;
        public required int Class2Count;
        public required short[] Values;
    }

    private KerningTable() { }

    /// <summary>Parse GPOS 'kern' lookups (pair + class-based), falling back to format-0 'kern' table subtables.</summary>
    public static KerningTable Load(TrueTypeFont font)
    {
        var kt = new KerningTable();
        try
        {
            // Prefer GPOS PairPos lookups (modern fonts use GPOS for kerning);
            // fall back to the legacy kern table.
            var gpos = font.GetTable("GPOS");
            // If GPOS parsing throws, control jumps to the catch below, so the kern table is not
            // tried.
            if (gpos.Length > 0) kt.LoadGpos(gpos.ToArray());
            if (kt._pairs.Count == 0 && kt._classPairs.Count == 0)
            {
                var data = font.GetTable("kern");
                if (data.Length > 0) kt.LoadKern(data.ToArray());
            }
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException) { }
        return kt;
    }

    public bool IsEmpty => _pairs.Count == 0 && _classPairs.Count == 0;

    /// <summary>Total kerning adjustment in FUnits for left glyph followed by right glyph.</summary>
    public int Get(int left, int right)
    {
        // Exact pairs take priority. Class subtables are then searched in load order and the first
        // nonzero cell wins, so a zero cell lets a later subtable answer. A glyph missing from a
        // class map counts as class 0; e.g. left in class 2, right in class 3, Class2Count 5 gives
        // index 13.
        if (_pairs.TryGetValue((left, right), out int v)) return v;
        foreach (var cp in _classPairs)
        {
            if (!cp.Coverage.Contains(left)) continue;
            int c1 = cp.Class1.GetValueOrDefault(left);
            int c2 = cp.Class2.GetValueOrDefault(right);
            int i = c1 * cp.Class2Count + c2;
            if (i >= 0 && i < cp.Values.Length && cp.Values[i] != 0)
                return cp.Values[i];
        }
        return 0;
    }

    private static ushort U16(byte[] d, int p) => BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(p, 2));
    private static short S16(byte[] d, int p) => BinaryPrimitives.ReadInt16BigEndian(d.AsSpan(p, 2));

    private void LoadKern(byte[] d)
    {
        // Only a header whose 16-bit version is 0 is parsed; anything else leaves the table empty.
        if (U16(d, 0) != 0) return;
        int nTables = U16(d, 2);
        int p = 4;
        for (int t = 0; t < nTables && p + 6 <= d.Length; t++)
        {
            // Each subtable header is version, length and coverage, with the format in the
            // coverage high byte; only horizontal format-0 subtables that are neither minimum nor
            // cross-stream are used.
            int length = U16(d, p + 2);
            ushort coverage = U16(d, p + 4);
            bool horizontal = (coverage & 1) != 0;
            bool minimum = (coverage & 2) != 0;
            bool cross = (coverage & 4) != 0;
            int format = coverage >> 8;
            if (format == 0 && horizontal && !minimum && !cross)
            {
                int n = U16(d, p + 6);
                // Pairs start after the 8-byte format-0 header (pair count plus three search
                // fields), each 6 bytes: left glyph, right glyph, signed value.
                int q = p + 14;
                for (int i = 0; i < n && q + 6 <= d.Length; i++, q += 6)
                    _pairs.TryAdd((U16(d, q), U16(d, q + 2)), S16(d, q + 4));
            }
            // Stepping at least 6 bytes keeps the loop advancing when a subtable reports length 0.
            p += Math.Max(6, length);
        }
    }

    /// <summary>
    /// Read `kern` feature PairPos lookups out of GPOS:
    /// Format 1 = glyph-specific pairs, Format 2 = class-based.
    /// </summary>
    private void LoadGpos(byte[] d)
    {
        // Offsets 6 and 8 of the GPOS header hold the FeatureList and LookupList offsets.
        int featureListOff = U16(d, 6);
        int lookupListOff = U16(d, 8);

        // Collect lookup indices used by the 'kern' feature.
        var kernLookups = new HashSet<int>();
        {
            int n = U16(d, featureListOff);
            for (int i = 0; i < n; i++)
            {
                // A feature record is a 4-byte tag plus a 2-byte offset to a feature table whose
                // lookup count sits at offset 2; the HashSet merges indices shared by several
                // 'kern' features.
                int rec = featureListOff + 2 + i * 6;
                if (Encoding.ASCII.GetString(d, rec, 4) != "kern") continue;
                int fOff = featureListOff + U16(d, rec + 4);
                int cnt = U16(d, fOff + 2);
                for (int j = 0; j < cnt; j++) kernLookups.Add(U16(d, fOff + 4 + j * 2));
            }
        }

        int lCount = U16(d, lookupListOff);
        // Ascending order plus TryAdd makes lower-numbered lookups win conflicting pairs.
        foreach (int li in kernLookups.OrderBy(x => x))
        {
            if (li >= lCount) continue;
            int lOff = lookupListOff + U16(d, lookupListOff + 2 + li * 2);
            int type = U16(d, lOff);
            int subCount = U16(d, lOff + 4);
            for (int s = 0; s < subCount; s++)
            {
                int sub = lOff + U16(d, lOff + 6 + s * 2);
                int t = type;
                if (type == 9) // extension lookup
                {
                    // The extension subtable holds the real lookup type at offset 2 and, at offset
                    // 4, a 32-bit offset to the wrapped subtable, relative to itself.
                    t = U16(d, sub + 2);
                    sub += (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(sub + 4, 4));
                }
                if (t == 2) LoadPairPos(d, sub);
            }
        }
    }

    private void LoadPairPos(byte[] d, int sub)
    {
        int fmt = U16(d, sub);
        // Header fields are format, coverage offset and the value formats of the first and second
        // glyph's records; only the first record's XAdvance is kept.
        var cov = ReadCoverage(d, sub + U16(d, sub + 2));
        int vf1 = U16(d, sub + 4);
        int vf2 = U16(d, sub + 6);
        int rec1Size = ValueSize(vf1);
        int xaOff = XAdvanceOffset(vf1);

        if (fmt == 1)
        {
            int pvcCount = U16(d, sub + 8);
            // Pair set i belongs to the i-th coverage glyph; sets beyond the coverage list are
            // skipped.
            for (int i = 0; i < pvcCount && i < cov.Count; i++)
            {
                int pvt = sub + U16(d, sub + 10 + i * 2);
                int pairCount = U16(d, pvt);
                int rec2Size = ValueSize(vf2);
                int recSize = 2 + rec1Size + rec2Size;
                for (int pr = 0; pr < pairCount; pr++)
                {
                    // A record is the second glyph ID followed by both value records; e.g. vf1
                    // 0x0004 and vf2 0 give 4 bytes.
                    int rec = pvt + 2 + pr * recSize;
                    int right = U16(d, rec);
                    if (xaOff >= 0)
                    {
                        short v = S16(d, rec + 2 + xaOff);
                        // Zeros are not stored, so a later lookup can still supply that pair.
                        if (v != 0) _pairs.TryAdd((cov[i], right), v);
                    }
                }
            }
        }
        else if (fmt == 2 && xaOff >= 0)
        {
            var cd1 = ReadClassDef(d, sub + U16(d, sub + 8));
            var cd2 = ReadClassDef(d, sub + U16(d, sub + 10));
            int c1Count = U16(d, sub + 12);
            int c2Count = U16(d, sub + 14);
            // Class-count products above a million are rejected before the matrix is allocated.
            if ((long)c1Count * c2Count > 1_000_000) return; // corrupt
            var values = new short[c1Count * c2Count];
            int recSize = rec1Size + ValueSize(vf2);
            // Class1 records begin at offset 16, one per class pair in row-major order, matching
            // the index Get computes.
            int p = sub + 16;
            for (int a = 0; a < c1Count; a++)
                for (int b = 0; b < c2Count; b++)
                {
                    values[a * c2Count + b] = S16(d, p + xaOff);
                    p += recSize;
                }
            _classPairs.Add(new ClassPairs
            {
                Coverage = cov.ToHashSet(),
                Class1 = cd1,
                Class2 = cd2,
                Class2Count = c2Count,
                Values = values,
            });
        }
    }

    /// <summary>Byte size of a ValueRecord for the given value-format bitmask.</summary>
    private static int ValueSize(int format) => (BitOperations.PopCount((uint)(format & 0xFF))) * 2;

    /// <summary>Byte offset of XAdvance within a ValueRecord, or -1 if absent.</summary>
    private static int XAdvanceOffset(int format)
    {
        // XPlacement (0x1) and YPlacement (0x2) precede XAdvance; e.g. format 0x0005 gives offset
        // 2, and ValueSize gives 4 bytes.
        if ((format & 0x0004) == 0) return -1;
        int off = 0;
        if ((format & 0x0001) != 0) off += 2;  // XPlacement
        if ((format & 0x0002) != 0) off += 2;  // YPlacement
        return off;                             // XAdvance is next
    }

    private static List<int> ReadCoverage(byte[] d, int pos)
    {
        var result = new List<int>();
        int fmt = U16(d, pos);
        // Format 1 lists glyph IDs; format 2 ranges are expanded in record order without reading
        // their start-coverage-index field, so list position serves as the coverage index. Other
        // formats give an empty list.
        int count = U16(d, pos + 2);
        if (fmt == 1)
        {
            for (int i = 0; i < count; i++) result.Add(U16(d, pos + 4 + i * 2));
        }
        else if (fmt == 2)
        {
            for (int i = 0; i < count; i++)
            {
                int r = pos + 4 + i * 6;
                ushort start = U16(d, r), end = U16(d, r + 2);
                // RangeRecords are attacker-controlled — cap the expansion.
                for (int g = start; g <= end && result.Count < 70_000; g++) result.Add(g);
            }
        }
        return result;
    }

    private static Dictionary<int, int> ReadClassDef(byte[] d, int pos)
    {
        var map = new Dictionary<int, int>();
        int fmt = U16(d, pos);
        // Format 1 assigns classes to consecutive glyphs from a start glyph; in format 2 later
        // ranges overwrite earlier ones and expansion stops at 70,000 entries.
        if (fmt == 1)
        {
            int startGlyph = U16(d, pos + 2);
            int n = U16(d, pos + 4);
            for (int i = 0; i < n; i++) map[startGlyph + i] = U16(d, pos + 6 + i * 2);
        }
        else if (fmt == 2)
        {
            int n = U16(d, pos + 2);
            for (int i = 0; i < n; i++)
            {
                int r = pos + 4 + i * 6;
                ushort start = U16(d, r), end = U16(d, r + 2);
                int cls = U16(d, r + 4);
                for (int g = start; g <= end && map.Count < 70_000; g++) map[g] = cls;
            }
        }
        return map;
    }
}
