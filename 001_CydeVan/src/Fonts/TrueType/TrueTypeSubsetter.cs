/*
 * Builds a standalone glyf-based TrueType font that holds only .notdef, the requested glyphs and
 * every component those glyphs reference. Subset collects glyph ids with a stack, then rebuilds
 * glyf and a long-format loca that keeps one entry per original glyph id, so ids do not change and
 * dropped glyphs become empty. It copies a fixed set of other tables, shortens post, and passes
 * everything to WriteFont, which lays out the table directory and sets the head checksum. An
 * optional delegate supplies glyph bytes in place of the glyf table, both when finding components
 * and when writing.
 */
using System.Buffers.Binary;
using System.Text;

namespace CydeVan.Fonts.TrueType;

/// <summary>Builds a subset TrueType font (glyf outlines only) containing notdef, the given glyphs and their components.</summary>
internal static class TrueTypeSubsetter
{
    // Tables copied into the subset; glyf and loca are rebuilt, post is truncated.
    private static readonly string[] TablesToKeep =
    [
        "head", "hhea", "maxp", "hmtx", "loca", "glyf",
        "cvt ", "fpgm", "prep", "OS/2", "name", "post"
    ];

    public static byte[] Subset(TrueTypeFont font, IEnumerable<int> glyphIds, Func<int, byte[]>? glyphDescriptions = null)
    {
        if (font.IsCff) throw new InvalidOperationException("CFF fonts cannot be subset by this subsetter.");
        int numGlyphs = font.NumGlyphs;
        var loca = ReadLoca(font, numGlyphs);
        var glyf = font.GetTable("glyf");

        var keep = new SortedSet<int> { 0 };            // .notdef
        // Requested ids outside 0 to NumGlyphs - 1 are discarded here.
        var stack = new Stack<int>(glyphIds.Where(g => g >= 0 && g < numGlyphs));
        while (stack.Count > 0)
        {
            int gid = stack.Pop();
            // Add fails for 0 because it was seeded above, so the gid != 0 test still lets an
            // explicitly requested .notdef have its components followed; any other repeat is
            // skipped, which also stops composites that reference each other from looping.
            if (!keep.Add(gid) && gid != 0) continue;
            foreach (var comp in GetComponents(Glyph(glyf, loca, gid, glyphDescriptions)))
                if (comp < numGlyphs && !keep.Contains(comp)) stack.Push(comp);
        }

        using var glyfOut = new MemoryStream();
        // One 4-byte entry per original glyph plus a final end offset. Keeping glyphs 0 (20 bytes)
        // and 2 (30 bytes, padded to 32) out of 3 gives 0, 20, 20, 52; glyph 1 has zero length.
        var newLoca = new byte[(numGlyphs + 1) * 4];
        for (int gid = 0; gid < numGlyphs; gid++)
        {
            BinaryPrimitives.WriteUInt32BigEndian(newLoca.AsSpan(gid * 4), (uint)glyfOut.Length);
            if (!keep.Contains(gid)) continue;
            var description = Glyph(glyf, loca, gid, glyphDescriptions);
            if (description.IsEmpty) continue;
            // Each glyph is padded to a 4-byte boundary so every loca offset stays aligned.
            glyfOut.Write(description);
            while (glyfOut.Length % 4 != 0) glyfOut.WriteByte(0);
        }
        BinaryPrimitives.WriteUInt32BigEndian(newLoca.AsSpan(numGlyphs * 4), (uint)glyfOut.Length);

        // Ordinal sorting puts table records in ascending tag order, which the directory format
        // requires.
        var output = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var tag in TablesToKeep)
        {
            if (!font.HasTable(tag)) continue;
            byte[] bytes = tag switch
            {
                "glyf" => glyfOut.ToArray(),
                "loca" => newLoca,
                "head" => font.GetTable(tag).ToArray(),
                "post" => TruncatePost(font.GetTable(tag)),
                _ => font.GetTable(tag).ToArray(),
            };
            if (tag == "head")
            {
                // Zeroing checksumAdjustment before the checksums is what lets WriteFont compute
                // it from the whole file. indexToLocFormat must be 1 because newLoca always uses
                // 32-bit offsets, whatever the source format was.
                BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(8), 0); // checksumAdjustment, recomputed below
                BinaryPrimitives.WriteInt16BigEndian(bytes.AsSpan(50), 1); // indexToLocFormat = long
            }
            output[tag] = bytes;
        }
        if (!output.ContainsKey("loca")) output["loca"] = newLoca;
        if (!output.ContainsKey("glyf")) output["glyf"] = glyfOut.ToArray();
        return WriteFont(output);
    }

    /// <summary>Replaces the post table with a version 3.0 header (no glyph names), keeping its metric fields.</summary>
    private static byte[] TruncatePost(ReadOnlySpan<byte> post)
    {
        // A version 3.0 post table is just the 32-byte header with no glyph names; a table shorter
        // than that is copied unchanged.
        if (post.Length < 32) return post.ToArray();
        var bytes = post.Slice(0, 32).ToArray();
        BinaryPrimitives.WriteUInt32BigEndian(bytes, 0x00030000);
        return bytes;
    }

    private static long[] ReadLoca(TrueTypeFont font, int numGlyphs)
    {
        var loca = font.GetTable("loca");
        var result = new long[numGlyphs + 1];
        // Short entries store offset / 2, so 0x0010 means byte 32; entries past the end of the
        // table repeat the previous value, which makes those glyphs empty.
        bool shortFormat = font.IndexToLocFormat == 0;
        for (int i = 0; i <= numGlyphs; i++)
        {
            result[i] = shortFormat
                ? (2 * i + 2 <= loca.Length ? BinaryPrimitives.ReadUInt16BigEndian(loca.Slice(2 * i)) * 2L : result[Math.Max(0, i - 1)])
                : (4 * i + 4 <= loca.Length ? BinaryPrimitives.ReadUInt32BigEndian(loca.Slice(4 * i)) : result[Math.Max(0, i - 1)]);
        }
        return result;
    }

    private static ReadOnlySpan<byte> Glyph(ReadOnlySpan<byte> glyf, long[] loca, int gid, Func<int, byte[]>? glyphDescriptions)
    {
        // When a delegate is given, loca and glyf are not consulted at all.
        if (glyphDescriptions != null) return glyphDescriptions(gid);
        if (gid + 1 >= loca.Length) return default;
        int start = (int)loca[gid], end = (int)loca[gid + 1];
        if (end <= start || end > glyf.Length) return default;
        return glyf.Slice(start, end - start);
    }

    /// <summary>
    /// Composite glyphs have a negative contour count and, after the 10-byte header, a chain of
    /// records: flags, glyph index, two arguments (4 bytes if bit 0 is set, else 2) and an optional
    /// 2, 4 or 8-byte transform. For example flags 0x0021 means word arguments and another record
    /// follows.
    /// </summary>
    private static List<int> GetComponents(ReadOnlySpan<byte> glyph)
    {
        var result = new List<int>();
        if (glyph.Length < 10) return result;
        short contours = BinaryPrimitives.ReadInt16BigEndian(glyph);
        if (contours >= 0) return result;         // simple glyph
        int p = 10;
        int end = glyph.Length;
        while (p + 4 <= end)
        {
            int flags = BinaryPrimitives.ReadUInt16BigEndian(glyph.Slice(p));
            int glyphIndex = BinaryPrimitives.ReadUInt16BigEndian(glyph.Slice(p + 2));
            result.Add(glyphIndex);
            p += 4;
            p += (flags & 0x0001) != 0 ? 4 : 2;   // ARG_1_AND_2_ARE_WORDS
            if ((flags & 0x0008) != 0) p += 2;    // WE_HAVE_A_SCALE
            else if ((flags & 0x0040) != 0) p += 4; // WE_HAVE_AN_X_AND_Y_SCALE
            else if ((flags & 0x0080) != 0) p += 8; // WE_HAVE_A_TWO_BY_TWO
            if ((flags & 0x0020) == 0) break;     // MORE_COMPONENTS
        }
        return result;
    }

    private static byte[] WriteFont(SortedDictionary<string, byte[]> tables)
    {
        int n = tables.Count;
        // With all 12 tables, entrySelector is 3, searchRange 128 and rangeShift 192 - 128 = 64.
        int entrySelector = (int)Math.Floor(Math.Log2(n));
        int searchRange = (1 << entrySelector) * 16;
        int dirSize = 12 + 16 * n;
        using var ms = new MemoryStream();
        var header = new byte[dirSize];
        BinaryPrimitives.WriteUInt32BigEndian(header, 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)n);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(6), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(8), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(10), (ushort)(n * 16 - searchRange));
        // The directory is written first only to reserve space; its records are filled in during
        // the loop and copied over the start of the result afterwards.
        ms.Write(header);
        int i = 0; int headOffset = -1;
        foreach (var (tag, data) in tables)
        {
            int offset = (int)ms.Length;
            if (tag == "head") headOffset = offset;
            int rec = 12 + 16 * i++;
            Encoding.ASCII.GetBytes(tag).CopyTo(header, rec);
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(rec + 4), Checksum(data));
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(rec + 8), (uint)offset);
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(rec + 12), (uint)data.Length);
            ms.Write(data);
            while (ms.Length % 4 != 0) ms.WriteByte(0);
        }
        var result = ms.ToArray();
        header.CopyTo(result, 0);
        if (headOffset >= 0)
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(headOffset + 8), 0xB1B0AFBA - Checksum(result));
        return result;
    }

    /// <summary>
    /// Sums big-endian 32-bit words with wraparound and pads a short tail with zeros; bytes 00 00
    /// 00 01 02 sum to 1 + 0x02000000.
    /// </summary>
    private static uint Checksum(byte[] data)
    {
        uint sum = 0;
        int i = 0;
        for (; i + 4 <= data.Length; i += 4) sum += BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(i));
        if (i < data.Length) { var tail = new byte[4]; data.AsSpan(i).CopyTo(tail); sum += BinaryPrimitives.ReadUInt32BigEndian(tail); }
        return sum;
    }
}
