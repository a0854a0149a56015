namespace CydeVan.Fonts;

/// <summary>
/// A font that text can be drawn and measured with. Metrics are in thousandths of an em (glyph
/// space units); the helpers scale them to a font size in points.
/// </summary>
public abstract class PdfFont
{
    public abstract string Name { get; }
    public abstract double Ascent { get; }
    /// <summary>Below the baseline, so normally negative.</summary>
    public abstract double Descent { get; }
    public abstract double CapHeight { get; }
    public virtual double LineGap => 0;
    public virtual double UnderlinePosition => -100;
    public virtual double UnderlineThickness => 50;

    /// <summary>Advance width of one character, in thousandths of an em.</summary>
    public abstract double GetCharWidth(int codePoint);

    public abstract bool CanDisplay(int codePoint);

    public virtual bool HasKerning => false;

    /// <summary>Kerning between two characters, in thousandths of an em (negative moves closer).</summary>
    public virtual double GetKerning(int left, int right) => 0;

    /// <summary>The per-document form of the font: its /Font dictionary and encoder.</summary>
    internal abstract FontResource CreateResource(PdfDocument document);

    /// <summary>Width of the shaped text in thousandths of an em, or null when the text is not shaped.</summary>
    internal virtual double? ShapedWidth(string text, bool kerning) => null;

    /// <summary>Advance of the text at the given size, in points.</summary>
    public double GetTextWidth(string text, double fontSize, bool kerning = false)
    {
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }
        if (ShapedWidth(text, kerning) is { } shaped)
        {
            return shaped * fontSize / 1000;
        }
        bool kern = kerning && HasKerning;
        double units = 0;
        int previous = -1;
        foreach (var rune in text.EnumerateRunes())
        {
            units += GetCharWidth(rune.Value);
            // As in drawing, no kerning is applied across a space.
            if (kern && previous >= 0 && previous != ' ' && rune.Value != ' ')
            {
                units += GetKerning(previous, rune.Value);
            }
            previous = rune.Value;
        }
        return units * fontSize / 1000;
    }

    /// <summary>Distance from one baseline to the next at the given size.</summary>
    public double GetLineHeight(double fontSize) => (Ascent - Descent + LineGap) * fontSize / 1000;

    public double GetAscent(double fontSize) => Ascent * fontSize / 1000;

    /// <summary>Negative: the depth below the baseline at the given size.</summary>
    public double GetDescent(double fontSize) => Descent * fontSize / 1000;
}
