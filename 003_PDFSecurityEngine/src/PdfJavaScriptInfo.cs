namespace PDFSecurityEngine;

/// <summary>
/// Represents information about JavaScript found in a PDF
/// </summary>
public sealed class PdfJavaScriptInfo
{
    /// <summary>
    /// Every string property starts non-null, so the text report and the serialized response never
    /// carry null for them. Length, HasEval, HasAtob and ExtractionFailed keep their defaults of 0
    /// and false until a detector sets them.
    /// </summary>
    public PdfJavaScriptInfo()
    {
        // "Unknown" is printed as is in the report for a finding whose trigger or storage was
        // never set.
        Trigger = "Unknown";
        EventName = string.Empty;
        StorageType = "Unknown";
        Code = string.Empty;
        Sha256 = string.Empty;
        ExtractionMessage = string.Empty;
    }

    /// <summary>
    /// Gets or sets the trigger type.
    ///
    /// Examples:
    /// - OpenAction
    /// - Document Additional Action
    /// - Page Additional Action
    /// - Form Field Additional Action
    /// - Unknown
    /// </summary>
    public string Trigger { get; set; }

    /// <summary>
    /// Gets or sets the event name.
    ///
    /// Examples:
    /// - WC
    /// - WS
    /// - PO
    /// - PC
    /// - PV
    /// - PI
    /// - Text / Unknown
    /// </summary>
    public string EventName { get; set; }

    /// <summary>
    /// Gets or sets how the JavaScript was stored in the PDF.
    ///
    /// Examples:
    /// - Stream
    /// - String
    /// - Unknown
    /// </summary>
    public string StorageType { get; set; }

    /// <summary>
    /// Gets or sets the actual JavaScript source code.
    /// </summary>
    public string Code { get; set; }

    /// <summary>
    /// Gets the number of characters in the JavaScript code.
    /// </summary>
    public int Length { get; set; }

    /// <summary>
    /// Gets the SHA-256 hash of the JavaScript code.
    /// </summary>
    public string Sha256 { get; set; }

    /// <summary>
    /// Indicates whether the JavaScript appears to contain eval().
    /// </summary>
    public bool HasEval { get; set; }

    /// <summary>
    /// Indicates whether the JavaScript appears to contain atob().
    /// </summary>
    public bool HasAtob { get; set; }

    /// <summary>
    /// Indicates whether JavaScript extraction failed.
    /// </summary>
    public bool ExtractionFailed { get; set; }

    /// <summary>
    /// Optional explanation if extraction failed.
    /// </summary>
    public string ExtractionMessage { get; set; }
}
