using System.Text;

namespace CydeVan.Fonts;

/// <summary>Writes the /ToUnicode CMap of an Identity-H font: two-byte glyph ids to their text.</summary>
internal static class ToUnicodeCMap
{
    /// <summary>Entries with empty text are left out; at most 100 entries go in one block.</summary>
    public static byte[] Build(IReadOnlyDictionary<int, string> glyphToText)
    {
        var ranges = new List<(int First, int Last, int Unicode)>();
        var chars = new List<(int Gid, string Text)>();
        foreach (var (gid, text) in glyphToText.Where(e => e.Value.Length > 0).OrderBy(e => e.Key))
        {
            // Consecutive glyphs with consecutive single characters share one bfrange, which may
            // only vary the last byte of the code and of the destination.
            if (text.Length == 1 && ranges.Count > 0 && ranges[^1] is var (first, last, unicode)
                && gid == last + 1 && text[0] == unicode + gid - first && (gid & 0xFF) != 0 && (text[0] & 0xFF) != 0)
            {
                ranges[^1] = (first, gid, unicode);
            }
            else if (text.Length == 1)
            {
                ranges.Add((gid, gid, text[0]));
            }
            else
            {
                chars.Add((gid, text));
            }
        }
        // A range of one is written as a bfchar.
        chars.AddRange(ranges.Where(r => r.First == r.Last).Select(r => (r.First, ((char)r.Unicode).ToString())));
        chars.Sort((a, b) => a.Gid.CompareTo(b.Gid));
        ranges.RemoveAll(r => r.First == r.Last);

        var sb = new StringBuilder();
        sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
        sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
        sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
        for (int i = 0; i < chars.Count; i += 100)
        {
            var block = chars.Skip(i).Take(100).ToList();
            sb.Append(block.Count).Append(" beginbfchar\n");
            foreach (var (gid, text) in block)
            {
                sb.Append('<').Append(gid.ToString("X4")).Append("> <")
                    .Append(Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text))).Append(">\n");
            }
            sb.Append("endbfchar\n");
        }
        for (int i = 0; i < ranges.Count; i += 100)
        {
            var block = ranges.Skip(i).Take(100).ToList();
            sb.Append(block.Count).Append(" beginbfrange\n");
            foreach (var (first, last, unicode) in block)
            {
                sb.Append('<').Append(first.ToString("X4")).Append("> <").Append(last.ToString("X4"))
                    .Append("> <").Append(unicode.ToString("X4")).Append(">\n");
            }
            sb.Append("endbfrange\n");
        }
        sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
}
