using System.Security.Cryptography.X509Certificates;

namespace CydeVan.Security;

/// <summary>How <see cref="PdfDocument.Encrypt"/> protects a document: with passwords, or for recipient certificates.</summary>
public sealed class PdfEncryptionOptions
{
    /// <summary>The password needed to open the document; empty opens without one.</summary>
    public string UserPassword { get; set; } = "";

    /// <summary>The password that grants full access; empty makes a random one.</summary>
    public string OwnerPassword { get; set; } = "";

    public PdfEncryptionAlgorithm Algorithm { get; set; } = PdfEncryptionAlgorithm.Aes256;

    /// <summary>What a user without the owner password may do.</summary>
    public PdfPermissions Permissions { get; set; } = PdfPermissions.All;

    /// <summary>Whether the XMP metadata stream is encrypted too.</summary>
    public bool EncryptMetadata { get; set; } = true;

    /// <summary>Certificates to encrypt for (public-key security) instead of passwords.</summary>
    public IList<X509Certificate2> Recipients { get; } = new List<X509Certificate2>();
}

public enum PdfEncryptionAlgorithm
{
    /// <summary>RC4 with a 128-bit key (PDF 1.4).</summary>
    Rc4128,
    /// <summary>AES with a 128-bit key (PDF 1.6).</summary>
    Aes128,
    /// <summary>AES with a 256-bit key (PDF 2.0).</summary>
    Aes256,
}
