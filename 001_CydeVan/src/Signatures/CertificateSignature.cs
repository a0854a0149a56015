using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CydeVan.Signatures;

/// <summary>
/// Verifies that a certificate's signature was made by a given issuer's public key,
/// using the algorithm named in the certificate itself. <c>true</c>/<c>false</c> is
/// a definite answer; <c>null</c> means the signature is in an algorithm we cannot
/// verify and the caller should treat that as "don't know".
/// </summary>
internal static class CertificateSignature
{
    public static bool? Verify(X509Certificate2 certificate, X509Certificate2 issuer)
        => VerifySigned(certificate.RawData, issuer);

    /// <summary>Verifies a DER <c>SEQUENCE { tbs, signatureAlgorithm, signatureValue }</c>
    /// structure — a certificate or a CRL — against the issuer's key.</summary>
    public static bool? VerifySigned(byte[] der, X509Certificate2 signer)
    {
        try
        {
            // The issuer's certificate is not checked here; only the signature math is verified.
            var outer = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
            var tbs = outer.ReadEncodedValue();
            var algorithm = outer.ReadSequence();
            var oid = algorithm.ReadObjectIdentifier();
            // Unused bits are discarded; valid RSA and ECDSA signature values are always whole
            // bytes.
            var signature = outer.ReadBitString(out _);

            // RSASSA-PSS carries its hash and salt length in the parameters.
            if (oid == CmsUtil.OidRsaPss)
            {
                // PSS without parameters is reported as unknown instead of assuming the defaults.
                if (!algorithm.HasData)
                    return null;
                var hash = PssHash(algorithm.ReadSequence());
                if (hash is null)
                    return null;
                using var rsa = signer.GetRSAPublicKey();
                // Null when the issuer holds no RSA key, so a key-type mismatch reads as "don't
                // know".
                return rsa?.VerifyData(tbs.Span, signature, hash.Value, RSASignaturePadding.Pss);
            }

            var hashAlgorithm = oid switch
            {
                "1.2.840.113549.1.1.5" or "1.2.840.10045.4.1" => HashAlgorithmName.SHA1,
                "1.2.840.113549.1.1.11" or "1.2.840.10045.4.3.2" => HashAlgorithmName.SHA256,
                "1.2.840.113549.1.1.12" or "1.2.840.10045.4.3.3" => HashAlgorithmName.SHA384,
                "1.2.840.113549.1.1.13" or "1.2.840.10045.4.3.4" => HashAlgorithmName.SHA512,
                _ => (HashAlgorithmName?)null,
            };
            if (hashAlgorithm is null)
                return null;

            // OIDs under the RSA arc use PKCS#1 v1.5; everything else mapped above is ECDSA.
            if (oid.StartsWith("1.2.840.113549", StringComparison.Ordinal)) // RSA
            {
                using var rsa = signer.GetRSAPublicKey();
                return rsa?.VerifyData(tbs.Span, signature, hashAlgorithm.Value, RSASignaturePadding.Pkcs1);
            }
            using var ecdsa = signer.GetECDsaPublicKey();
            // X.509 ECDSA signatures are DER SEQUENCE { r, s }, not the fixed-width IEEE P1363
            // form .NET uses by default.
            return ecdsa?.VerifyData(tbs.Span, signature, hashAlgorithm.Value, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) when (ex is AsnContentException or CryptographicException or OverflowException)
        {
            // Undecodable structures count as a failed signature rather than unknown.
            return false;
        }
    }

    private static HashAlgorithmName? PssHash(AsnReader parameters)
    {
        // RSASSA-PSS-params ::= SEQUENCE {
        //   hashAlgorithm [0] HashAlgorithm DEFAULT sha1,
        //   maskGenAlgorithm [1] MaskGenAlgorithm DEFAULT mgf1SHA1,
        //   saltLength [2] INTEGER DEFAULT 20, ... }
        const string sha1 = "1.3.14.3.2.26", sha256 = "2.16.840.1.101.3.4.2.1",
                     sha384 = "2.16.840.1.101.3.4.2.2", sha512 = "2.16.840.1.101.3.4.2.3",
                     mgf1 = "1.2.840.113549.1.1.8";
        var hash = sha1;
        var mask = sha1;
        var saltLength = 20;
        var explicitTag = new Asn1Tag(TagClass.ContextSpecific, 0, true);
        var maskTag = new Asn1Tag(TagClass.ContextSpecific, 1, true);
        var saltTag = new Asn1Tag(TagClass.ContextSpecific, 2, true);

        if (parameters.HasData && parameters.PeekTag().HasSameClassAndValue(explicitTag))
        {
            var alg = parameters.ReadSequence(explicitTag).ReadSequence();
            hash = alg.ReadObjectIdentifier();
        }
        if (parameters.HasData && parameters.PeekTag().HasSameClassAndValue(maskTag))
        {
            var mga = parameters.ReadSequence(maskTag).ReadSequence();
            if (mga.ReadObjectIdentifier() != mgf1)
                return null;
            // The MGF1 parameter is itself an AlgorithmIdentifier; only its hash OID is compared.
            mask = mga.ReadSequence().ReadObjectIdentifier();
        }
        if (parameters.HasData && parameters.PeekTag().HasSameClassAndValue(saltTag))
            saltLength = (int)parameters.ReadSequence(saltTag).ReadInteger();

        var algorithm = hash switch
        {
            sha1 => HashAlgorithmName.SHA1,
            sha256 => HashAlgorithmName.SHA256,
            sha384 => HashAlgorithmName.SHA384,
            sha512 => HashAlgorithmName.SHA512,
            _ => (HashAlgorithmName?)null,
        };
        // Standard PSS restricts the salt length to the hash length and MGF1 to the
        // same hash; anything looser is unsupported here.
        var expectedSalt = hash switch { sha1 => 20, sha384 => 48, sha512 => 64, _ => 32 };
        // Example: SHA-256 hash, MGF1-SHA-256 and salt 32 passes; the same with salt 20 returns
        // null.
        return algorithm is { } && mask == hash && saltLength == expectedSalt ? algorithm : null;
    }
}
