using System.Security.Cryptography.X509Certificates;

namespace CydeVan.Signatures;

/// <summary>Options controlling how a signature is validated.</summary>
public sealed class SignatureValidationOptions
{
    /// <summary>
    /// The roots the signer's certificate is expected to chain to. If
    /// non-empty, these replace the system trust store.
    /// </summary>
    public X509Certificate2Collection TrustedRoots { get; } = new();

    /// <summary>
    /// <see langword="true"/> to check that the signer's certificate chains
    /// to a trusted root — see
    /// <see cref="CydeVan.Signatures.SignatureValidationResult.IsCertificateTrusted"/>.
    /// </summary>
    public bool CheckCertificateChain { get; set; }

    /// <summary>
    /// How chain verification checks revocation. Not checked by default.
    /// </summary>
    public X509RevocationMode RevocationMode { get; set; } = X509RevocationMode.NoCheck;
}
