namespace PDFSecurityEngine;

/// <summary>
/// Represents a URL found in a PDF document.
/// 
/// - Does not load the URL
/// - Does not follow redirects
/// - Does not inspect the destination
/// - Simply reports the URI discovered in the PDF
/// </summary>
public sealed class PdfUrlInfo
{
    /// <summary>
    /// The string properties start non-null. A null PageNumber means the page is unknown, and the
    /// report then leaves out the Page line.
    /// </summary>
    public PdfUrlInfo()
    {
        Url = string.Empty;
        SourceType = "Unknown";
        Action = string.Empty;
    }

    /// <summary>
    /// The URI discovered in the PDF.
    ///
    /// Examples:
    /// http://example.com
    /// https://secure.example
    /// javascript:app.alert(1)
    /// data:text/html;base64,...
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Where the URL was discovered.
    ///
    /// Values:
    /// URI Action
    /// </summary>
    public string SourceType { get; set; }

    /// <summary>
    /// The PDF action type, if available.
    ///
    /// Examples:
    /// URI
    /// Launch
    /// JavaScript
    /// SubmitForm
    /// </summary>
    public string Action { get; set; }

    /// <summary>
    /// Page number, if known.
    /// </summary>
    public int? PageNumber { get; set; }
}
