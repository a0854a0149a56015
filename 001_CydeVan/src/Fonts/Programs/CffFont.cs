/*
 * Parses a CFF font program held in one byte array and turns glyph indices into outline paths. The
 * constructor reads the header, the name, top-dictionary, string and global-subroutine INDEXes in
 * file order. It then follows offsets from the top dictionary to the charstrings, private
 * dictionaries, FD selection, charset and encoding, keeping INDEX contents as byte ranges into the
 * same array. Lookups by code, name or CID yield a glyph index, and GetOutline runs that glyph's
 * charstring through Execute, which shares one CharStringState with nested subroutine calls and
 * with Escape. Accented endchar glyphs recurse through Compose into Outline and are merged with
 * Append.
 */
using System.Globalization;
using System.Text;
using CydeVan.Graphics;

namespace CydeVan.Fonts.Programs;

/// <summary>
/// Compact Font Format (CFF/"Type 1C") reader. CFF is the outline format of
/// OpenType files with PostScript glyphs and also of standalone FontFile3
/// streams. Produces the font matrix, a glyph list with charset (local
/// subroutines per font dictionary for CID-keyed fonts), the encoding, name
/// lookup and a Type 2 charstring interpreter.
/// </summary>
sealed class CffFont
{
    /// <summary>
    /// The whole font program; every offset and range kept elsewhere indexes into this array.
    /// </summary>
    readonly byte[] _data;
    /// <summary>
    /// One byte range per glyph; its count sets GlyphCount and the lengths of the charset and FD
    /// selection arrays.
    /// </summary>
    readonly List<(int Start, int End)> _charStrings;
    /// <summary>
    /// One list per font dictionary for CID-keyed fonts, or a single list otherwise; stays empty
    /// when no private dictionary was read, and Outline then uses an empty list.
    /// </summary>
    readonly List<List<(int, int)>> _localSubrs = new();
    readonly List<(int, int)> _globalSubrs;
    /// <summary>
    /// Stays empty unless a CID-keyed font supplies the table, in which case Outline falls back to
    /// list 0.
    /// </summary>
    readonly int[] _fdSelect = [];
    readonly List<(int Start, int End)> _strings;
    readonly int[] _charset;                   // glyph index -> sid (or CID)
    readonly int[] _encoding;                  // code byte -> glyph
    /// <summary>
    /// Built lazily by GlyphByName, possibly already during construction, and reused afterwards.
    /// </summary>
    Dictionary<string, int>? _byName;
    /// <summary>
    /// Built lazily by GlyphByCid on its first CID-keyed lookup.
    /// </summary>
    Dictionary<int, int>? _byCid;

    /// <summary>
    /// The default scale maps 1000 glyph units to one text-space unit.
    /// </summary>
    public Matrix FontMatrix { get; } = new(0.001, 0, 0, 0.001, 0, 0);

    public CffFont(byte[] data)
    {
        _data = data;
        if (data.Length < 4) throw new PdfException("Invalid CFF font.");
        // Byte 2 of the header gives its length, so the first INDEX starts right after it; each
        // later INDEX starts where ReadIndex left p.
        int p = data[2];                       // header size
        // The name INDEX is read only to move p past it.
        ReadIndex(ref p);                      // name
        var top = ReadIndex(ref p);
        _strings = ReadIndex(ref p);
        _globalSubrs = ReadIndex(ref p);
        if (top.Count == 0) throw new PdfException("CFF font without top dictionary.");

        // Only the first top dictionary is used; keys of 1200 and above are the two-byte escaped
        // operators produced by ReadDict.
        var dict = ReadDict(top[0].Start, top[0].End);
        // The default matrix is replaced only when the key carries exactly six operands.
        if (dict.TryGetValue(1207, out var m) && m.Length == 6)   // FontMatrix
            FontMatrix = new Matrix(m[0], m[1], m[2], m[3], m[4], m[5]);

        if (!dict.TryGetValue(17, out var cs)) throw new PdfException("CFF font without CharStrings.");
        // The operand is an absolute offset; it is copied because ReadIndex moves the position it
        // is given.
        int csOffset = (int)cs[0];
        _charStrings = ReadIndex(ref csOffset);

        // The presence of key 1230 alone, whatever its operands, selects the CID-keyed path.
        IsCidKeyed = dict.ContainsKey(1230);   // ROS
        if (IsCidKeyed)
        {
            // Key 1236 points to an INDEX of font dictionaries; each adds one list, empty when its
            // key 18 is missing or malformed, so list positions stay aligned with the FD numbers
            // from FD selection.
            if (dict.TryGetValue(1236, out var fdArr))
            {
                int fdOff = (int)fdArr[0];
                foreach (var (s, e) in ReadIndex(ref fdOff))
                {
                    var fdDict = ReadDict(s, e);
                    // Key 18 holds the size first and the offset second, hence the swapped
                    // argument order.
                    _localSubrs.Add(fdDict.TryGetValue(18, out var priv) && priv.Length == 2
                        ? ReadPrivateSubrs((int)priv[1], (int)priv[0]) : []);
                }
            }
            // Without key 1237, every glyph uses font dictionary 0.
            if (dict.TryGetValue(1237, out var fds))
                _fdSelect = ReadFdSelect((int)fds[0], _charStrings.Count);
        }
        else if (dict.TryGetValue(18, out var priv) && priv.Length == 2)
        {
            // A non-CID font has a single local-subroutine list at index 0.
            _localSubrs.Add(ReadPrivateSubrs((int)priv[1], (int)priv[0]));
        }

        // A missing key 15 yields offset 0, which ReadCharset treats as the identity charset. The
        // charset must exist before ReadEncoding, because GlyphByName builds its cache from it.
        _charset = ReadCharset(dict.TryGetValue(15, out var cset) ? (int)cset[0] : 0, _charStrings.Count);
        // -1 marks a code without a glyph; the array has to exist before ReadEncoding writes into
        // it.
        _encoding = Enumerable.Repeat(-1, 256).ToArray();
        // CID-keyed fonts leave every code unmapped.
        if (!IsCidKeyed)
            ReadEncoding(dict.TryGetValue(16, out var enc) ? (int)enc[0] : 0);
    }

    public bool IsCidKeyed { get; }

    public int GlyphCount => _charStrings.Count;

    public int GlyphForCode(int code)
        => code is >= 0 and < 256 ? _encoding[code] : -1;

    public int GlyphByName(string name)
    {
        // Requires _charset to be filled; the cache is built once from it.
        if (_byName is null)
        {
            _byName = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int g = 0; g < _charset.Length; g++)
            {
                string? sname = StringFor(_charset[g]);
                // TryAdd keeps the lowest glyph when a name repeats; SIDs without a string are
                // skipped.
                if (sname is not null) _byName.TryAdd(sname, g);
            }
        }
        return _byName.TryGetValue(name, out int glyph) ? glyph : -1;
    }

    public int GlyphByCid(int cid)
    {
        // Without CID keying, the CID is taken directly as a glyph index.
        if (!IsCidKeyed) return cid < _charStrings.Count ? cid : -1;
        if (_byCid is null)
        {
            _byCid = new Dictionary<int, int>();
            // In a CID-keyed font the charset holds CIDs, so this inverts it; the first glyph wins
            // on duplicates.
            for (int g = 0; g < _charset.Length; g++) _byCid.TryAdd(_charset[g], g);
        }
        return _byCid.TryGetValue(cid, out int glyph) ? glyph : -1;
    }

    private string? StringFor(int sid)
    {
        // SIDs below 391 come from the standard string table; higher ones index the font's string
        // INDEX, e.g. SID 393 reads entry 2, and an entry past the end gives null.
        if (sid < 391) return CffStandardStrings.Get(sid);
        int i = sid - 391;
        // Latin-1 maps each byte to exactly one character.
        return i < _strings.Count ? Encoding.Latin1.GetString(_data, _strings[i].Start,
            _strings[i].End - _strings[i].Start) : null;
    }

    /// <summary>
    /// An INDEX is a 16-bit count, an offset size, count+1 offsets and then the data. The method
    /// returns the item ranges and moves pos past the data; a count of 0 takes only two bytes.
    /// </summary>
    List<(int Start, int End)> ReadIndex(ref int pos)
    {
        var result = new List<(int, int)>();
        // With fewer than two bytes left, it returns an empty list and leaves pos unchanged.
        if (pos + 2 > _data.Length) return result;
        int count = (_data[pos] << 8) | _data[pos + 1];
        if (count == 0) { pos += 2; return result; }
        int offSize = _data[pos + 2];
        if (offSize is < 1 or > 4) throw new PdfException("Invalid CFF index.");
        int offsets = pos + 3;
        int Offset(int i)
        {
            int v = 0;
            // Offsets are big-endian numbers of offSize bytes.
            for (int n = 0; n < offSize; n++) v = (v << 8) | _data[offsets + i * offSize + n];
            return v;
        }
        // Offsets are 1-based from the byte before the data, so Offset 1 lands on the first data
        // byte. Example: pos 4, count 2, offSize 1 puts the offsets at 7, dataStart at 9 and the
        // first item at 10, right after the three offset bytes.
        int dataStart = offsets + (count + 1) * offSize - 1;
        // An offset array that runs past the data is rejected; item offsets themselves are clamped
        // instead.
        if (offsets + (count + 1) * offSize > _data.Length) throw new PdfException("Invalid CFF index.");
        for (int i = 0; i < count; i++)
        {
            int start = dataStart + Offset(i), end = dataStart + Offset(i + 1);
            result.Add((Math.Clamp(start, 0, _data.Length), Math.Clamp(end, 0, _data.Length)));
        }
        // The last offset marks the end of the data, where the next structure begins.
        pos = Math.Min(_data.Length, dataStart + Offset(count));
        return result;
    }

    /// <summary>
    /// Operands collect until an operator byte (0..21), which stores them under its key; a repeated
    /// key overwrites the earlier one. Bytes matched by no branch are skipped and add no operand.
    /// </summary>
    private Dictionary<int, double[]> ReadDict(int start, int end)
    {
        var dict = new Dictionary<int, double[]>();
        var operands = new List<double>();
        int i = start;
        while (i < end && i < _data.Length)
        {
            int b0 = _data[i++];
            if (b0 <= 21)
            {
                // An escape byte 12 followed by b gives key 1200+b, e.g. 12 7 becomes 1207.
                int key = b0 == 12 && i < end ? 1200 + _data[i++] : b0;   // 12xx escape
                dict[key] = operands.ToArray();
                operands.Clear();
            }
            else if (b0 == 28 && i + 2 <= _data.Length)
            {
                // Byte 28 is followed by a signed 16-bit value, e.g. 0xFF 0xFE gives -2.
                operands.Add((short)((_data[i] << 8) | _data[i + 1])); i += 2;
            }
            else if (b0 == 29 && i + 4 <= _data.Length)
            {
                // Byte 29 is followed by a big-endian signed 32-bit integer.
                operands.Add((_data[i] << 24) | (_data[i + 1] << 16) | (_data[i + 2] << 8) | _data[i + 3]); i += 4;
            }
            else if (b0 == 30)                     // real number (BCD nibbles)
            {
                operands.Add(ReadReal(ref i, end));
            }
            else if (b0 >= 32 && b0 <= 246)
            {
                // A single byte encodes -107..107, e.g. 139 gives 0.
                operands.Add(b0 - 139);
            }
            else if (b0 >= 247 && b0 <= 250 && i < end)
            {
                // Two bytes encode 108..1131, e.g. 247 0 gives 108 and 250 255 gives 1131.
                operands.Add((b0 - 247) * 256 + _data[i++] + 108);
            }
            else if (b0 >= 251 && b0 <= 254 && i < end)
            {
                // The mirrored negative form covers -108..-1131.
                operands.Add(-(b0 - 251) * 256 - _data[i++] - 108);
            }
        }
        return dict;
    }

    /// <summary>
    /// Each byte holds two nibbles, high one first; nibble 13 appends nothing and 15 ends the
    /// number. Example: bytes 0x2A 0x5F give "2.5", which is 2.5. Unparsable text or no terminator
    /// before end gives 0.
    /// </summary>
    double ReadReal(ref int p, int end)
    {
        var text = new StringBuilder();
        while (p < end)
        {
            int b = _data[p++];
            foreach (int nibble in new[] { b >> 4, b & 0xF })
            {
                switch (nibble)
                {
                    case <= 9: text.Append((char)('0' + nibble)); break;
                    case 10: text.Append('.'); break;
                    case 11: text.Append('E'); break;
                    case 12: text.Append("E-"); break;
                    case 14: text.Append('-'); break;
                    case 15:
                        return double.TryParse(text.ToString(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double v) ? v : 0;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// The subroutine offset under key 19 is relative to the private dictionary's start, e.g. a
    /// private dictionary at 1000 with operand 50 puts the INDEX at 1050. Any range failure gives
    /// an empty list.
    /// </summary>
    List<(int, int)> ReadPrivateSubrs(int offset, int size)
    {
        if (offset < 0 || offset + size > _data.Length) return [];
        var priv = ReadDict(offset, offset + size);
        if (!priv.TryGetValue(19, out var subrs)) return [];
        int p = offset + (int)subrs[0];
        return p > 0 && p < _data.Length ? ReadIndex(ref p) : [];
    }

    /// <summary>
    /// Gives one FD number per glyph; glyphs that are not covered, an invalid offset and an unknown
    /// format all leave 0.
    /// </summary>
    int[] ReadFdSelect(int offset, int glyphs)
    {
        var select = new int[glyphs];
        if (offset <= 0 || offset >= _data.Length) return select;
        int format = _data[offset];
        if (format == 0)
        {
            // Format 0 is one byte per glyph, in glyph order.
            for (int i = 0; i < glyphs && offset + 1 + i < _data.Length; i++) select[i] = _data[offset + 1 + i];
        }
        else if (format == 3)
        {
            // Format 3 is a 16-bit range count and then 3-byte records (first glyph, FD). Each
            // range ends where the next record's first glyph starts, and the last ends at the
            // 16-bit value after the records.
            int nRanges = (_data[offset + 1] << 8) | _data[offset + 2];
            for (int r = 0; r < nRanges; r++)
            {
                int rec = offset + 3 + 3 * r;
                // Five bytes from the record start are needed to read the following first glyph; a
                // truncated table stops here.
                if (rec + 5 > _data.Length) break;
                int first = (_data[rec] << 8) | _data[rec + 1];
                int fd = _data[rec + 2];
                int next = (_data[rec + 3] << 8) | _data[rec + 4];
                // Example: records (0, FD 1) and (10, FD 2) with end value 20 give glyphs 0-9 FD 1
                // and glyphs 10-19 FD 2.
                for (int g = first; g < next && g < glyphs; g++) select[g] = fd;
            }
        }
        return select;
    }

    /// <summary>
    /// Indexed by glyph, each value is a SID or a CID; glyph 0 is never read from the table and
    /// stays 0.
    /// </summary>
    int[] ReadCharset(int offset, int glyphs)
    {
        var result = new int[glyphs];
        if (offset == 0)                         // ISOAdobe: glyph == sid
        {
            for (int i = 0; i < glyphs; i++) result[i] = i;
            return result;
        }
        // Offsets 1 and 2, and offsets past the data, leave every entry 0.
        if (offset <= 2 || offset >= _data.Length) return result;
        int format = _data[offset];
        int p = offset + 1;
        int U16()
        {
            // A read past the end yields 0 but still advances p by two bytes.
            int v = p + 1 < _data.Length ? (_data[p] << 8) | _data[p + 1] : 0;
            p += 2;
            return v;
        }
        // The table starts describing glyph 1.
        int g = 1;
        // Format 0 holds one 16-bit id per glyph.
        if (format == 0)
        {
            while (g < glyphs && p + 1 < _data.Length) result[g++] = U16();
        }
        else
        {
            // The other formats hold ranges, each a first id and a count of further ids.
            while (g < glyphs && p + 2 < _data.Length)
            {
                int first = U16();
                // Format 1 stores the count in one byte; any other format uses two.
                int nLeft = format == 1 ? _data[p++] : U16();
                // A range covers nLeft+1 ids, e.g. first 34 with nLeft 2 gives the next three
                // glyphs 34, 35 and 36, stopping at the glyph count.
                for (int k = 0; k <= nLeft && g < glyphs; k++) result[g++] = first + k;
            }
        }
        return result;
    }

    /// <summary>
    /// The low 7 bits of the first byte select the format, and the high bit flags a list of
    /// supplements after the format data.
    /// </summary>
    void ReadEncoding(int offset)
    {
        if (offset == 0 || offset == 1)          // Standard / Expert
        {
            // Map each code to the glyph carrying the standard encoding's name for it.
            for (int c = 0; c < 256; c++)
            {
                // A code with no standard name stays -1; the name resolves only if the font's
                // charset contains it.
                string? std = CffStandardStrings.StandardEncoding(c);
                if (std is not null) _encoding[c] = GlyphByName(std);
            }
            return;
        }
        if (offset >= _data.Length) return;
        // Only formats 0 and 1 are decoded; any other format leaves p just after the format byte.
        int format = _data[offset] & 0x7F;
        int p = offset + 1;
        if (format == 0)
        {
            // ElementAtOrDefault yields 0 past the end, so no codes are read.
            int nCodes = _data.ElementAtOrDefault(p++);
            // The i-th listed code maps to glyph i, e.g. codes 65 and 66 map to glyphs 1 and 2.
            for (int i = 1; i <= nCodes && p < _data.Length; i++) _encoding[_data[p++]] = i;
        }
        else if (format == 1)
        {
            // Glyph numbering continues across ranges.
            int nRanges = _data.ElementAtOrDefault(p++);
            int gid = 1;
            for (int r = 0; r < nRanges && p + 1 < _data.Length; r++)
            {
                int first = _data[p++], nLeft = _data[p++];
                // Example: after a first range of three codes, a range with first 65 and nLeft 1
                // maps 65 to glyph 4 and 66 to glyph 5.
                for (int k = 0; k <= nLeft && first + k < 256; k++) _encoding[first + k] = gid++;
            }
        }
        // Supplements follow the format data, where p already points.
        if ((_data[offset] & 0x80) != 0 && p < _data.Length)   // supplements
        {
            int n = _data[p++];
            // Each supplement is three bytes: a code and a 16-bit SID.
            for (int i = 0; i < n && p + 2 < _data.Length; i++)
            {
                int code = _data[p++];
                int sid = (_data[p++] << 8) | _data[p++];
                string? name = StringFor(sid);
                if (name is not null)
                {
                    int g = GlyphByName(name);
                    // A supplement overrides an earlier mapping only when its name resolves to a
                    // glyph.
                    if (g >= 0) _encoding[code] = g;
                }
            }
        }
    }

    /// <summary>The Type 2 outline of <paramref name="glyph"/>, or null if invalid.</summary>
    public PathGeometry? GetOutline(int glyph) => Outline(glyph, 0);

    /// <summary>
    /// Nesting counts accent composition depth and stops above 10.
    /// </summary>
    private PathGeometry? Outline(int glyph, int nesting)
    {
        if (glyph < 0 || glyph >= _charStrings.Count || nesting > 10) return null;
        var state = new CharStringState { Path = new PathGeometry(), Nesting = nesting };
        // The glyph's FD number picks the local list and is clamped to the lists available; glyphs
        // beyond the FD selection array use list 0.
        var local = _localSubrs.Count == 0 ? [] : _localSubrs[Math.Clamp(glyph < _fdSelect.Length ? _fdSelect[glyph] : 0, 0, _localSubrs.Count - 1)];
        state.Local = local;
        // A malformed charstring ends in one of the three caught exception types, and the path
        // drawn so far is still returned.
        try { Execute(_charStrings[glyph], state, 0); }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException or InvalidOperationException) { }
        // Closes the trailing contour when the charstring stops without endchar.
        if (state.Open) state.Path.Close();
        return state.Path;
    }

    /// <summary>
    /// The bias is added to subroutine operands: 107 below 1240 subroutines, 1131 below 33900, else
    /// 32768. For example, operand -107 with 10 subroutines selects index 0.
    /// </summary>
    static int Bias(int count) => count < 1240 ? 107 : count < 33900 ? 1131 : 32768;

    /// <summary>
    /// One state is made per outline and shared by every nested subroutine call, so the stack,
    /// current point, stem count and width flag carry across calls.
    /// </summary>
    private sealed class CharStringState
    {
        public required PathGeometry Path;
        /// <summary>
        /// The current point, in charstring units.
        /// </summary>
        public double X, Y;
        public readonly List<double> Stack = new();
        /// <summary>
        /// Counts stems over all hint operators; it sizes the hint masks.
        /// </summary>
        public int Stems;
        /// <summary>
        /// The width may be removed only once, by the first operator that can carry it.
        /// </summary>
        public bool WidthDone;
        /// <summary>
        /// True while a contour is started and not yet closed.
        /// </summary>
        public bool Open;
        /// <summary>
        /// Set by endchar; it stops the loops of every caller up the subroutine chain.
        /// </summary>
        public bool Ended;
        public int Nesting;
        public List<(int, int)> Local = [];
        /// <summary>
        /// Thirty-two slots for the put and get operators.
        /// </summary>
        public readonly double[] Transient = new double[32];
    }

    /// <summary>
    /// Interprets one byte range; depth counts subroutine nesting, and calls deeper than 10 are
    /// ignored.
    /// </summary>
    void Execute((int Start, int End) range, CharStringState s, int depth)
    {
        if (depth > 10) return;
        var stack = s.Stack;
        int p = range.Start;
        // The loop ends at the range end, after endchar anywhere in the chain, or on a return
        // operator.
        while (p < range.End && !s.Ended)
        {
            int b0 = _data[p++];
            // Bytes of 32 and above, plus 28 and 255, are operands; every other byte below 32 is
            // an operator.
            if (b0 >= 32 || b0 == 28 || b0 == 255)     // operand
            {
                if (b0 == 28)
                {
                    // Reading past the array throws IndexOutOfRangeException, which Outline
                    // catches.
                    stack.Add((short)((_data[p] << 8) | _data[p + 1])); p += 2;
                }
                else if (b0 == 255)
                {
                    // Byte 255 is followed by a 16.16 fixed-point value, e.g. 0x00018000 gives
                    // 1.5.
                    stack.Add(((_data[p] << 24) | (_data[p + 1] << 16) | (_data[p + 2] << 8) | _data[p + 3]) / 65536.0);
                    p += 4;
                }
                else if (b0 <= 246)
                {
                    stack.Add(b0 - 139);
                }
                else if (b0 <= 250)
                {
                    stack.Add((b0 - 247) * 256 + _data[p++] + 108);
                }
                else
                {
                    stack.Add(-(b0 - 251) * 256 - _data[p++] - 108);
                }
                // More than 96 operands aborts the glyph through an exception caught in Outline.
                if (stack.Count > 96) throw new InvalidOperationException("CFF stack overflow");
                continue;
            }
            switch (b0)
            {
                case 1: case 3: case 18: case 23:      // hstem vstem hstemhm vstemhm
                    // Stem hints take operand pairs, so an odd count means a leading width.
                    Width(s, stack.Count % 2 == 1);
                    s.Stems += stack.Count / 2;
                    stack.Clear();
                    break;
                case 19: case 20:                      // hintmask cntrmask
                    Width(s, stack.Count % 2 == 1);
                    s.Stems += stack.Count / 2;
                    stack.Clear();
                    // The mask bytes follow the operator, one bit per stem rounded up to a byte,
                    // e.g. 9 stems skip 2 bytes; operand pairs left before the mask count as
                    // further stems.
                    p += (s.Stems + 7) / 8;
                    break;
                case 21:                               // rmoveto
                    // rmoveto takes two operands, so a third means a width; hmoveto and vmoveto
                    // take one.
                    Width(s, stack.Count > 2);
                    MoveTo(s, s.X + Arg(stack, 0), s.Y + Arg(stack, 1));
                    stack.Clear();
                    break;
                case 22:                               // hmoveto
                    Width(s, stack.Count > 1);
                    MoveTo(s, s.X + Arg(stack, 0), s.Y);
                    stack.Clear();
                    break;
                case 4:                                // vmoveto
                    Width(s, stack.Count > 1);
                    MoveTo(s, s.X, s.Y + Arg(stack, 0));
                    stack.Clear();
                    break;
                case 5:                                // rlineto
                    // Operands are used in pairs; an odd leftover is dropped.
                    for (int i = 0; i + 1 < stack.Count; i += 2)
                        LineTo(s, s.X + stack[i], s.Y + stack[i + 1]);
                    stack.Clear();
                    break;
                case 6: case 7:                        // hlineto vlineto
                {
                    // Directions alternate, starting horizontal for operator 6 and vertical for 7,
                    // e.g. hlineto 10 20 moves right 10 and then up 20.
                    bool horizontal = b0 == 6;
                    foreach (double d in stack)
                    {
                        if (horizontal) LineTo(s, s.X + d, s.Y);
                        else LineTo(s, s.X, s.Y + d);
                        horizontal = !horizontal;
                    }
                    stack.Clear();
                    break;
                }
                case 8:                                // rrcurveto
                    for (int i = 0; i + 5 < stack.Count; i += 6)
                        Curve(s, stack[i], stack[i + 1], stack[i + 2], stack[i + 3], stack[i + 4], stack[i + 5]);
                    stack.Clear();
                    break;
                case 24:                               // rcurveline
                {
                    int i = 0;
                    // Every operand but the final two forms curves; with 8 operands, 0..5 make a
                    // curve and 6 and 7 a line.
                    for (; i + 5 < stack.Count - 2; i += 6)
                        Curve(s, stack[i], stack[i + 1], stack[i + 2], stack[i + 3], stack[i + 4], stack[i + 5]);
                    if (i + 1 < stack.Count) LineTo(s, s.X + stack[i], s.Y + stack[i + 1]);
                    stack.Clear();
                    break;
                }
                case 25:                               // rlinecurve
                {
                    int i = 0;
                    // Lines are drawn until six operands remain; with 8 operands, 0 and 1 make a
                    // line and 2..7 a curve.
                    for (; i + 1 < stack.Count - 6; i += 2) LineTo(s, s.X + stack[i], s.Y + stack[i + 1]);
                    if (i + 5 < stack.Count)
                        Curve(s, stack[i], stack[i + 1], stack[i + 2], stack[i + 3], stack[i + 4], stack[i + 5]);
                    stack.Clear();
                    break;
                }
                case 26:                               // vvcurveto
                {
                    int i = 0; double dx1 = 0;
                    // An odd count supplies a leading dx for the first curve only; the other
                    // curves start and end vertically.
                    if (stack.Count % 2 == 1) dx1 = stack[i++];
                    for (; i + 3 < stack.Count; i += 4)
                    {
                        Curve(s, dx1, stack[i], stack[i + 1], stack[i + 2], 0, stack[i + 3]);
                        dx1 = 0;
                    }
                    stack.Clear();
                    break;
                }
                case 27:                               // hhcurveto
                {
                    int i = 0; double dy1 = 0;
                    // An odd count supplies a leading dy for the first curve only; the other
                    // curves start and end horizontally.
                    if (stack.Count % 2 == 1) dy1 = stack[i++];
                    for (; i + 3 < stack.Count; i += 4)
                    {
                        Curve(s, stack[i], dy1, stack[i + 1], stack[i + 2], stack[i + 3], 0);
                        dy1 = 0;
                    }
                    stack.Clear();
                    break;
                }
                case 30: case 31:                      // vhcurveto hvcurveto
                {
                    bool vertical = b0 == 30;
                    for (int i = 0; i + 3 < stack.Count; i += 4)
                    {
                        // Only the last group may take a fifth operand as its final offset, else
                        // that offset is 0; with 9 operands, the group at 4 takes stack[8].
                        bool lastGroup = i + 4 >= stack.Count - 1;
                        double extra = lastGroup && i + 4 < stack.Count ? stack[i + 4] : 0;
                        if (vertical)
                            Curve(s, 0, stack[i], stack[i + 1], stack[i + 2], stack[i + 3], extra);
                        else
                            Curve(s, stack[i], 0, stack[i + 1], stack[i + 2], extra, stack[i + 3]);
                        // The tangent direction alternates from one curve to the next.
                        vertical = !vertical;
                    }
                    stack.Clear();
                    break;
                }
                case 10: case 29:                      // callsubr callgsubr
                {
                    var subrs = b0 == 10 ? s.Local : _globalSubrs;
                    // With no index on the stack, the current range is abandoned.
                    if (stack.Count == 0) return;
                    // The top operand plus the bias gives the index, e.g. -1131 with 1240 global
                    // subroutines selects 0. Out-of-range indexes are skipped, and the remaining
                    // operands stay on the shared stack for the subroutine.
                    int index = (int)stack[^1] + Bias(subrs.Count);
                    stack.RemoveAt(stack.Count - 1);
                    if (index >= 0 && index < subrs.Count) Execute(subrs[index], s, depth + 1);
                    break;
                }
                // Control goes back to the caller; stack changes made by the callee remain.
                case 11: return;                       // return
                case 14:                               // endchar (or standard accent encoding)
                    // endchar takes either no operands or four, so a count of 1 or 5 means a
                    // leading width.
                    if (stack.Count is 1 or 5) Width(s, true);
                    else Width(s, false);
                    // After any width is removed, four operands mean an accented glyph.
                    if (stack.Count >= 4)
                    {
                        // [adx ady bchar achar] endchar (Type 1C standard
                        // accent encoding): the charstring is derived from the
                        // CharStrings of the two standard-encoded glyphs.
                        double adx = stack[^4];
                        double ady = stack[^3];
                        int baseCode = (int)stack[^2];
                        int accentCode = (int)stack[^1];
                        stack.Clear();
                        Compose(s, baseCode, accentCode, adx, ady);
                    }
                    // This ends the whole glyph; Ended also stops every caller's loop.
                    if (s.Open) s.Path.Close();
                    s.Open = false;
                    s.Ended = true;
                    return;
                case 12:                               // escape operators
                    // The byte after 12 selects the escaped operator.
                    Escape(_data[p++], s);
                    break;
                default:
                    // An unknown operator discards its operands.
                    stack.Clear();
                    break;
            }
        }
    }

    /// <summary>
    /// A missing operand counts as 0.
    /// </summary>
    static double Arg(List<double> stack, int index) => index < stack.Count ? stack[index] : 0;

    /// <summary>
    /// Operands sit in push order, so a width is always stack[0]; it is removed and discarded, and
    /// only the first qualifying operator decides.
    /// </summary>
    static void Width(CharStringState s, bool hasWidth)
    {
        if (s.WidthDone) return;
        s.WidthDone = true;
        if (hasWidth && s.Stack.Count > 0) s.Stack.RemoveAt(0);
    }

    /// <summary>
    /// Each move closes any open contour before starting a new one.
    /// </summary>
    static void MoveTo(CharStringState s, double x, double y)
    {
        if (s.Open) s.Path.Close();
        s.X = x; s.Y = y;
        s.Path.MoveTo(x, y);
        s.Open = true;
    }

    static void LineTo(CharStringState s, double x, double y)
    {
        // Drawing without a prior move starts a contour at the current point.
        if (!s.Open) MoveTo(s, s.X, s.Y);
        s.X = x; s.Y = y;
        s.Path.LineTo(x, y);
    }

    /// <summary>
    /// Each point is relative to the previous one; from (0,0), deltas 10,0,10,10,0,10 give controls
    /// (10,0) and (20,10) and the end (20,20).
    /// </summary>
    static void Curve(CharStringState s, double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
    {
        if (!s.Open) MoveTo(s, s.X, s.Y);
        double x1 = s.X + dx1, y1 = s.Y + dy1;
        double x2 = x1 + dx2, y2 = y1 + dy2;
        s.X = x2 + dx3; s.Y = y2 + dy3;
        s.Path.CurveTo(x1, y1, x2, y2, s.X, s.Y);
    }

    /// <summary>
    /// Pop gives 0 on an empty stack, so the arithmetic operators never fail on underflow.
    /// </summary>
    void Escape(int op, CharStringState s)
    {
        var st = s.Stack;
        double Pop()
        {
            if (st.Count == 0) return 0;
            double top = st[^1];
            st.RemoveAt(st.Count - 1);
            return top;
        }
        switch (op)
        {
            case 35:                                   // flex
                // Needs twelve operands; any thirteenth is discarded by the clear.
                if (st.Count >= 12)
                {
                    Curve(s, st[0], st[1], st[2], st[3], st[4], st[5]);
                    Curve(s, st[6], st[7], st[8], st[9], st[10], st[11]);
                }
                st.Clear();
                break;
            case 34:                                   // hflex
                if (st.Count >= 7)
                {
                    // The start y is saved so that the second curve's dy2 returns to it, e.g. a
                    // start y of 100 and a first dy2 of 20 leave y at 120, and the second curve
                    // gets -20, ending at 100.
                    double y = s.Y;
                    Curve(s, st[0], 0, st[1], st[2], st[3], 0);
                    Curve(s, st[4], 0, st[5], y - s.Y, st[6], 0);
                }
                st.Clear();
                break;
            case 36:                                   // hflex1
                if (st.Count >= 9)
                {
                    double y = s.Y;
                    Curve(s, st[0], st[1], st[2], st[3], st[4], 0);
                    // The final dy is chosen so that the end y equals the start y.
                    Curve(s, st[5], 0, st[6], st[7], st[8], y - (s.Y + st[7]));
                }
                st.Clear();
                break;
            case 37:                                   // flex1
                if (st.Count >= 11)
                {
                    double x = s.X, y = s.Y;
                    // The larger absolute total, dx or dy, decides whether the last operand is the
                    // final dx or dy; the other coordinate returns to its start value.
                    double sx = st[0] + st[2] + st[4] + st[6] + st[8];
                    double sy = st[1] + st[3] + st[5] + st[7] + st[9];
                    Curve(s, st[0], st[1], st[2], st[3], st[4], st[5]);
                    if (Math.Abs(sx) > Math.Abs(sy))
                        Curve(s, st[6], st[7], st[8], st[9], st[10], y - (s.Y + st[7] + st[9]));
                    else
                        Curve(s, st[6], st[7], st[8], st[9], x - (s.X + st[6] + st[8]), st[10]);
                }
                st.Clear();
                break;
            // The non-short-circuit & and | make both Pop calls run, so two operands are always
            // consumed.
            case 3:  st.Add(Pop() != 0 & Pop() != 0 ? 1 : 0); break;        // and
            case 4:  st.Add(Pop() != 0 | Pop() != 0 ? 1 : 0); break;        // or
            case 5:  st.Add(Pop() == 0 ? 1 : 0); break;                     // not
            case 9:  st.Add(Math.Abs(Pop())); break;                        // abs
            case 10: st.Add(Pop() + Pop()); break;                          // add
            // Subtracts the top from the operand below it, e.g. 5 3 sub gives 2.
            case 11: { double a = Pop(), b = Pop(); st.Add(b - a); break; } // sub
            // Division by zero pushes 0.
            case 12: { double a = Pop(), b = Pop(); st.Add(a != 0 ? b / a : 0); break; } // div
            case 14: st.Add(-Pop()); break;                                 // neg
            case 15: st.Add(Pop() == Pop() ? 1 : 0); break;                 // eq
            case 18: Pop(); break;                                          // drop
            // Pops the index first, then the value; an index outside 0..31 drops the value.
            case 20: { int i = (int)Pop(); double v = Pop(); if (i is >= 0 and < 32) s.Transient[i] = v; break; } // put
            case 21: { int i = (int)Pop(); st.Add(i is >= 0 and < 32 ? s.Transient[i] : 0); break; } // get
            // Operands s1 s2 v1 v2 push s1 when v1 > v2 and s2 otherwise.
            case 22: { double v2 = Pop(), v1 = Pop(), s2 = Pop(), s1 = Pop(); st.Add(v1 <= v2 ? s2 : s1); break; } // ifelse
            // A constant stands in for random, so outlines are deterministic.
            case 23: st.Add(0.5); break;                                    // random
            case 24: st.Add(Pop() * Pop()); break;                          // mul
            case 26: st.Add(Math.Sqrt(Math.Abs(Pop()))); break;             // sqrt
            case 27: { double a = Pop(); st.Add(a); st.Add(a); break; }     // dup
            case 28: { double a = Pop(), b = Pop(); st.Add(a); st.Add(b); break; } // exch
            case 29:                                   // index
            {
                int i = (int)Pop();
                // Index 0 copies the top element; an out-of-range index pushes 0.
                st.Add(i >= 0 && i < st.Count ? st[st.Count - 1 - i] : 0);
                break;
            }
            case 30:                                   // roll
            {
                int j = (int)Pop(), n = (int)Pop();
                if (n > 0 && n <= st.Count)
                {
                    var tail = st.GetRange(st.Count - n, n);
                    // Normalizing j makes negative shifts rotate the other way; with [a b c] and n
                    // 3, j 1 gives [c a b] and j -1 gives [b c a].
                    j = ((j % n) + n) % n;
                    for (int i = 0; i < n; i++) st[st.Count - n + (i + j) % n] = tail[i];
                }
                break;
            }
            default: st.Clear(); break;
        }
    }

    /// <summary>
    /// Composes a Type 1C glyph defined through the standard accented
    /// encoding: the outline of <paramref name="baseCode"/>'s standard-encoded
    /// glyph, followed by the outline of <paramref name="accentCode"/>'s
    /// standard-encoded glyph offset by (<paramref name="adx"/>,
    /// <paramref name="ady"/>) (Type2CharStrings standard encoding accents).
    /// </summary>
    private void Compose(CharStringState s, int baseCode, int accentCode, double adx, double ady)
    {
        // Codes resolve through standard encoding names, not through the font's own encoding.
        string? baseName = CffStandardStrings.StandardEncoding(baseCode);
        string? accentName = CffStandardStrings.StandardEncoding(accentCode);
        if (baseName is null || accentName is null) return;
        // A missing name gives glyph -1, so Outline returns null and that part is skipped;
        // Nesting+1 bounds chains of composed glyphs.
        var baseGlyph = Outline(GlyphByName(baseName), s.Nesting + 1);
        // The base outline is added untranslated after anything already drawn in this path.
        if (baseGlyph is not null) Append(s.Path, baseGlyph, 0, 0);
        var accentGlyph = Outline(GlyphByName(accentName), s.Nesting + 1);
        if (accentGlyph is not null) Append(s.Path, accentGlyph, adx, ady);
    }

    /// <summary>
    /// Replays every segment of source onto target, shifted by (dx, dy), with close segments
    /// included.
    /// </summary>
    internal static void Append(PathGeometry target, PathGeometry source, double dx, double dy)
    {
        foreach (var seg in source.Segments)
        {
            switch (seg.Kind)
            {
                case PathGeometry.Kind.Move: target.MoveTo(seg.X1 + dx, seg.Y1 + dy); break;
                case PathGeometry.Kind.Line: target.LineTo(seg.X1 + dx, seg.Y1 + dy); break;
                case PathGeometry.Kind.Curve:
                    target.CurveTo(seg.X1 + dx, seg.Y1 + dy, seg.X2 + dx, seg.Y2 + dy, seg.X3 + dx, seg.Y3 + dy);
                    break;
                case PathGeometry.Kind.Close: target.Close(); break;
            }
        }
    }
}
