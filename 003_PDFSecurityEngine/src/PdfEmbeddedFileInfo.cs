namespace PDFSecurityEngine;

/// <summary>
/// Represents a file embedded in a PDF document.
///
/// - Does not extract the file to disk
/// - Does not open or execute the file
/// </summary>
public sealed class PdfEmbeddedFileInfo
{
    /// <summary>
    /// The string properties start non-null. Sha256 stays empty when the file's data cannot be
    /// read.
    /// </summary>
    public PdfEmbeddedFileInfo()
    {
        FileName = string.Empty;
        MimeSubtype = "Unknown";
        Sha256 = string.Empty;
    }

    /// <summary>
    /// The embedded file's name, preferring the Unicode variant.
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// The decoded size of the embedded file in bytes.
    /// </summary>
    public long SizeBytes { get; set; }

    /// <summary>
    /// The MIME type declared by the embedded file's /Subtype, for example application/pdf.
    /// </summary>
    public string MimeSubtype { get; set; }

    /// <summary>
    /// The SHA-256 hash of the decoded file contents, as uppercase hex.
    /// </summary>
    public string Sha256 { get; set; }
}
