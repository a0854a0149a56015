using CydeVan.Content;
using CydeVan.Graphics;
using CydeVan.Objects;
using CydeVan.Text;

namespace CydeVan.Fonts.Programs;

/// <summary>A font program as glyph outlines addressable by the codes the page strings.</summary>
internal sealed class FontOutlines
{
    private readonly Func<DecodedGlyph, PathGeometry?> _outline;
    private Func<DecodedGlyph, PdfRectangle?>? _metricBox;

    private FontOutlines(FontDecoder decoder, Matrix fontMatrix, Func<DecodedGlyph, PathGeometry?> outline, PdfDictionary? type3 = null)
    {
        Decoder = decoder;
        FontMatrix = fontMatrix;
        _outline = outline;
        Type3 = type3;
    }

    /// <summary>Character-code to glyph mapping and widths, the reading side's tables.</summary>
    public FontDecoder Decoder { get; }

    /// <summary>The outline points times this equals glyph space units.</summary>
    public Matrix FontMatrix { get; }

    /// <summary>The glyph program's PostScript name code tables, indexed by one-byte code.</summary>
    public string?[] CodeNames { get; private init; } = new string?[256];

    private readonly Dictionary<int, PathGeometry?> _glyphs = new();

    /// <summary>Advance override where the page model reads glyph names instead.</summary>
    public Func<DecodedGlyph, double>? Advance { get; private init; }

    /// <summary>Outline of one positioned glyph, located by its cid where it has one.</summary>
    public PathGeometry? GetGlyph(DecodedGlyph glyph)
    {
        // Composite fonts key by cid and simple fonts by code, so one cache serves both; a
        // negative cid marks a glyph without one.
        int key = glyph.Cid >= 0 ? glyph.Cid : glyph.Code;
        if (_glyphs.TryGetValue(key, out var cached))
        {
            return cached;
        }

        // A glyph whose program fails to parse yields null and that null is cached, so a damaged
        // glyph is read once and then drawn without ink.
        try
        {
            cached = _outline(glyph);
        }
        catch (Exception ex) when (ex is PdfException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            cached = null;
        }

        // The cache stops growing at 65536 entries; later glyphs are still resolved, only
        // recomputed on each call.
        if (_glyphs.Count < 65536)
        {
            _glyphs[key] = cached;
        }

        return cached;
    }
    private readonly Dictionary<int, PdfRectangle?> _boxes = new();

    /// <summary>Its ink box in page units before the text matrix: where the metrics write one (the 14 standard fonts, which ship none), else the outline's.</summary>
    public PdfRectangle? GetGlyphBox(DecodedGlyph glyph)
    {
        int key = glyph.Cid >= 0 ? glyph.Cid : glyph.Code;
        if (_boxes.TryGetValue(key, out var cached))
        {
            return cached;
        }

        PdfRectangle? box;
        try
        {
            // Type 3 fonts take their box from the glyph procedure, standard fonts from the metric
            // table, everything else from the outline bounds mapped through the font matrix.
            box = Type3 == null
                ? (_metricBox == null
                    ? GetGlyph(glyph)?.Bounds() is { } outline ? Transform(outline, FontMatrix) : null
                    : _metricBox(glyph))
                : Type3Box(glyph);
        }
        catch (Exception ex) when (ex is PdfException or IndexOutOfRangeException or ArgumentOutOfRangeException or InvalidCastException)
        {
            box = null;
        }

        // An empty or non-finite box serves no clip and marks no ink.
        if (box is { } b && (b.Width <= 0 && b.Height <= 0 || !double.IsFinite(b.Left + b.Right + b.Bottom + b.Top)))
        {
            box = null;
        }

        if (_boxes.Count < 65536)
        {
            _boxes[key] = box;
        }

        return box;
    }

    // The glyph's procedure interpreted: its leading d1 box where it has one, else the bounds of what the procedure paints.
    private PdfRectangle? Type3Box(DecodedGlyph glyph)
    {
        if (glyph.Code is < 0 or > 255 || CodeNames[glyph.Code] is not { } name)
        {
            return null;
        }

        var procedure = Type3?.GetDictionary(PdfName.Get("CharProcs"))?.GetStream(PdfName.Get(name));
        if (procedure == null)
        {
            return null;
        }

        byte[] content = procedure.GetBytes();
        var first = ContentParser.Parse(content, false).FirstOrDefault();
        // d1 operands are wx wy llx lly urx ury, so the box corners are operands 2 to 5; the min
        // and max calls accept corners written in either order.
        if (first?.Operator == "d1" && first.Operands.Count >= 6 && first.Operands.All(o => o is PdfNumber))
        {
            double N(int i) => ((PdfNumber)first.Operands[i]).Value;
            return Transform(new PdfRectangle(Math.Min(N(2), N(4)), Math.Min(N(3), N(5)), Math.Max(N(2), N(4)), Math.Max(N(3), N(5))), FontMatrix);
        }

        // Resources are taken from the procedure stream first and fall back to the font's own
        // dictionary.
        var resources = procedure.GetDictionary(PdfName.Resources) ?? Type3!.GetDictionary(PdfName.Resources);
        return PathCollector.PaintedBounds(content, resources) is { } box ? Transform(box, FontMatrix) : null;
    }

    private static PdfRectangle Transform(PdfRectangle r, Matrix m)
    {
        // All four corners are mapped because a rotated or skewed matrix can move any of them to
        // an extreme; for a scale of 0.001, a box 0,0 to 500,700 becomes 0,0 to 0.5,0.7.
        var (ax, ay) = m.Transform(r.Left, r.Bottom);
        var (bx, by) = m.Transform(r.Right, r.Bottom);
        var (cx, cy) = m.Transform(r.Right, r.Top);
        var (dx, dy) = m.Transform(r.Left, r.Top);
        return new(Math.Min(Math.Min(ax, bx), Math.Min(cx, dx)), Math.Min(Math.Min(ay, by), Math.Min(cy, dy)),
                   Math.Max(Math.Max(ax, bx), Math.Max(cx, dx)), Math.Max(Math.Max(ay, by), Math.Max(cy, dy)));
    }

    /// <summary>The drawing procedures a Type 3 font's code string invokes, through its Encoding and CharProcs.</summary>
    public PdfDictionary? Type3 { get; }

    /// <summary>A loaded program for a font; substitute finds an installed file for an unembedded non-standard one.</summary>
    public static FontOutlines Load(PdfDictionary font, Func<string, PdfDictionary?, SfntFont?>? substitute = null)
    {
        var decoder = new FontDecoder(font);
        string subtype = font.GetName(PdfName.Subtype)?.Value ?? "";

        if (subtype == "Type3")
        {
            // A Type 3 font needs no program: its glyph procedures are its own drawing operators.
            var matrixArray = font.GetArray(PdfName.Get("FontMatrix"));
            // A FontMatrix entry that is not a number reads as 0; an array whose length is not 6
            // falls back to the usual thousandth scale.
            var matrix = matrixArray is { Count: 6 }
                ? new Matrix(matrixArray.GetDouble(0, 0d), matrixArray.GetDouble(1, 0d), matrixArray.GetDouble(2, 0d), matrixArray.GetDouble(3, 0d), matrixArray.GetDouble(4, 0d), matrixArray.GetDouble(5, 0d))
                : new Matrix(0.001, 0, 0, 0.001, 0, 0);
            return new FontOutlines(decoder, matrix, _ => null, type3: font) { CodeNames = CodeNamesOf(font, null) };
        }

        return subtype == "Type0" ? LoadComposite(font, decoder, substitute) : LoadSimple(font, decoder, subtype, substitute);
    }

    /// <summary>Glyph units to text space: the CFF table's matrix where it has one, else one over units per em.</summary>
    private static Matrix UnitsMatrix(SfntFont sfnt) => sfnt.Cff?.FontMatrix ?? new Matrix(1.0 / sfnt.UnitsPerEm, 0, 0, 1.0 / sfnt.UnitsPerEm, 0, 0);

    private static FontOutlines LoadComposite(PdfDictionary font, FontDecoder decoder, Func<string, PdfDictionary?, SfntFont?>? find)
    {
        var descendant = font.GetArray(PdfName.DescendantFonts)?.GetDictionary(0);
        var descriptor = descendant?.GetDictionary(PdfName.FontDescriptor);
        object? program = LoadProgram(descriptor);
        switch (program)
        {
            case SfntFont sfnt: // TrueType: the two-byte code is a gid through CIDToGIDMap.
                {
                    var cidToGid = ReadCidToGid(descendant);
                    return new FontOutlines(decoder, UnitsMatrix(sfnt), g =>
                    {
                        // With a CIDToGIDMap, a cid past the end of the map reads as gid 0, which
                        // draws nothing; without one, CFF data maps the cid through its charset
                        // and plain TrueType takes the cid as the gid.
                        int gid = cidToGid != null ? g.Cid >= 0 && g.Cid < cidToGid.Length ? cidToGid[g.Cid] : 0
                            : sfnt.Cff != null ? sfnt.Cff.GlyphByCid(g.Cid) : g.Cid;
                        return gid > 0 ? sfnt.GetOutline(gid) : null;
                    });
                }
            case CffFont cff:
                return new FontOutlines(decoder, cff.FontMatrix, g =>
                {
                    int gid = cff.GlyphByCid(g.Cid);
                    return gid > 0 ? cff.GetOutline(gid) : null;
                });
        }

        // Nothing usable embedded: find the face and look each glyph up by the character it stands for.
        var baseFont = font.GetName(PdfName.BaseFont)?.Value ?? descendant?.GetName(PdfName.BaseFont)?.Value ?? "";
        var substitute = Substitute(font, baseFont, descriptor, program, find);
        return ByUnicode(decoder, substitute);
    }

    private static FontOutlines LoadSimple(PdfDictionary font, FontDecoder decoder, string subtype, Func<string, PdfDictionary?, SfntFont?>? find)
    {
        var descriptor = font.GetDictionary(PdfName.FontDescriptor);
        object? program = LoadProgram(descriptor);
        // Bit 3 of Flags, value 4, marks the font as symbolic.
        bool symbolic = ((descriptor?.GetInt(PdfName.Get("Flags"), 0) ?? 0) & 4) != 0;

        switch (program)
        {
            case Type1Font t1:
                {
                    var names = CodeNamesOf(font, code => t1.NameForCode(code));
                    return new FontOutlines(decoder, t1.FontMatrix, g =>
                    {
                        string? name = g.Code is >= 0 and < 256 ? names[g.Code] : null;
                        if (name == null || !t1.HasGlyph(name))
                        {
                            // The built-in encoding is tried when the encoding's name is missing
                            // or absent from the program.
                            name = t1.NameForCode(g.Code); // Symbolic fonts built-in code
                        }

                        return name != null ? t1.GetOutline(name, 0) : null;
                    }) { CodeNames = names };
                }
            case CffFont cff:
                {
                    var names = CodeNamesOf(font, null);
                    return new FontOutlines(decoder, cff.FontMatrix, g =>
                    {
                        // The face's glyph NAME first: what the page's name selected.
                        string? name = g.Code is >= 0 and < 256 ? names[g.Code] : null;
                        int gid = name != null ? cff.GlyphByName(name) : -1;
                        if (gid < 0)
                        {
                            gid = cff.GlyphForCode(g.Code); // else the code through the charset
                        }

                        return gid > 0 ? cff.GetOutline(gid) : null;
                    }) { CodeNames = names };
                }
            case SfntFont sfn when sfn.Cff != null:
                {
                    var names = CodeNamesOf(font, null);
                    return new FontOutlines(decoder, sfn.Cff.FontMatrix, g =>
                    {
                        var cff = sfn.Cff;
                        string? name = g.Code is >= 0 and < 256 ? names[g.Code] : null;
                        int gid = name != null ? cff.GlyphByName(name) : -1;
                        if (gid < 0)
                        {
                            gid = cff.GlyphForCode(g.Code);
                        }

                        if (gid < 0)
                        {
                            gid = TrueTypeGlyph(sfn, g.Code, name, symbolic);
                        }

                        return gid > 0 ? cff.GetOutline(gid) : null;
                    }) { CodeNames = names };
                }
            case SfntFont sfnt:
                {
                    // A symbolic TrueType's own (3,0) table is addressed by code, never by the name the encoding would give.
                    var names = CodeNamesOf(font, null, subtype == "TrueType" && !symbolic ? "WinAnsiEncoding" : null);
                    return new FontOutlines(decoder, UnitsMatrix(sfnt), g =>
                    {
                        string? name = g.Code is >= 0 and < 256 ? names[g.Code] : null;
                        // Code-only lookup applies only when a symbolic font has no Encoding at
                        // all; any Encoding gives the names priority.
                        int gid = TrueTypeGlyph(sfnt, g.Code, name, symbolic && font.Get(PdfName.Encoding) == null);
                        return gid > 0 ? sfnt.GetOutline(gid) : null;
                    }) { CodeNames = names };
                }
        }

        // Not embedded: find the face that stands in for it.
        string baseFont = font.GetName(PdfName.BaseFont)?.Value ?? "";
        var substitute = Substitute(font, baseFont, descriptor, program, find);
        var outlines = ByUnicode(decoder, substitute, CodeNamesOf(font, null));

        // No program: the 14 standard fonts ship width tables (AFM) but no outlines. The tables carry
        // their glyph boxes over the full built-in alphabet.
        if (program == null && StandardFontMetrics.GetGlyphBoxes(baseFont) is { } afm)
        {
            var onAfm = CodeNamesOf(font, code => afm.BuiltIn[code]);
            // AFM boxes are in thousandths of text space, so 250 becomes 0.25; a glyph whose box
            // is empty in both directions yields null.
            outlines._metricBox = g => g.Code is >= 0 and < 256 && onAfm[g.Code] is { } gname && afm.ByName.TryGetValue(gname, out var b)
                && (b.Right > b.Left || b.Top > b.Bottom)
                ? new PdfRectangle(b.Left / 1000.0, b.Bottom / 1000.0, b.Right / 1000.0, b.Top / 1000.0) : null;
        }

        return outlines;
    }

    /// <summary>Where a font's program could not be read: find a face for one never shipped, else draw without its ink.</summary>
    private static SfntFont? Substitute(PdfDictionary font, string baseFont, PdfDictionary? descriptor, object? program, Func<string, PdfDictionary?, SfntFont?>? find)
    {
        if (find == null)
        {
            return null;
        }

        var substitute = find(baseFont, descriptor);
        // The placeholder name only labels the log message; the lookup still receives the empty
        // name.
        string name = baseFont.Length > 0 ? baseFont : "(unnamed)";
        if (substitute == null)
        {
            DiagnosticContext.Warning("FontMissing", $"Font {name} is not embedded and no substitute is installed; its text is not drawn.", font);
        }
        else if (program == null && descriptor?.GetStream(PdfName.FontFile2) == null && descriptor?.GetStream(PdfName.FontFile3) == null && descriptor?.GetStream(PdfName.FontFile) == null)
        {
            DiagnosticContext.Information("FontSubstituted", $"Font {name} is not embedded; it is drawn with {substitute.FileName}.", font);
        }
        else
        {
            DiagnosticContext.Warning("FontDamaged", $"The embedded program of font {name} cannot be read; it is drawn with {substitute.FileName}.", font);
        }

        return substitute;
    }

    private static int TrueTypeGlyph(SfntFont sfnt, int code, string? name, bool symbolic)
    {
        int gid = -1;
        if (!symbolic && name != null && sfnt.HasCmap(3, 1))
        {
            // A nonsymbolic simple font: Differences to its Unicode (the encoding was applied over the built-in).
            string? unicode = GlyphNames.ToUnicode(name);
            if (unicode is { Length: 1 })
            {
                gid = sfnt.MapCode(3, 1, unicode[0]);
            }
        }

        if (gid <= 0 && sfnt.HasCmap(3, 0)) // its own symbol table, under the code and where it stands
        {
            gid = sfnt.MapCode(3, 0, code);
            // Symbol fonts often place their glyphs at code plus 0xF000 in the private use area;
            // 0xF100 and 0xF200 are also tried, in that order.
            gid = gid <= 0 ? sfnt.MapCode(3, 0, 0xF000 + code) : gid;
            gid = gid <= 0 ? sfnt.MapCode(3, 0, 0xF100 + code) : gid;
            gid = gid <= 0 ? sfnt.MapCode(3, 0, 0xF200 + code) : gid;
        }
        if (gid <= 0 && sfnt.HasCmap(1, 0))
        {
            gid = sfnt.MapCode(1, 0, code);
        }
        if (gid <= 0 && name != null)
        {
            gid = sfnt.GlyphByName(name);
        }
        // Unicode by raw code is tried only when the code has no name at all, so a named glyph
        // that is missing from the font is not swapped for an unrelated one.
        if (gid <= 0 && sfnt.HasCmap(3, 1) && name == null)
        {
            gid = sfnt.MapCode(3, 1, code); // an Encoding/Differences name wins above, else Unicode by code
        }
        // The raw code is used as the gid only when the font has none of the three cmaps and
        // nothing else found a glyph.
        if (gid < 0 && !sfnt.HasCmap(3, 1) && !sfnt.HasCmap(3, 0) && !sfnt.HasCmap(1, 0))
        {
            gid = code; // a table with no cmap at all addresses by gid
        }

        return gid;
    }

    private static readonly Matrix Thousandth = new(0.001, 0, 0, 0.001, 0, 0);

    private static FontOutlines ByUnicode(FontDecoder decoder, SfntFont? substitute, string[]? names = null)
    {
        if (substitute == null)
        {
            return new FontOutlines(decoder, Thousandth, _ => null);
        }

        // A face with only a (3,0) table is treated as a symbol font and addressed by code in the
        // 0xF000 range first.
        bool symbol = substitute.HasCmap(3, 0) && !substitute.HasCmap(3, 1);
        return new FontOutlines(decoder, UnitsMatrix(substitute), g =>
        {
            int gid = -1;
            if (symbol)
            {
                gid = substitute.MapCode(3, 0, 0xF000 + (g.Code & 0xFF));
            }

            string? text = g.Text;
            // Text that is empty, or only the replacement character, is recovered from the code's
            // glyph name where there is one.
            if (string.IsNullOrEmpty(text) || text == "\uFFFD")
            {
                if (names != null && g.Code is >= 0 and < 256 && names[g.Code] is { } name)
                {
                    text = GlyphNames.ToUnicode(name);
                }
            }

            if (gid <= 0 && !string.IsNullOrEmpty(text))
            {
                // Only the first code point is mapped; a ligature's text picks the outline of its
                // first letter.
                int cp = char.ConvertToUtf32(text, 0);
                gid = substitute.MapCode(3, 10, cp);
                gid = gid <= 0 ? substitute.MapCode(3, 1, cp) : gid;
                gid = gid <= 0 ? substitute.MapCode(0, 3, cp) : gid;
            }
            return gid > 0 ? substitute.GetOutline(gid) : null;
        })
        {
            CodeNames = names ?? new string[256],
            // The shown glyph may come from the substitute, whose own width is the one the line advances by.
            Advance = decoder.HasKnownWidths || substitute.Cff != null
                ? null
                : g =>
                {
                    string? text = g.Text;

                    // A Differences glyph the encoding's text misses is located by its own name.
                    if (string.IsNullOrEmpty(text) || text == "\uFFFD")
                    {
                        if (names != null && g.Code is >= 0 and < 256 && names[g.Code] is { } name)
                        {
                            text = GlyphNames.ToUnicode(name);
                        }
                    }

                    int gid = -1;
                    if (symbol)
                    {
                        gid = substitute.MapCode(3, 0, 0xF000 + (g.Code & 0xFF));
                    }

                    if (gid <= 0 && !string.IsNullOrEmpty(text))
                    {
                        int cp = char.ConvertToUtf32(text, 0);
                        gid = substitute.MapCode(3, 10, cp);
                        gid = gid <= 0 ? substitute.MapCode(3, 1, cp) : gid;
                        gid = gid <= 0 ? substitute.MapCode(0, 3, cp) : gid;
                    }
                    // Widths are converted to text space as units over units per em, for example
                    // 1229 of 2048 becomes 0.6; an unmapped glyph keeps the decoder's width.
                    return gid > 0 ? substitute.AdvanceWidth(gid) / (double)substitute.UnitsPerEm : g.Width;
                }
        };
    }

    private static object? LoadProgram(PdfDictionary? descriptor)
    {
        if (descriptor == null)
        {
            return null;
        }

        try
        {
            if (descriptor.GetStream(PdfName.FontFile2) is { } ff2)
            {
                return new SfntFont(ff2.GetBytes(), 0);
            }

            if (descriptor.GetStream(PdfName.FontFile3) is { } ff3)
            {
                byte[] bytes = ff3.GetBytes();
                // A FontFile3 stream is read as sfnt when its subtype says OpenType, or when its
                // first bytes are an OpenType or TrueType header; anything else is read as bare
                // CFF.
                bool openType = ff3.GetName(PdfName.Subtype)?.Value == "OpenType"
                    || (bytes.Length > 4 && ((bytes[0] == 'O' && bytes[1] == 'T') || (bytes[0] == 0 && bytes[1] == 1)));
                return openType ? new SfntFont(bytes, 0) : new CffFont(bytes);
            }

            if (descriptor.GetStream(PdfName.FontFile) is { } ff1)
            {
                // Length1 gives the size of the cleartext part of a Type 1 program; a missing
                // value is passed as 0.
                return new Type1Font(ff1.GetBytes(), ff1.GetInt(PdfName.Get("Length1"), 0));
            }
        }
        catch (Exception ex) when (ex is PdfException or IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException)
        {
            // A program that does not parse is not its font: substitute it rather than draw some glyphs (the caller warns both ways).
        }

        return null;
    }

    private static int[]? ReadCidToGid(PdfDictionary? descendant)
    {
        var stream = descendant?.GetStream(PdfName.CIDToGIDMap);
        if (stream == null)
        {
            return null;
        }

        byte[] data = stream.GetBytes();
        // Two big-endian bytes per 16-bit cid.
        int[] map = new int[data.Length / 2];
        for (int i = 0; i < map.Length; i++)
        {
            map[i] = (data[2 * i] << 8) | data[(2 * i) + 1];
        }

        return map;
    }

    /// <summary>The glyph name each one-byte code selects, per the spec's base encoding plus Differences.</summary>
    private static string?[] CodeNamesOf(PdfDictionary font, Func<int, string?>? builtIn, string? defaultEncoding = null)
    {
        var names = new string?[256];
        if (builtIn != null)
        {
            for (int code = 0; code < 256; code++)
            {
                names[code] = builtIn(code);
            }
        }

        string? baseEncoding = defaultEncoding;
        PdfArray? differences = null;
        // A named encoding replaces the default; a dictionary keeps the default unless it names
        // its own BaseEncoding.
        if (font.Get(PdfName.Encoding) is PdfName enc)
        {
            baseEncoding = enc.Value;
        }
        else if (font.Get(PdfName.Encoding) is PdfDictionary dict)
        {
            baseEncoding = dict.GetName(PdfName.BaseEncoding)?.Value ?? baseEncoding;
            differences = dict.GetArray(PdfName.Differences);
        }

        if (baseEncoding != null)
        {
            for (int code = 0; code < 256; code++)
            {
                // Codes the base encoding leaves unmapped, or whose character has no glyph name,
                // keep the built-in name.
                char c = GlyphNames.Decode(baseEncoding, code);
                if (c != '\0' && GlyphNames.NameOf(c) is { } name)
                {
                    names[code] = name;
                }
            }
        }

        if (differences != null)
        {
            int code = 0;
            foreach (var entry in differences)
            {
                if (entry.Resolve() is PdfNumber n)
                {
                    // A number in Differences sets the next code, and each following name takes
                    // one code in turn; names whose code falls outside 0 to 255 are skipped while
                    // the count still advances.
                    code = n.IntValue;
                }
                else if (entry.Resolve() is PdfName glyphName)
                {
                    if (code >= 0 && code < 256)
                    {
                        names[code] = glyphName.Value;
                    }

                    code++;
                }
            }
        }

        return names;
    }
}
