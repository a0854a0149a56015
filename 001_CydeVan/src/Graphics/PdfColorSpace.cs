namespace CydeVan.Graphics;

/// <summary>The device colour space of a <see cref="PdfColor"/>.</summary>
public enum PdfColorSpace
{
    Gray,
    Rgb,
    Cmyk,
}
