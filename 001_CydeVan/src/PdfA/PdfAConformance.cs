namespace CydeVan.PdfA;

/// <summary>A PDF/A part and conformance level.</summary>
public enum PdfAConformance
{
    PdfA1B,
    PdfA2B,
    PdfA2U,
    PdfA3A,
    PdfA3B,
    PdfA3U,
    PdfA4,
    PdfA4F,
}
