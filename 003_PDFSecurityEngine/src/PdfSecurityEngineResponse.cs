namespace PDFSecurityEngine;

/// <summary>
/// Standard response object used by PDFSecurityEngine commands such as preflight and clean.
/// 
/// This object safely wraps all scan information and error details.
/// </summary>
public class PdfSecurityEngineResponse
{
    /// <summary>
    /// The version fields are filled on construction, so every response carries them. Success stays
    /// false, and Result and Error stay null, until the caller sets them.
    /// </summary>
    public PdfSecurityEngineResponse()
    {
        SchemaVersion = "1.0";
        EngineVersion = EngineInfo.Version;
    }

    /// <summary>
    /// JSON schema version used by the response.
    /// </summary>
    public string SchemaVersion { get; set; }

    /// <summary>
    /// PDFSecurityEngine version.
    /// </summary>
    public string EngineVersion { get; set; }

    /// <summary>
    /// Whether the request succeeded.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Preflight scan results.
    /// </summary>
    public PdfPreflightResult Result { get; set; }

    /// <summary>
    /// Error information if request failed.
    /// </summary>
    public PdfSecurityEngineError Error { get; set; }
}
