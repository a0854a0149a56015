using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Pkcs = System.Security.Cryptography.Pkcs;

namespace CydeVan.Signatures;

/// <summary>
/// Revocation endpoints found in a certificate's Authority Information Access and
/// CRL Distribution Points extensions, plus a minimal OCSP request builder.
/// </summary>
public static class RevocationInfo
{
    private const string OidAia = "1.3.6.1.5.5.7.1.1";
    private const string OidCrlDistributionPoints = "2.5.29.31";
    private const string OidOcspNoCheck = "1.3.6.1.5.5.7.48.1.5";

    public static IReadOnlyList<string> GetOcspUrls(X509Certificate2 certificate)
        => Aia(certificate, ocsp: true);

    public static IReadOnlyList<string> GetCaIssuerUrls(X509Certificate2 certificate)
        => Aia(certificate, ocsp: false);

    private static IReadOnlyList<string> Aia(X509Certificate2 certificate, bool ocsp)
    {
        var ext = certificate.Extensions[OidAia];
        if (ext is null)
            return Array.Empty<string>();
        var aia = new X509AuthorityInformationAccessExtension(ext.RawData, ext.Critical);
        return (ocsp ? aia.EnumerateOcspUris() : aia.EnumerateCAIssuersUris()).ToList();
    }

    public static IReadOnlyList<string> GetCrlUrls(X509Certificate2 certificate)
    {
        var urls = new List<string>();
        var ext = certificate.Extensions[OidCrlDistributionPoints];
        if (ext is null)
            return urls;
        // CRLDistributionPoints ::= SEQUENCE OF DistributionPoint
        //   DistributionPoint ::= SEQUENCE {
        //     distributionPoint [0] { fullName [0] GeneralNames } ...
        // The scanner is tolerant: it walks the structure and collects IA5 URIs
        // appearing inside uniformResourceIdentifier [6] within any [0] [0] path.
        try
        {
            // A malformed extension ends the scan, and URLs collected before the error are still
            // returned.
            var reader = new AsnReader(ext.RawData, AsnEncodingRules.DER).ReadSequence();
            while (reader.HasData)
            {
                var point = reader.ReadSequence();
                if (!point.HasData)
                    continue;
                // Entries without a distributionPoint (e.g. only cRLIssuer) are skipped.
                if (!point.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                    continue;
                var name = point.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
                // Only fullName [0] is followed; nameRelativeToCRLIssuer [1] yields no URL.
                if (!name.HasData || !name.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                    continue;
                var general = name.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
                // GeneralNames ::= SEQUENCE OF GeneralName; URI is [6] IA5String
                while (general.HasData)
                {
                    var tag = general.PeekTag();
                    // Other GeneralName kinds are skipped whole so the rest of the list is still
                    // read.
                    if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 6)
                        urls.Add(general.ReadCharacterString(UniversalTagNumber.IA5String, new Asn1Tag(TagClass.ContextSpecific, 6)));
                    else
                        general.ReadEncodedValue();
                }
            }
        }
        catch (AsnContentException)
        {
        }
        return urls;
    }

    /// <summary>id-pkix-ocsp-nocheck: the responder's certificate need not itself be
    /// checked for revocation.</summary>
    public static bool HasOcspNoCheck(X509Certificate2 certificate)
        => certificate.Extensions[OidOcspNoCheck] is not null;

    /// <summary>True when the certificate's subject and issuer names are identical.</summary>
    public static bool IsSelfSigned(X509Certificate2 certificate)
        => certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData);

    /// <summary>DER OCSPRequest for a single certificate, SHA-1 CertID (RFC 6960).</summary>
    public static byte[] CreateOcspRequest(X509Certificate2 certificate, X509Certificate2 issuer)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence()) // OCSPRequest
        using (writer.PushSequence()) // TBSRequest
        using (writer.PushSequence()) // requestList
        using (writer.PushSequence()) // Request
        using (writer.PushSequence()) // reqCert : CertID
        {
            using (writer.PushSequence()) // hashAlgorithm : AlgorithmIdentifier
            {
                writer.WriteObjectIdentifier("1.3.14.3.2.26"); // sha1
                writer.WriteNull();
            }
            // CertID hashes the certificate's issuer name, which should equal the issuer's
            // subject, together with the issuer's key bits, not the whole SubjectPublicKeyInfo.
            writer.WriteOctetString(SHA1.HashData(certificate.IssuerName.RawData));
            writer.WriteOctetString(SHA1.HashData(issuer.PublicKey.EncodedKeyValue.RawData));
            // The serial is written from its raw big-endian bytes, so its sign and leading zeros
            // are kept as they appear in the certificate.
            writer.WriteInteger(certificate.SerialNumberBytes.Span);
        }
        return writer.Encode();
    }

    internal static IEnumerable<X509Certificate2> ParseCertificates(byte[] data)
    {
        try
        {
            // A single certificate is tried first; on failure the data is read as a PKCS#7 bundle,
            // whose decode errors propagate.
            return new[] { CmsBuilder.LoadCertificate(data) };
        }
        catch (CryptographicException)
        {
            var signed = new Pkcs.SignedCms();
            signed.Decode(data);
            return signed.Certificates.Cast<X509Certificate2>().ToList();
        }
    }
}
