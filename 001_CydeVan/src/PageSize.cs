namespace CydeVan;

/// <summary>Common page sizes in points.</summary>
public static class PageSize
{
    public static readonly PdfRectangle A4 = new(0, 0, 595.28, 841.89);
    public static readonly PdfRectangle Letter = new(0, 0, 612, 792);
}
