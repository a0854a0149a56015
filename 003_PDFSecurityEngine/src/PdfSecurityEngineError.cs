namespace PDFSecurityEngine;

/// <summary>
/// Holds the machine-readable Code and human-readable Message carried in
/// PdfSecurityEngineResponse.Error.
/// </summary>
public class PdfSecurityEngineError
{
    /// <summary>
    /// Error code returned by the engine.
    /// Examples:
    /// FILE_NOT_FOUND
    /// INVALID_PDF
    /// ENCRYPTED_PDF
    /// PASSWORD_REQUIRED
    /// JAVASCRIPT_EXTRACTION_FAILED
    /// EXCEPTION
    /// </summary>
    public string Code { get; set; }

    /// <summary>
    /// Human-readable error message.
    /// </summary>
    public string Message { get; set; }
}
