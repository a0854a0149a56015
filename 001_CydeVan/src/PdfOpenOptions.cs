using System.Security.Cryptography.X509Certificates;

namespace CydeVan;

/// <summary>Options for opening an existing PDF.</summary>
public sealed class PdfOpenOptions
{
    /// <summary>Optional user or owner password used to decrypt the document.</summary>
    public string? Password { get; set; }
    /// <summary>Optional recipient certificate with its private key for public-key decryption.</summary>
    public X509Certificate2? Certificate { get; set; }
    /// <summary>
    /// Undocumented: the flag is only stored here.
    /// </summary>
    public bool ReadFromFile { get; set; }
    /// <summary>Callback for recoverable parser diagnostics.</summary>
    public Action<PdfDiagnostic>? OnDiagnostic { get; set; }
}
