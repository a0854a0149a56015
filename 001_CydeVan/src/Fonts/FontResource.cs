using CydeVan.Objects;

namespace CydeVan.Fonts;

/// <summary>
/// A font as used in one document: the /Font dictionary (an indirect object) and the encoding of
/// text into the string bytes of the content stream.
/// </summary>
internal abstract class FontResource
{
    protected FontResource(PdfDocument document, PdfFont font)
    {
        Document = document;
        Font = font;
        Dictionary = new PdfDictionary(PdfName.Font);
        Reference = document.AddObject(Dictionary);
    }

    public PdfDocument Document { get; }
    public PdfFont Font { get; }
    public PdfDictionary Dictionary { get; }
    public PdfReference Reference { get; }

    /// <summary>Whether the string codes are two bytes long.</summary>
    public abstract bool IsMultiByte { get; }

    public abstract byte[] Encode(string text);

    /// <summary>Glyphs for text that needs shaping; null when plain encoding serves.</summary>
    public virtual CydeVan.Text.Shaping.ShapedLine? Shape(string text, bool kerning, int? paragraphLevel = null) => null;

    /// <summary>String bytes that select a glyph by its id; a simple font's glyphs are its codes.</summary>
    public virtual byte[] EncodeGlyph(int gid) => IsMultiByte ? [(byte)(gid >> 8), (byte)gid] : [(byte)gid];

    /// <summary>Advance of a glyph in thousandths of an em.</summary>
    public virtual double GlyphWidth(int gid) => Font.GetCharWidth(gid);

    /// <summary>Units of the glyph coordinates the shaper reports.</summary>
    public virtual int UnitsPerEm => 1000;

    /// <summary>Writes what a reader of the unsaved document needs (widths, text mapping).</summary>
    public virtual void PrepareForReading() => Finish();

    /// <summary>Completes the dictionary before the document is written.</summary>
    public abstract void Finish();
}
