using System.Security.Cryptography.X509Certificates;

namespace CydeVan.Signatures;

/// <summary>Supplies issuer certificates and revocation data (OCSP, CRL) for long-term validation.</summary>
public interface IRevocationSource
{
    /// <summary>The issuer certificates named by the certificate (AIA caIssuers).</summary>
    IReadOnlyList<X509Certificate2> GetIssuers(X509Certificate2 certificate);

    /// <summary>A DER OCSP response for the certificate, or null when there is no responder.</summary>
    byte[]? GetOcspResponse(X509Certificate2 certificate, X509Certificate2 issuer);

    /// <summary>The DER CRLs of the certificate's distribution points.</summary>
    IReadOnlyList<byte[]> GetCrls(X509Certificate2 certificate);
}
