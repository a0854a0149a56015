namespace CydeVan.Fonts;

/// <summary>Glyph widths and vertical metrics for the 14 standard fonts, unscaled (1/1000 units).</summary>
internal sealed record StandardFontInfo(
    string Name,
    short[] Widths,
    int FixedWidth,
    double Ascent,
    double Descent,
    double CapHeight,
    double XHeight,
    double ItalicAngle,
    int StemV,
    double[] BBox,
    bool Symbolic);
