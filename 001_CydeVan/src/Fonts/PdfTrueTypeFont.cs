using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using CydeVan.Fonts.TrueType;
using CydeVan.Objects;
using CydeVan.Text.Shaping;

namespace CydeVan.Fonts;

/// <summary>
/// A TrueType font, embedded as a Type 0 composite font with identity (2-byte) encoding.
/// This is the font that makes the editor usable for documents that are not in Latin script: the
/// standard fourteen can only show WinAnsi.
/// </summary>
public sealed class PdfTrueTypeFont : PdfFont
{
    private readonly TrueTypeFont _ttf;
    private KerningTable? _kerning;

    private PdfTrueTypeFont(TrueTypeFont ttf, bool ignoreLicense)
    {
        // The check runs before the font is stored, so a restricted font yields no instance unless
        // the caller opts out explicitly.
        if (ttf.IsEmbeddingRestricted && !ignoreLicense)
        {
            throw new PdfException(
                $"The license of font '{ttf.PostScriptName}' does not permit embedding.");
        }
        _ttf = ttf;
    }

    public static PdfTrueTypeFont FromFile(string path, int collectionIndex = 0,
        bool ignoreLicenseRestrictions = false) =>
        FromBytes(File.ReadAllBytes(path), collectionIndex, ignoreLicenseRestrictions);

    public static PdfTrueTypeFont FromBytes(byte[] data, int collectionIndex = 0,
        bool ignoreLicenseRestrictions = false) =>
        new(new TrueTypeFont(data, collectionIndex), ignoreLicenseRestrictions);

    public static PdfTrueTypeFont FromStream(Stream stream, int collectionIndex = 0,
        bool ignoreLicenseRestrictions = false)
    {
        // The input is copied into memory, so streams that cannot seek or report a length still
        // work. The caller's stream is left open.
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return FromBytes(buffer.ToArray(), collectionIndex, ignoreLicenseRestrictions);
    }

    public override string Name => _ttf.PostScriptName;

    // Metrics are stored unscaled; the rest of the library works in 1/1000 text space.
    public override double Ascent => _ttf.ToPdfUnits(_ttf.Ascender);
    public override double Descent => _ttf.ToPdfUnits(_ttf.Descender);
    public override double CapHeight => _ttf.ToPdfUnits(_ttf.CapHeight);
    public override double LineGap => _ttf.ToPdfUnits(_ttf.LineGap);
    public override double UnderlinePosition => _ttf.ToPdfUnits(_ttf.UnderlinePosition);
    public override double UnderlineThickness => _ttf.ToPdfUnits(_ttf.UnderlineThickness);

    public string FamilyName => _ttf.FamilyName;
    /// <summary>
    /// Bit 0 of macStyle, or any weight class of 600 or more, counts as bold. A weight of 600 is
    /// therefore bold even when macStyle does not say so.
    /// </summary>
    public bool IsBold => (_ttf.MacStyle & 1) != 0 || _ttf.WeightClass >= 600;
    public bool IsItalic => (_ttf.MacStyle & 2) != 0 || _ttf.ItalicAngle != 0;

    internal TrueTypeFont Program => _ttf;

    public override double GetCharWidth(int codePoint) =>
        _ttf.ToPdfUnits(_ttf.GetAdvanceWidth(_ttf.GetGlyphId(codePoint)));

    /// <summary>
    /// Glyph 0 is .notdef, which the font returns for characters it does not map.
    /// </summary>
    public override bool CanDisplay(int codePoint) => _ttf.GetGlyphId(codePoint) != 0;

    private KerningTable Kerning => _kerning ??= KerningTable.Load(_ttf);

    public override bool HasKerning => !Kerning.IsEmpty;

    public override double GetKerning(int left, int right)
    {
        var kerning = Kerning;
        if (kerning.IsEmpty)
        {
            return 0;
        }
        int adjustment = kerning.Get(_ttf.GetGlyphId(left), _ttf.GetGlyphId(right));
        // A zero adjustment is returned as is, skipping the unit conversion.
        return adjustment == 0 ? 0 : _ttf.ToPdfUnits(adjustment);
    }

    internal override FontResource CreateResource(PdfDocument document) => new Resource(document, this);

    /// <summary>
    /// Whether text drawn with this font is run through the shaper.
    /// Off by default so the text operators mean what they always have; switch to shape every string.
    /// </summary>
    public bool Ligatures { get; set; }

    /// <summary>
    /// Whether strings go through the GSUB/GPOS shaper at all — either because it was asked to
    /// apply ligatures or because the text itself needs it.
    /// </summary>
    internal bool ShapesText(string text) => Ligatures || Shaper.NeedsShaping(text);

    // Shaping a string just to learn its advance width is wasted work as soon as the caller asks
    // again, and layout asks repeatedly. The result is a pure function of the inputs, and a PdfFont
    // is shared across the whole document, so it is worth memoising.
    private readonly ConcurrentDictionary<(string Text, bool Kerning, bool Ligatures), double> _shapedWidths = new();

    internal override double? ShapedWidth(string text, bool kerning)
    {
        if (!ShapesText(text))
        {
            return null;
        }
        // Ligatures is part of the key because the property can change after a width was cached,
        // and a width shaped with ligatures differs from one shaped without.
        var key = (text, kerning, Ligatures);
        if (_shapedWidths.TryGetValue(key, out double stored))
        {
            return stored;
        }
        double width = _ttf.ToPdfUnits(Shaper.ShapeLine(_ttf, text, Ligatures, kerning).Width);
        // Once 4096 entries are stored, new widths are still computed but no longer cached.
        // Entries are never evicted, so this cap bounds the memory the cache can use.
        if (_shapedWidths.Count < 4096)
        {
            _shapedWidths[key] = width;
        }
        return width;
    }

    private sealed class Resource : FontResource
    {
        private readonly PdfTrueTypeFont _font;
        private readonly string _subsetTag;
        private readonly SortedDictionary<int, string> _glyphToText = new();
        private readonly PdfDictionary _cidFont = new(PdfName.Font);
        private readonly PdfDictionary _descriptor = new(PdfName.FontDescriptor);
        private readonly PdfStream _fontFile = new();
        private readonly PdfStream _toUnicode = new();

        public Resource(PdfDocument document, PdfTrueTypeFont font) : base(document, font)
        {
            _font = font;
            _subsetTag = CreateSubsetTag(font.Name, document);

            var ttf = font._ttf;
            // A CFF font is embedded whole, so its names carry no subset-tag prefix.
            string baseFont = ttf.IsCff ? font.Name : $"{_subsetTag}+{font.Name}";

            Dictionary[PdfName.Subtype] = PdfName.Type0;
            Dictionary[PdfName.BaseFont] = PdfName.Get(ttf.IsCff ? font.Name + "-Identity-H" : baseFont);
            Dictionary[PdfName.Encoding] = PdfName.IdentityH;
            Dictionary[PdfName.DescendantFonts] = new PdfArray(document.AddObject(_cidFont));
            Dictionary[PdfName.ToUnicode] = document.AddObject(_toUnicode);

            _cidFont[PdfName.Subtype] = ttf.IsCff ? PdfName.CIDFontType0 : PdfName.CIDFontType2;
            _cidFont[PdfName.BaseFont] = PdfName.Get(baseFont);
            var systemInfo = new PdfDictionary();
            systemInfo[PdfName.Get("Registry")] = new PdfString("Adobe");
            systemInfo[PdfName.Get("Ordering")] = new PdfString("Identity");
            systemInfo.Set(PdfName.Get("Supplement"), 0);
            _cidFont[PdfName.CIDSystemInfo] = systemInfo;
            _cidFont[PdfName.FontDescriptor] = document.AddObject(_descriptor);
            if (!ttf.IsCff)
            {
                // Identity rather than Identity-H, which is what the font's encoding is.
                _cidFont[PdfName.CIDToGIDMap] = PdfName.Identity;
            }

            // Bit 3 (value 4), Symbolic, is always set because glyphs are addressed by identity
            // CIDs rather than a standard character set. Bit 1 is FixedPitch and bit 7 (value 64)
            // is Italic.
            int flags = 1 << 2;                        // Symbolic
            if (ttf.IsFixedPitch) flags |= 1;          // FixedPitch
            if (font.IsItalic) flags |= 1 << 6;        // Italic

            _descriptor[PdfName.FontName] = PdfName.Get(baseFont);
            _descriptor[PdfName.Get("FontFamily")] = new PdfString(ttf.FamilyName);
            _descriptor.Set(PdfName.Get("Flags"), flags);
            _descriptor[PdfName.Get("FontBBox")] = PdfArray.FromNumbers(
                Math.Round(ttf.ToPdfUnits(ttf.XMin)), Math.Round(ttf.ToPdfUnits(ttf.YMin)),
                Math.Round(ttf.ToPdfUnits(ttf.XMax)), Math.Round(ttf.ToPdfUnits(ttf.YMax)));
            _descriptor.Set(PdfName.Get("ItalicAngle"), ttf.ItalicAngle);
            _descriptor.Set(PdfName.Get("Ascent"), Math.Round(font.Ascent));
            _descriptor.Set(PdfName.Get("Descent"), Math.Round(font.Descent));
            _descriptor.Set(PdfName.Get("CapHeight"), Math.Round(font.CapHeight));
            // A plausible stem thickness derived from the font's weight class.
            _descriptor.Set(PdfName.Get("StemV"), 10 + 220 * Math.Max(0, ttf.WeightClass - 50) / 900);
            _descriptor[ttf.IsCff ? PdfName.FontFile3 : PdfName.FontFile2] = document.AddObject(_fontFile);
        }

        public override bool IsMultiByte => true;

        /// <summary>
        /// Shapes the text and records, for every glyph the shaper may have produced — including
        /// ligature glyphs, which appear in no cmap — the text copy and advance width the renderer
        /// must use. Without this an "ffi" glyph would extract as "f" and draw at a space's width.
        /// </summary>
        public override CydeVan.Text.Shaping.ShapedLine? Shape(string text, bool kerning,
            int? paragraphLevel = null)
        {
            if (!_font.ShapesText(text))
            {
                return null;
            }
            var line = Shaper.ShapeLine(_font._ttf, text, _font.Ligatures, kerning, paragraphLevel);
            foreach (var run in line.Runs)
            {
                foreach (var glyph in run.Glyphs)
                {
                    // The first non-empty text recorded for a glyph is kept. An empty entry may be
                    // replaced later, so a ligature glyph is not left without extractable text.
                    if (glyph.Gid != 0 && (!_glyphToText.TryGetValue(glyph.Gid, out var known)
                        || known.Length == 0))
                    {
                        _glyphToText[glyph.Gid] = glyph.Text;
                    }
                }
            }
            return line;
        }

        /// <summary>
        /// High byte first, matching the two-byte big-endian codes of Identity-H.
        /// </summary>
        public override byte[] EncodeGlyph(int gid) => [(byte)(gid >> 8), (byte)gid];

        public override double GlyphWidth(int gid) =>
            Math.Round(_font._ttf.ToPdfUnits(_font._ttf.GetAdvanceWidth(gid)));

        public override int UnitsPerEm => _font._ttf.UnitsPerEm;

        public override byte[] Encode(string text)
        {
            var ttf = _font._ttf;
            var bytes = new List<byte>(text.Length * 2);
            foreach (var rune in text.EnumerateRunes())
            {
                int gid = ttf.GetGlyphId(rune.Value);
                // This never overwrites a mapping the shaper recorded, so ligature text survives
                // plain encoding. Glyph 0 is never recorded, which keeps .notdef out of the width
                // list and the subset glyph set.
                if (gid != 0 && !_glyphToText.ContainsKey(gid))
                {
                    // Keep the original text so the document can be searched and copied from.
                    _glyphToText[gid] = rune.ToString();
                }
                bytes.Add((byte)(gid >> 8));
                bytes.Add((byte)gid);
            }
            return bytes.ToArray();
        }

        private void WriteWidths()
        {
            var ttf = _font._ttf;

            // Runs of consecutive glyph IDs share one entry each.
            var widths = new PdfArray();
            PdfArray? run = null;
            // Starting at -2 means no glyph ID can equal previous + 1 on the first pass. For
            // example, glyphs 3, 4, 5 and 9 become [3 [w3 w4 w5] 9 [w9]].
            int previous = -2;
            // The keys come back in ascending order from the SortedDictionary, which run detection
            // depends on.
            foreach (int gid in _glyphToText.Keys)
            {
                if (run is null || gid != previous + 1)
                {
                    run = new PdfArray();
                    widths.Add(new PdfNumber(gid));
                    widths.Add(run);
                }
                run.Add(new PdfNumber(Math.Round(ttf.ToPdfUnits(ttf.GetAdvanceWidth(gid)))));
                previous = gid;
            }
            _cidFont[PdfName.W] = widths;
            // DW covers every glyph missing from W, using the .notdef advance.
            _cidFont.Set(PdfName.Get("DW"), Math.Round(ttf.ToPdfUnits(ttf.GetAdvanceWidth(0))));
        }

        public override void PrepareForReading()
        {
            // Widths and text mapping are refreshed; the font program is written at save.
            WriteWidths();
            // Both are rebuilt from the current glyph map, so calling this again after more text
            // is encoded stays consistent.
            _toUnicode.SetBytes(ToUnicodeCMap.Build(_glyphToText));
        }

        public override void Finish()
        {
            var ttf = _font._ttf;
            WriteWidths();

            if (ttf.IsCff)
            {
                // A CFF-flavoured font ships whole rather than being subset.
                _fontFile.SetBytes(ttf.Data);
                _fontFile[PdfName.Subtype] = PdfName.Get("OpenType");
            }
            else
            {
                // Only glyphs recorded in the map, from Encode or Shape, reach the subset. A glyph
                // drawn any other way is absent from the embedded program.
                byte[] subset = TrueTypeSubsetter.Subset(ttf, _glyphToText.Keys);
                _fontFile.SetBytes(subset);
                // Length1 records the length of the uncompressed font program, which is the subset
                // byte count.
                _fontFile.Set(PdfName.Get("Length1"), subset.Length);
            }
            _toUnicode.SetBytes(ToUnicodeCMap.Build(_glyphToText));

            if (Document.Conformance == CydeVan.PdfA.PdfAConformance.PdfA1B && !ttf.IsCff)
            {
                // PDF/A requires a CIDSet describing which CIDs are actually present.
                int maxGid = _glyphToText.Keys.DefaultIfEmpty(0).Max();
                // The buffer holds one bit per glyph ID from 0 to maxGid. For maxGid 9, (9 + 8) /
                // 8 = 2 bytes, which covers IDs 0 to 15.
                var bits = new byte[(maxGid + 8) / 8];
                // Glyph 0 is always marked even though it is never in the map, because .notdef is
                // always present in the font.
                bits[0] |= 0x80; // notdef
                foreach (int gid in _glyphToText.Keys)
                {
                    // Bits run most significant first: glyph 9 sets byte 1 with mask 0x80 >> 1 =
                    // 0x40.
                    bits[gid / 8] |= (byte)(0x80 >> gid % 8);
                }
                _descriptor[PdfName.Get("CIDSet")] = Document.AddObject(new PdfStream(bits));
            }
        }

        private static string CreateSubsetTag(string name, PdfDocument document)
        {
            // Any six uppercase letters; the document id keeps two documents from sharing tags.
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(
                name + document.GetHashCode() + Guid.NewGuid()));
            var sb = new StringBuilder(6);
            for (int i = 0; i < 6; i++)
            {
                // Each hash byte modulo 26 yields a letter A to Z. Because of the fresh Guid, two
                // resources for the same font in one document still get different tags.
                sb.Append((char)('A' + bytes[i] % 26));
            }
            return sb.ToString();
        }
    }
}
