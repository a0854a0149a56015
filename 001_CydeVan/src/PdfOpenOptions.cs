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
    /// Opening from a path, reads the file lazily (objects and streams on demand) instead of into memory.
    /// </summary>
    public bool ReadFromFile { get; set; }
    /// <summary>Callback for recoverable parser diagnostics.</summary>
    public Action<PdfDiagnostic>? OnDiagnostic { get; set; }
}
