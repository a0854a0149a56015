namespace CydeVan.Layout;

/// <summary>Page information handed to header/footer callbacks.</summary>
public sealed class PageContext
{
    /// <summary>
    /// TotalPages is 0 while pages are still being created; only the close pass passes the real
    /// count.
    /// </summary>
    internal PageContext(PdfPage page, Graphics.PdfCanvas canvas, int pageNumber, int totalPages,
        PdfRectangle contentArea)
    {
        Page = page;
        Canvas = canvas;
        PageNumber = pageNumber;
        TotalPages = totalPages;
        ContentArea = contentArea;
    }

    public PdfPage Page { get; }
    public Graphics.PdfCanvas Canvas { get; }

    /// <summary>1-based page number.</summary>
    public int PageNumber { get; }

    /// <summary>Total page count — only known in <see cref="LayoutDocument"/>'s header/footer pass; 0 when a page is started.</summary>
    public int TotalPages { get; }

    public PdfRectangle ContentArea { get; }
    public PdfRectangle PageArea => Page.MediaBox;
}
