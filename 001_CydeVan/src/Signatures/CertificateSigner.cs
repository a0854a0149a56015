using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CydeVan.Signatures;

/// <summary>
/// Pluggable signature backend. Implement <see cref="SignHash"/> for external signing
/// such as a smart card, HSM or cloud KMS — the library does the CMS
/// (PKCS#7-detached) packaging.
/// </summary>
public interface IExternalSigner
{
    /// <summary>Signing certificate (embedded in the CMS).</summary>
    X509Certificate2 Certificate { get; }

    /// <summary>Optional intermediate certificates (embedded in the CMS).</summary>
    IReadOnlyList<X509Certificate2> CertificateChain { get; }

    /// <summary>
    /// Computes the signature over <paramref name="hash"/> (already hashed with
    /// <paramref name="hashAlgorithm"/>; the backend must treat it as a precomputed
    /// digest — for RSA: PKCS#1 v1.5 with DigestInfo).
    /// </summary>
    byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm);

    /// <summary>
    /// Sign a precomputed digest with an explicit RSA signature padding.
    /// The default passes PKCS#1 on to <see cref="SignHash(byte[], HashAlgorithmName)"/>
    /// and throws for any other padding; backends that support RSASSA-PSS should
    /// override it.
    /// </summary>
    public byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm,
        RSASignaturePadding padding)
    {
        // Only PKCS#1 is forwarded, since the two-argument SignHash has no padding parameter and
        // would silently produce a PKCS#1 signature for any other request.
        return padding == RSASignaturePadding.Pkcs1
            ? SignHash(hash, hashAlgorithm)
            : throw new NotSupportedException(
                GetType().Name
                + " does not support RSASSA-PSS; implement SignHash(hash, "
                + "hashAlgorithm, padding).");
    }
}

/// <summary>
/// Local signing with an X.509 certificate and private key (RSA or ECDSA). For smart card / HSM /
/// KMS, implement <see cref="IExternalSigner"/> instead.
/// </summary>
public sealed class CertificateSigner : IExternalSigner
{
    /// <summary>
    /// The chain defaults to an empty list, so CertificateChain is never null even when no
    /// intermediates are given.
    /// </summary>
    public CertificateSigner(X509Certificate2 certificate,
        IEnumerable<X509Certificate2>? chain = null)
    {
        // Rejecting a key-less certificate here makes SignHash fail at construction rather than
        // deep inside CMS packaging.
        if (!certificate.HasPrivateKey)
            throw new ArgumentException("The certificate has no private key.",
                nameof(certificate));
        Certificate = certificate;
        // ToList takes a snapshot, so later changes to the caller's sequence do not alter the
        // embedded chain.
        CertificateChain = chain?.ToList() ?? new List<X509Certificate2>();
    }

    /// <summary>PKCS#12 (.pfx/.p12) with certificate and key.</summary>
    public static CertificateSigner FromPfx(string path, string password)
    {
        // Load with an ephemeral key set.
        var coll = X509CertificateLoader.LoadPkcs12CollectionFromFile(
            path, password,
            X509KeyStorageFlags.EphemeralKeySet);
        // The first certificate with a key becomes the signer; when several have keys, the rest go
        // into the chain.
        var certificate = coll.FirstOrDefault(c => c.HasPrivateKey)
            ?? throw new PdfException("The PKCS#12 file contains no private key.");
        // Identity comparison keeps the signing certificate out of its own chain without relying
        // on certificate equality.
        return new CertificateSigner(certificate, coll.Where(c => !ReferenceEquals(c, certificate)));
    }

    public X509Certificate2 Certificate { get; }
    public IReadOnlyList<X509Certificate2> CertificateChain { get; }

    public byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm)
        => SignHash(hash, hashAlgorithm, RSASignaturePadding.Pkcs1);

    public byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm,
        RSASignaturePadding padding)
    {
        // RSA is tried first; the key object is disposed after each call, so every signature
        // fetches the key afresh.
        using var rsa = Certificate.GetRSAPrivateKey();
        if (rsa is not null)
            return rsa.SignHash(hash, hashAlgorithm, padding);
        using var ecdsa = Certificate.GetECDsaPrivateKey();
        if (ecdsa is not null)
            return ecdsa.SignHash(hash);   // ECDSA has no RSA padding variants
        throw new PdfException("Unsupported key type (supported: RSA, ECDSA).");
    }
}
