namespace CydeVan.Graphics;

/// <summary>Line cap style; the values are the PDF operands of <c>J</c>.</summary>
public enum LineCap
{
    Butt = 0,
    Round = 1,
    Square = 2,
}

/// <summary>Line join style; the values are the PDF operands of <c>j</c>.</summary>
public enum LineJoin
{
    Miter = 0,
    Round = 1,
    Bevel = 2,
}
