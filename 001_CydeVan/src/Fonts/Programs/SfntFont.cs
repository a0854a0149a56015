/*
 * Reads glyph outlines, character-to-glyph maps and glyph names out of one sfnt font program, with
 * the table parsing done by TrueTypeFont. The constructor copies the glyf, loca and post tables
 * once; a non-empty CFF table makes every outline come from CffFont instead of glyf. Cmap
 * subtables and the post-name dictionary are read on first use and then cached. A glyf outline is
 * built recursively: composite glyphs add their components through a combined matrix, simple
 * glyphs decode their packed points, and each quadratic contour is written into the PathGeometry
 * as cubic curves.
 */
using System.Buffers.Binary;
using System.Text;
using CydeVan.Fonts.TrueType;
using CydeVan.Graphics;

namespace CydeVan.Fonts.Programs;

/// <summary>
/// Glyph outlines of a TrueType or OpenType program: glyf/loca quadratic contours (composite
/// glyphs included) or the CFF table, every cmap subtable, and the glyph names of the post table.
/// Coordinates are in font units.
/// </summary>
internal sealed class SfntFont
{
    private readonly TrueTypeFont _font;
    private readonly byte[] _glyf, _loca, _post;
    /// <summary>
    /// Keyed by platform and encoding; a null value is cached too, so a subtable that is absent or
    /// in an unread format is searched for only once.
    /// </summary>
    private readonly Dictionary<(int Platform, int Encoding), Dictionary<int, int>?> _cmaps = new();
    /// <summary>
    /// Built by ReadNames on the first GlyphByName call.
    /// </summary>
    private Dictionary<string, int>? _names;

    public SfntFont(byte[] data, int collectionIndex)
    {
        _font = new TrueTypeFont(data, collectionIndex);
        _glyf = _font.GetTable("glyf").ToArray();
        _loca = _font.GetTable("loca").ToArray();
        _post = _font.GetTable("post").ToArray();
        var cff = _font.GetTable("CFF ");
        // An empty CFF table leaves Cff null, which sends GetOutline to the glyf path.
        Cff = cff.Length > 0 ? new CffFont(cff.ToArray()) : null;
    }

    /// <summary>The CFF outlines of a CFF-flavoured OpenType program, else null.</summary>
    public CffFont? Cff { get; }

    public int UnitsPerEm => _font.UnitsPerEm;

    /// <summary>The installed file a substitute face was read from.</summary>
    public string? FileName { get; init; }

    public int AdvanceWidth(int glyphId) => _font.GetAdvanceWidth(glyphId);

    public bool HasCmap(int platformId, int encodingId) => Cmap(platformId, encodingId) != null;

    /// <summary>The glyph a cmap subtable gives a code, 0 when it maps none (or there is no such subtable).</summary>
    public int MapCode(int platformId, int encodingId, int code) =>
        Cmap(platformId, encodingId)?.GetValueOrDefault(code) ?? 0;

    /// <summary>The glyph with the given post-table name, or -1.</summary>
    public int GlyphByName(string name)
    {
        _names ??= ReadNames();
        return _names.TryGetValue(name, out int gid) ? gid : -1;
    }

    public PathGeometry? GetOutline(int glyphId)
    {
        // CFF outlines take precedence over glyf whenever both tables are present.
        if (Cff != null)
        {
            return Cff.GetOutline(glyphId);
        }
        var path = new PathGeometry();
        AppendGlyph(path, glyphId, new Matrix(1, 0, 0, 1, 0, 0), 0);
        // A glyph with no contours, such as a space, gives null rather than an empty path.
        return path.IsEmpty ? null : path;
    }

    private static ushort U16(byte[] d, int at) => BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(at, 2));
    private static short S16(byte[] d, int at) => BinaryPrimitives.ReadInt16BigEndian(d.AsSpan(at, 2));
    private static uint U32(byte[] d, int at) => BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(at, 4));

    private Dictionary<int, int>? Cmap(int platformId, int encodingId)
    {
        if (_cmaps.TryGetValue((platformId, encodingId), out var map))
        {
            return map;
        }
        map = null;
        int cmap = _font.Offset("cmap");
        if (cmap >= 0)
        {
            // The table header holds the record count at offset 2, and each 8-byte encoding record
            // is platform, encoding and a 32-bit subtable offset from the table start; the loop
            // stops at the first record that matches.
            for (int i = 0, n = _font.U16(cmap + 2); i < n && map == null; i++)
            {
                int record = cmap + 4 + 8 * i;
                if (_font.U16(record) == platformId && _font.U16(record + 2) == encodingId)
                {
                    map = ReadSubtable(cmap + (int)_font.U32(record + 4));
                }
            }
        }
        _cmaps[(platformId, encodingId)] = map;
        return map;
    }

    // Formats 0, 4, 6 and 12 (4 and 12 as TrueTypeFont reads them); null for a format that is not read.
    private Dictionary<int, int>? ReadSubtable(int t)
    {
        var map = new Dictionary<int, int>();
        switch (_font.U16(t))
        {
            case 0:
                for (int c = 0; c < 256; c++)
                {
                    // Format 0 is a 256-entry byte array of glyph ids starting after its 6-byte
                    // header.
                    map[c] = _font.Data[t + 6 + c];
                }
                break;
            case 4:
                _font.ReadCmapFormat4(t, map);
                break;
            case 6:
                // Format 6 covers a dense run: the first code, the entry count, then one 16-bit
                // glyph id per code. For example, first 32 and count 3 map codes 32, 33 and 34.
                int first = _font.U16(t + 6), count = _font.U16(t + 8);
                for (int i = 0; i < count; i++)
                {
                    map[first + i] = _font.U16(t + 10 + 2 * i);
                }
                break;
            case 12:
                _font.ReadCmapFormat12(t, map);
                break;
            default:
                return null;
        }
        return map;
    }

    private Dictionary<string, int> ReadNames()
    {
        var names = new Dictionary<string, int>(StringComparer.Ordinal);
        if (_post.Length < 32)
        {
            return names;
        }
        uint version = U32(_post, 0);
        if (version == 0x00010000)
        {
            // Version 1 names glyphs 0 to 257 in the standard order.
            for (int gid = 0; gid < MacNames.Length; gid++)
            {
                names.TryAdd(MacNames[gid], gid);
            }
        }
        else if (version == 0x00020000)
        {
            // Version 2: the glyph count sits at offset 32 and is followed by one 16-bit name
            // index per glyph.
            int count = U16(_post, 32);
            // The names past the standard 258 follow the index array as Pascal strings.
            var extra = new List<string>();
            for (int at = 34 + 2 * count; at < _post.Length; at += 1 + _post[at])
            {
                // Each name is a length byte followed by ASCII text; Math.Min trims a final string
                // that runs past the table end.
                extra.Add(Encoding.ASCII.GetString(_post, at + 1, Math.Min(_post[at], _post.Length - at - 1)));
            }
            for (int gid = 0; gid < count; gid++)
            {
                int index = U16(_post, 34 + 2 * gid);
                // Indexes below 258 are standard names, and higher ones count into the extra list,
                // so index 260 is extra[2]. An index past the list gives no name.
                string? name = index < 258 ? MacNames[index] : index - 258 < extra.Count ? extra[index - 258] : null;
                if (name != null)
                {
                    // TryAdd keeps the lowest glyph id when two glyphs share a name.
                    names.TryAdd(name, gid);
                }
            }
        }
        return names;
    }

    // Appends a glyf glyph with its points mapped through m; composite glyphs nest at most 8 deep.
    private void AppendGlyph(PathGeometry path, int gid, Matrix m, int depth)
    {
        // The first call passes depth 0, so components nest through at most nine levels before the
        // rest are skipped.
        if (depth > 8 || _loca.Length == 0 || gid < 0 || gid >= _font.NumGlyphs)
        {
            return;
        }
        bool longOffsets = _font.IndexToLocFormat != 0;
        // Short loca entries store half the byte offset, hence the doubling. A glyph spans its own
        // entry up to the next one.
        int start = longOffsets ? (int)U32(_loca, 4 * gid) : 2 * U16(_loca, 2 * gid);
        int end = longOffsets ? (int)U32(_loca, 4 * gid + 4) : 2 * U16(_loca, 2 * gid + 2);
        // Equal offsets mean an empty glyph, which adds nothing.
        if (end <= start || end > _glyf.Length)
        {
            return;
        }
        // Every glyph starts with a contour count and a four-value bounding box, so the data
        // begins 10 bytes in. A negative count marks a composite.
        int contours = S16(_glyf, start);
        if (contours >= 0)
        {
            AppendSimple(path, start, contours, m);
            return;
        }
        int at = start + 10;
        int flags;
        do
        {
            flags = U16(_glyf, at);
            int component = U16(_glyf, at + 2);
            at += 4;
            double dx, dy;
            // Bit 0 selects 16-bit arguments; otherwise the arguments are signed bytes.
            if ((flags & 0x0001) != 0)
            {
                dx = S16(_glyf, at);
                dy = S16(_glyf, at + 2);
                at += 4;
            }
            else
            {
                dx = (sbyte)_glyf[at];
                dy = (sbyte)_glyf[at + 1];
                at += 2;
            }
            // Bit 1 means the arguments are x/y offsets rather than point numbers.
            if ((flags & 0x0002) == 0)
            {
                // Point-matched placement is not followed; the component stays unshifted.
                dx = dy = 0;
            }
            double a = 1, b = 0, c = 0, d = 1;
            // Bits 3, 6 and 7 choose a uniform scale, separate x and y scales, or a full 2×2
            // matrix, read in that order of precedence.
            if ((flags & 0x0008) != 0)
            {
                a = d = F2Dot14(at);
                at += 2;
            }
            else if ((flags & 0x0040) != 0)
            {
                a = F2Dot14(at);
                d = F2Dot14(at + 2);
                at += 4;
            }
            else if ((flags & 0x0080) != 0)
            {
                a = F2Dot14(at);
                b = F2Dot14(at + 2);
                c = F2Dot14(at + 4);
                d = F2Dot14(at + 6);
                at += 8;
            }
            // The component's own transform is combined with the parent matrix m, so nested
            // offsets and scales accumulate.
            AppendGlyph(path, component, new Matrix(a, b, c, d, dx, dy).Multiply(m), depth + 1);
        }
        while ((flags & 0x0020) != 0);
    }

    /// <summary>
    /// 2.14 fixed point: 0x4000 gives 1.0 and 0xC000 gives -1.0.
    /// </summary>
    private double F2Dot14(int at) => S16(_glyf, at) / 16384.0;

    private void AppendSimple(PathGeometry path, int start, int contours, Matrix m)
    {
        int at = start + 10;
        var ends = new int[contours];
        for (int i = 0; i < contours; i++)
        {
            ends[i] = U16(_glyf, at + 2 * i);
        }
        // The last contour's end index fixes the total point count, so end indexes 3 and 7 give 8
        // points.
        int points = contours == 0 ? 0 : ends[^1] + 1;
        at += 2 * contours;
        // Skips the instruction length and the instruction bytes.
        at += 2 + U16(_glyf, at);
        var flags = new byte[points];
        for (int i = 0; i < points;)
        {
            byte f = _glyf[at++];
            flags[i++] = f;
            // Flag bit 3 means the next byte repeats this flag that many more times. The count is
            // capped at the point count.
            if ((f & 0x08) != 0)
            {
                for (int r = _glyf[at++]; r > 0 && i < points; r--)
                {
                    flags[i++] = f;
                }
            }
        }
        var xs = new int[points];
        var ys = new int[points];
        for (int pass = 0; pass < 2; pass++)
        {
            int[] values = pass == 0 ? xs : ys;
            int shortBit = pass == 0 ? 0x02 : 0x04, sameBit = pass == 0 ? 0x10 : 0x20;
            int value = 0;
            for (int i = 0; i < points; i++)
            {
                // A short delta is one unsigned byte whose sign comes from the same bit: 0x12 with
                // byte 5 gives +5, and 0x02 alone gives -5. Without the short bit, a set same bit
                // repeats the previous value, and a clear one reads a signed 16-bit delta.
                if ((flags[i] & shortBit) != 0)
                {
                    value += (flags[i] & sameBit) != 0 ? _glyf[at] : -_glyf[at];
                    at++;
                }
                else if ((flags[i] & sameBit) == 0)
                {
                    value += S16(_glyf, at);
                    at += 2;
                }
                values[i] = value;
            }
        }
        int first = 0;
        foreach (int last in ends)
        {
            AppendContour(path, xs, ys, flags, first, last, m);
            first = last + 1;
        }
    }

    // A quadratic contour: consecutive off-curve points imply an on-curve point midway.
    private static void AppendContour(PathGeometry path, int[] xs, int[] ys, byte[] flags, int first, int last, Matrix m)
    {
        int count = last - first + 1;
        if (count < 2 || last >= xs.Length)
        {
            return;
        }
        // Indexes wrap modulo the contour length, so begin + k can run past the end and come back
        // to the start.
        bool On(int i) => (flags[first + (i % count)] & 0x01) != 0;
        (double X, double Y) P(int i) => (xs[first + (i % count)], ys[first + (i % count)]);
        // Start at an on-curve point, or midway between the first two off-curve ones.
        int origin = Enumerable.Range(0, count).FirstOrDefault(On, -1);
        (double X, double Y) start = origin >= 0 ? P(origin)
            : ((P(0).X + P(1).X) / 2, (P(0).Y + P(1).Y) / 2);
        // Starting at an on-curve point lets the loop, after count steps, land back on it and
        // close the contour with a line or curve. For example, all-off-curve points A, B and C
        // start midway between A and B, then give curves via B, via C and via A back to that
        // start.
        int begin = origin >= 0 ? origin : 0;
        var (sx, sy) = m.Transform(start.X, start.Y);
        path.MoveTo(sx, sy);
        var current = start;
        (double X, double Y)? control = null;
        for (int k = 1; k <= count; k++)
        {
            int i = begin + k;
            var p = P(i);
            if (On(i))
            {
                // An off-curve point waiting in control turns this on-curve point into the end of
                // a curve.
                if (control is { } q)
                {
                    Quad(path, current, q, p, m);
                }
                else
                {
                    var (lx, ly) = m.Transform(p.X, p.Y);
                    path.LineTo(lx, ly);
                }
                current = p;
                control = null;
            }
            else
            {
                if (control is { } q)
                {
                    // Two off-curve points in a row end the first curve at their midpoint, which
                    // is the implied on-curve point.
                    var mid = ((q.X + p.X) / 2, (q.Y + p.Y) / 2);
                    Quad(path, current, q, mid, m);
                    current = mid;
                }
                control = p;
            }
        }
        // Closes a contour whose last point is off-curve back to the start point.
        if (control is { } final)
        {
            Quad(path, current, final, start, m);
        }
        path.Close();
    }

    private static void Quad(PathGeometry path, (double X, double Y) p0, (double X, double Y) q, (double X, double Y) p1, Matrix m)
    {
        // The quadratic as a cubic: each control point two thirds of the way to the quadratic one.
        var (x1, y1) = m.Transform(p0.X + 2.0 / 3 * (q.X - p0.X), p0.Y + 2.0 / 3 * (q.Y - p0.Y));
        // The points are transformed after the conversion; an affine matrix maps a cubic's control
        // points to the control points of the transformed curve.
        var (x2, y2) = m.Transform(p1.X + 2.0 / 3 * (q.X - p1.X), p1.Y + 2.0 / 3 * (q.Y - p1.Y));
        var (x3, y3) = m.Transform(p1.X, p1.Y);
        path.CurveTo(x1, y1, x2, y2, x3, y3);
    }

    // The 258 standard Macintosh glyph names of post table formats 1 and 2.
    private static readonly string[] MacNames = """
        .notdef .null nonmarkingreturn space exclam quotedbl numbersign dollar percent ampersand quotesingle parenleft
        parenright asterisk plus comma hyphen period slash zero one two three four five six seven eight nine colon
        semicolon less equal greater question at A B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft
        backslash bracketright asciicircum underscore grave a b c d e f g h i j k l m n o p q r s t u v w x y z
        braceleft bar braceright asciitilde Adieresis Aring Ccedilla Eacute Ntilde Odieresis Udieresis aacute agrave
        acircumflex adieresis atilde aring ccedilla eacute egrave ecircumflex edieresis iacute igrave icircumflex
        idieresis ntilde oacute ograve ocircumflex odieresis otilde uacute ugrave ucircumflex udieresis dagger degree
        cent sterling section bullet paragraph germandbls registered copyright trademark acute dieresis notequal AE
        Oslash infinity plusminus lessequal greaterequal yen mu partialdiff summation product pi integral ordfeminine
        ordmasculine Omega ae oslash questiondown exclamdown logicalnot radical florin approxequal Delta guillemotleft
        guillemotright ellipsis nonbreakingspace Agrave Atilde Otilde OE oe endash emdash quotedblleft quotedblright
        quoteleft quoteright divide lozenge ydieresis Ydieresis fraction currency guilsinglleft guilsinglright fi fl
        daggerdbl periodcentered quotesinglbase quotedblbase perthousand Acircumflex Ecircumflex Aacute Edieresis
        Egrave Iacute Icircumflex Idieresis Igrave Oacute Ocircumflex apple Ograve Uacute Ucircumflex Ugrave dotlessi
        circumflex tilde macron breve dotaccent ring cedilla hungarumlaut ogonek caron Lslash lslash Scaron scaron
        Zcaron zcaron brokenbar Eth eth Yacute yacute Thorn thorn minus multiply onesuperior twosuperior threesuperior
        onehalf onequarter threequarters franc Gbreve gbreve Idotaccent Scedilla scedilla Cacute cacute Ccaron ccaron
        dcroat
        """.Split((char[])[' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
}
