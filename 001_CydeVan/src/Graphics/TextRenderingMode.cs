namespace CydeVan.Graphics;

/// <summary>Text rendering mode; the values are the PDF operands of <c>Tr</c>.</summary>
public enum TextRenderingMode
{
    Fill = 0,
    Stroke = 1,
    FillStroke = 2,
    Invisible = 3,
    FillClip = 4,
    StrokeClip = 5,
    FillStrokeClip = 6,
    Clip = 7,
}
