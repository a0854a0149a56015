using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.Objects;

namespace CydeVan;

/// <summary>A raster image drawn by a page or an appearance, with the geometry in which it is drawn.</summary>
public sealed class PdfExtractedImage
{
    internal PdfExtractedImage(PdfStream stream, Matrix transform, bool isInline)
    {
        Stream = stream;
        Transform = transform;
        IsInline = isInline;
        var corners = new[] { transform.Transform(0, 0), transform.Transform(1, 0), transform.Transform(0, 1), transform.Transform(1, 1) };
        Bounds = new PdfRectangle(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.X), corners.Max(p => p.Y));
    }

    /// <summary>The image XObject; for an inline image, its parameters under their full key names and its data.</summary>
    public PdfStream Stream { get; }

    /// <summary>True for an image written inline in the content stream (<c>BI</c> … <c>EI</c>).</summary>
    public bool IsInline { get; }

    public int Width => Stream.GetInt(PdfName.Get("Width"));
    public int Height => Stream.GetInt(PdfName.Get("Height"));

    /// <summary>The matrix that maps the image's unit square onto the page.</summary>
    public Matrix Transform { get; }

    /// <summary>The page-space box that the drawn image covers; for a rotated or skewed image, the box around its four corners.</summary>
    public PdfRectangle Bounds { get; }

    /// <summary>The pixels as a PNG file, with the soft mask or mask as alpha; null when the data cannot be decoded.</summary>
    public byte[]? ToPng()
        => ImageDecoder.Decode(Stream) is { } image ? PngEncoder.Encode(image.Width, image.Height, image.Rgb, image.Alpha) : null;
}
