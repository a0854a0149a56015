namespace CydeVan;

/// <summary>A rectangle in PDF user space, given by its lower-left (Left, Bottom) and upper-right (Right, Top) corners.</summary>
public readonly record struct PdfRectangle(double Left, double Bottom, double Right, double Top)
{
    public double Width => Right - Left;

    public double Height => Top - Bottom;

    /// <summary>The rectangle spanned by two opposite corners in any order.</summary>
    public static PdfRectangle FromCorners(double x1, double y1, double x2, double y2) =>
        new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
}
