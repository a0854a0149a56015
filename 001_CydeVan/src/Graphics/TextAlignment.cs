namespace CydeVan.Graphics;

/// <summary>Horizontal alignment of text within its line or box.</summary>
public enum TextAlignment
{
    Left,
    Center,
    Right,
    Justify,
}

/// <summary>Vertical alignment of content within its box.</summary>
public enum VerticalAlignment
{
    Top,
    Middle,
    Bottom,
}
