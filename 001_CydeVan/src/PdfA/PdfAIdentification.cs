namespace CydeVan.PdfA;

/// <summary>
/// A PDF/A identification — the part/conformance a PDF/A file declares in its
/// XMP metadata:
/// <code>
/// &lt;pdfaid:part&gt;2&lt;/pdfaid:part&gt;
/// &lt;pdfaid:conformance&gt;B&lt;/pdfaid:conformance&gt;
/// </code>
/// </summary>
public sealed record PdfAIdentification(int Part, string Conformance)
{
    /// <summary>
    /// Resolve to a <see cref="PdfAConformance"/>, or <c>null</c> for an
    /// unrecognised part/conformance pair.
    /// </summary>
    public PdfAConformance? ToConformance() => (Part, Conformance) switch
    {
        (1, "B") => PdfAConformance.PdfA1B,
        (2, "B") => PdfAConformance.PdfA2B,
        (2, "U") => PdfAConformance.PdfA2U,
        (3, "A") => PdfAConformance.PdfA3A,
        (3, "B") => PdfAConformance.PdfA3B,
        (3, "U") => PdfAConformance.PdfA3U,
        (4, "") => PdfAConformance.PdfA4,
        (4, "F") => PdfAConformance.PdfA4F,
        _ => null
    };

    /// <summary>The PDF/A level as a label, e.g. <c>PDF/A-2b</c>.</summary>
    public override string ToString() => $"PDF/A-{Part}{Conformance.ToLowerInvariant()}";
}
