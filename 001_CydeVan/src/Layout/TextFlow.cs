/*
 * Two mutable data holders: a TextLine collects TextPiece objects together with the line's width,
 * ascent, descent, height and indent.
 */
using CydeVan.Fonts;
using CydeVan.Graphics;

namespace CydeVan.Layout;

internal sealed class TextPiece
{
    /// <summary>
    /// These required members must be set in every object initializer; the width, space flag and
    /// soft-hyphen list are optional.
    /// </summary>
    public required string Text;
    public required PdfFont Font;
    public required double FontSize;
    public required PdfColor Color;
    public required TextRun Run;
    public double Width;
    public bool IsSpace;
    public List<int>? SoftHyphens;
}

internal sealed class TextLine
{
    public List<TextPiece> Pieces { get; } = new();
    public double Width;
    public double Ascent;
    public double Descent;
    public double Height;
    public double Indent;
    public bool EndsParagraph;
}
