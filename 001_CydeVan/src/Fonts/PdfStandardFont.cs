using System.Text;
using CydeVan.Objects;

namespace CydeVan.Fonts;

/// <summary>
/// One of the 14 fonts that every conforming reader is required to have available.
/// Nothing is embedded, so these share a single copy of their metrics and the output is tiny — which
/// is why they are the right choice for body text when the recipient will not be shown glyphs they do
/// not have.
/// </summary>
public sealed class PdfStandardFont : PdfFont
{
    public static readonly PdfStandardFont Helvetica = new("Helvetica");
    public static readonly PdfStandardFont HelveticaBold = new("Helvetica-Bold");
    public static readonly PdfStandardFont HelveticaOblique = new("Helvetica-Oblique");
    public static readonly PdfStandardFont HelveticaBoldOblique = new("Helvetica-BoldOblique");
    public static readonly PdfStandardFont TimesRoman = new("Times-Roman");
    public static readonly PdfStandardFont TimesBold = new("Times-Bold");
    public static readonly PdfStandardFont TimesItalic = new("Times-Italic");
    public static readonly PdfStandardFont TimesBoldItalic = new("Times-BoldItalic");
    public static readonly PdfStandardFont Courier = new("Courier");
    public static readonly PdfStandardFont CourierBold = new("Courier-Bold");
    public static readonly PdfStandardFont CourierOblique = new("Courier-Oblique");
    public static readonly PdfStandardFont CourierBoldOblique = new("Courier-BoldOblique");
    public static readonly PdfStandardFont Symbol = new("Symbol");
    public static readonly PdfStandardFont ZapfDingbats = new("ZapfDingbats");

    private readonly StandardFontInfo _info;

    /// <summary>
    /// Each instance resolves its metrics once, and the fourteen static instances are the only ones
    /// created, so every use of a given face shares one copy.
    /// </summary>
    private PdfStandardFont(string name) => _info = StandardFontMetrics.Get(name);

    /// <summary>
    /// Returns the standard font with the given base name, or throws.
    /// Accepts the common alias spellings so a name arriving from another API still works.
    /// </summary>
    public static PdfStandardFont FromName(string name) => name switch
    {
        "Helvetica" or "Arial" => Helvetica,
        "Helvetica-Bold" or "Arial,Bold" or "Arial-BoldMT" => HelveticaBold,
        "Helvetica-Oblique" or "Arial,Italic" => HelveticaOblique,
        "Helvetica-BoldOblique" or "Arial,BoldItalic" => HelveticaBoldOblique,
        "Times-Roman" or "Times New Roman" or "TimesNewRoman" => TimesRoman,
        "Times-Bold" => TimesBold,
        "Times-Italic" => TimesItalic,
        "Times-BoldItalic" => TimesBoldItalic,
        "Courier" or "Courier New" or "CourierNew" => Courier,
        "Courier-Bold" => CourierBold,
        "Courier-Oblique" => CourierOblique,
        "Courier-BoldOblique" => CourierBoldOblique,
        "Symbol" => Symbol,
        "ZapfDingbats" => ZapfDingbats,
        _ => throw new ArgumentException($"'{name}' is not a standard font.", nameof(name)),
    };

    public override string Name => _info.Name;
    public override double Ascent => _info.Ascent;
    public override double Descent => _info.Descent;
    public override double CapHeight => _info.CapHeight;
    public bool IsSymbolic => _info.Symbolic;

    // WinAnsi has no mapping for most of the plane, so those simply cannot be shown.
    internal int GetCode(int codePoint)
    {
        // Symbol and ZapfDingbats take the code point itself as the byte code, so only 0 to 255
        // can be shown and anything else reports -1.
        if (_info.Symbolic)
        {
            // The font's own built-in encoding; no WinAnsi applies.
            return codePoint is >= 0 and < 256 ? codePoint : -1;
        }
        // Code points from 0x10000 up are rejected before the cast, because casting them to char
        // would keep only the low 16 bits and could map to an unrelated character.
        return codePoint >= 0x10000 ? -1 : WinAnsiEncoding.ToCode((char)codePoint);
    }

    public override double GetCharWidth(int codePoint)
    {
        int code = GetCode(codePoint);
        if (code < 0)
        {
            // Unmappable characters are written as '?', so they take its width.
            code = 63;
        }
        return StandardFontMetrics.GetWidth(_info, code);
    }

    public override bool CanDisplay(int codePoint) => GetCode(codePoint) >= 0;

    internal override FontResource CreateResource(PdfDocument document) => new Resource(document, this);

    private sealed class Resource : FontResource
    {
        private readonly PdfStandardFont _font;

        public Resource(PdfDocument document, PdfStandardFont font) : base(document, font)
        {
            _font = font;
            Dictionary[PdfName.Subtype] = PdfName.Type1;
            Dictionary[PdfName.BaseFont] = PdfName.Get(font.Name);
            if (!font.IsSymbolic)
            {
                // Symbol and ZapfDingbats must not be described with an encoding they do not use.
                Dictionary[PdfName.Encoding] = PdfName.WinAnsiEncoding;
            }
        }

        public override bool IsMultiByte => false;

        public override byte[] Encode(string text)
        {
            var bytes = new List<byte>(text.Length);
            // Runes turn a surrogate pair into one code point, so a character outside the BMP
            // costs one byte rather than two.
            foreach (var rune in text.EnumerateRunes())
            {
                int code = _font.GetCode(rune.Value);
                // A negative code means the character cannot be shown, and it is written as '?'
                // (0x3F) instead of being dropped, so the byte count always equals the rune count.
                bytes.Add((byte)(code < 0 ? 0x3F : code));
            }
            return bytes.ToArray();
        }

        public override void Finish()
        {
            // FirstChar and LastChar must agree with the Widths array length: 32 to 255 gives 224
            // entries. Codes below 32 get no width entry.
            Dictionary.Set(PdfName.FirstChar, 32);
            Dictionary.Set(PdfName.LastChar, 255);
            var widths = new PdfArray();
            for (int c = 32; c <= 255; c++)
            {
                widths.Add(new PdfNumber(StandardFontMetrics.GetWidth(_font._info, c)));
            }
            Dictionary[PdfName.Widths] = widths;
        }
    }
}
