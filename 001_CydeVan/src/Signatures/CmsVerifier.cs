/*
 * Checks the signer of a CMS detached signature. Verify uses the SignerInfo API for the
 * certificate, algorithm and attributes, and re-reads the raw SignerInfo bytes so that the signed
 * attributes are hashed exactly as encoded. When there are no signed attributes, the content
 * digest from the caller's callback is signed directly. Otherwise, the message digest attribute
 * must match that content digest, and the hash of the signed attribute set is what gets signed.
 * VerifySignatureValue then checks the signature with the certificate's RSA or ECDSA key. Every
 * failure is reported as a CryptographicException.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace CydeVan.Signatures;

/// <summary>Verifies the cryptographic part of a CMS detached signature (RFC 5652 section 5): signature
/// value, message digest attribute and content type attribute.</summary>
internal static class CmsVerifier
{
    private const string OidContentType = "1.2.840.113549.1.9.3";
    private const string OidMessageDigest = "1.2.840.113549.1.9.4";
    private const string RsaEncryption = "1.2.840.113549.1.1.1";
    /// <summary>
    /// The tag of the optional signedAttrs field, which ReadSignerInfo peeks for.
    /// </summary>
    private static readonly Asn1Tag Context0 = new(TagClass.ContextSpecific, 0, isConstructed: true);

    /// <summary>
    /// Returns null for any digest OID not listed, so callers can reject it. Verify and
    /// CheckPssParameters both use this mapping.
    /// </summary>
    public static HashAlgorithmName? DigestName(string oid) => oid switch
    {
        "2.16.840.1.101.3.4.2.1" => HashAlgorithmName.SHA256,
        "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
        "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
        "1.3.14.3.2.26" => HashAlgorithmName.SHA1,
        _ => null,
    };

    public static void Verify(SignedCms cms, byte[] encoded, Func<HashAlgorithmName, byte[]> digest)
    {
        // Only the first signer is checked; any other SignerInfos are ignored.
        SignerInfo signerInfo = cms.SignerInfos[0];
        HashAlgorithmName digestName = DigestName(signerInfo.DigestAlgorithm.Value)
            ?? throw new CryptographicException("Unsupported digest algorithm " + signerInfo.DigestAlgorithm.Value + ".");
        X509Certificate2 certificate = signerInfo.Certificate
            ?? throw new CryptographicException("The signer certificate is not included.");

        // The callback hashes the detached content with the signer's own digest algorithm.
        byte[] contentDigest = digest(digestName);
        (byte[]? signedAttributes, ReadOnlyMemory<byte> algorithm, byte[] signature) = ReadSignerInfo(encoded);

        byte[] verified;
        if (signedAttributes is null)
        {
            verified = contentDigest;                 // no signed attributes: the hash of the content itself
        }
        else
        {
            // SingleAttribute throws if the attribute appears more than once or holds more than
            // one value, so it can only return null when the attribute is absent.
            byte[] recorded = SingleAttribute(signerInfo, OidMessageDigest)
                ?? throw new CryptographicException("The message digest attribute is missing.");
            // The attribute value is an encoded OCTET STRING, so it is unwrapped before comparing.
            // The comparison takes the same time whatever the byte values.
            if (!CryptographicOperations.FixedTimeEquals(
                    new AsnReader(recorded, AsnEncodingRules.BER).ReadOctetString(), contentDigest))
            {
                throw new CryptographicException("The message digest does not match the signed data.");
            }
            // The content type attribute is optional here and is compared only when present.
            byte[]? contentType = SingleAttribute(signerInfo, OidContentType);
            if (contentType is not null
                && new AsnReader(contentType, AsnEncodingRules.BER).ReadObjectIdentifier()
                   != cms.ContentInfo.ContentType.Value)
            {
                throw new CryptographicException("The content type attribute does not match the content.");
            }
            // The bytes were captured with their context [0] tag. The signature covers the SET OF
            // encoding, so without this rewrite the hash would never match.
            signedAttributes[0] = 0x31;               // the set is signed with its own (universal set) tag
            verified = CmsBuilder.Hash(digestName, signedAttributes);
        }

        if (!VerifySignatureValue(certificate, algorithm, digestName, verified, signature))
        {
            throw new CryptographicException("The signature value is invalid.");
        }
    }

    private static byte[]? SingleAttribute(SignerInfo signerInfo, string oid)
    {
        byte[]? result = null;
        foreach (CryptographicAttributeObject attribute in signerInfo.SignedAttributes)
        {
            if (attribute.Oid.Value != oid)
            {
                continue;
            }
            if (result is not null || attribute.Values.Count != 1)
            {
                throw new CryptographicException("The attribute " + oid + " must occur exactly once.");
            }
            result = attribute.Values[0].RawData;
        }
        return result;
    }

    /// <summary>
    /// Returns the signed attributes still wrapped in their [0] tag, or null if they are absent. It
    /// also returns the encoded signature algorithm and the signature bytes.
    /// </summary>
    private static (byte[]? SignedAttributes, ReadOnlyMemory<byte> Algorithm, byte[] Signature) ReadSignerInfo(byte[] encoded)
    {
        try
        {
            // Both list outputs are discarded; only the first SignerInfo's encoding is needed.
            ReadOnlyMemory<byte> signerInfo = CmsUtil.ReadFirstSignerInfo(encoded, out List<ReadOnlyMemory<byte>> _, out List<ReadOnlyMemory<byte>> _);
            AsnReader reader = new(signerInfo, AsnEncodingRules.BER);
            AsnReader sequence = reader.ReadSequence();
            sequence.ReadEncodedValue();               // version
            sequence.ReadEncodedValue();               // sid
            sequence.ReadEncodedValue();               // digestAlgorithm
            byte[]? attributes = null;
            if (sequence.PeekTag().HasSameClassAndValue(Context0))
            {
                attributes = sequence.ReadEncodedValue().ToArray();
            }
            // Kept encoded so that VerifySignatureValue can read its OID and any PSS parameters.
            ReadOnlyMemory<byte> algorithm = sequence.ReadEncodedValue();
            // Unsigned attributes after the signature are never read.
            byte[] signature = sequence.ReadOctetString();
            return (attributes, algorithm, signature);
        }
        catch (Exception exception) when (exception is AsnContentException or PdfException)
        {
            // Parse failures of both kinds are turned into the same exception type that Verify
            // throws.
            throw new CryptographicException("Invalid SignerInfo: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// The hash is already computed, so VerifyHash is used instead of hashing again. An RSA key is
    /// tried first, then an ECDSA key.
    /// </summary>
    private static bool VerifySignatureValue(X509Certificate2 certificate, ReadOnlyMemory<byte> algorithmIdentifier,
        HashAlgorithmName digestAlgorithm, byte[] hash, byte[] signature)
    {
        AsnReader algorithm = new AsnReader(algorithmIdentifier, AsnEncodingRules.BER).ReadSequence();
        string oid = algorithm.ReadObjectIdentifier();

        using RSA? rsa = certificate.GetRSAPublicKey();
        if (rsa is not null)
        {
            if (oid == CmsUtil.OidRsaPss)
            {
                CheckPssParameters(algorithm, digestAlgorithm);
                return rsa.VerifyHash(hash, signature, digestAlgorithm, RSASignaturePadding.Pss);
            }
            // Accepts plain rsaEncryption, or an RSA-with-hash OID whose hash equals the signer
            // digest. For example, a SHA-512 signature OID with a SHA-256 digest throws.
            if (oid != RsaEncryption && RsaDigest(oid) != digestAlgorithm)
            {
                throw new CryptographicException("Unsupported signature algorithm " + oid + " with " + digestAlgorithm.Name + ".");
            }
            return rsa.VerifyHash(hash, signature, digestAlgorithm, RSASignaturePadding.Pkcs1);
        }

        using ECDsa? ecdsa = certificate.GetECDsaPublicKey();
        if (ecdsa is not null)
        {
            // Beyond the two fixed OIDs, an ECDSA-with-hash OID is accepted only if its hash
            // equals the signer digest.
            if (oid != "1.2.840.10045.4.3" && oid != "1.2.840.10045.2.1" && EcdsaDigest(oid) != digestAlgorithm)
            {
                throw new CryptographicException("Unsupported signature algorithm " + oid + " with " + digestAlgorithm.Name + ".");
            }
            // Expects the signature as a DER SEQUENCE of r and s.
            return ecdsa.VerifyHash(hash, signature, DSASignatureFormat.Rfc3279DerSequence);
        }

        throw new CryptographicException("Unsupported key type (supported: RSA, ECDSA).");
    }

    private static HashAlgorithmName? RsaDigest(string oid) => oid switch
    {
        "1.2.840.113549.1.1.11" => HashAlgorithmName.SHA256,
        "1.2.840.113549.1.1.12" => HashAlgorithmName.SHA384,
        "1.2.840.113549.1.1.13" => HashAlgorithmName.SHA512,
        "1.2.840.113549.1.1.5" => HashAlgorithmName.SHA1,
        _ => null,
    };

    private static HashAlgorithmName? EcdsaDigest(string oid) => oid switch
    {
        "1.2.840.10045.4.3.2" => HashAlgorithmName.SHA256,
        "1.2.840.10045.4.3.3" => HashAlgorithmName.SHA384,
        "1.2.840.10045.4.3.4" => HashAlgorithmName.SHA512,
        "1.2.840.10045.4.1" => HashAlgorithmName.SHA1,
        _ => null,
    };

    /// <summary>
    /// Each PSS parameter field is optional and read in order, and a missing field keeps its
    /// default. Both default hash OIDs map to SHA1 through DigestName, with a salt of 20. So with a
    /// SHA256 digest and no parameters, the hash check fails and this throws, while a SHA1 digest
    /// with no parameters passes.
    /// </summary>
    private static void CheckPssParameters(AsnReader algorithm, HashAlgorithmName digestAlgorithm)
    {
        string hash = "1.3.14.3.2.26";
        string mgfHash = "1.3.14.3.2.26";
        int saltLength = 20;
        if (algorithm.HasData)
        {
            AsnReader parameters = algorithm.ReadSequence();
            Asn1Tag hashTag = new(TagClass.ContextSpecific, 0, isConstructed: true);
            Asn1Tag mgfTag = new(TagClass.ContextSpecific, 1, isConstructed: true);
            Asn1Tag saltTag = new(TagClass.ContextSpecific, 2, isConstructed: true);
            if (parameters.HasData && parameters.PeekTag().HasSameClassAndValue(hashTag))
            {
                hash = parameters.ReadSequence(hashTag).ReadSequence().ReadObjectIdentifier();
            }
            if (parameters.HasData && parameters.PeekTag().HasSameClassAndValue(mgfTag))
            {
                AsnReader mgf = parameters.ReadSequence(mgfTag).ReadSequence();
                mgf.ReadObjectIdentifier();
                // The MGF's own OID is skipped; its parameter is the hash AlgorithmIdentifier.
                mgfHash = mgf.ReadSequence().ReadObjectIdentifier();
            }
            if (parameters.HasData && parameters.PeekTag().HasSameClassAndValue(saltTag))
            {
                saltLength = (int)parameters.ReadSequence(saltTag).ReadInteger();
            }
        }
        // SHA256 and any other name fall through to 32 bytes.
        int digestLength = digestAlgorithm.Name switch { "SHA1" => 20, "SHA384" => 48, "SHA512" => 64, _ => 32 };
        // RSASignaturePadding.Pss in .NET verifies with the given hash for both digest and MGF and
        // a salt as long as the hash. So only parameters equal to those are accepted.
        if (DigestName(hash) != digestAlgorithm || DigestName(mgfHash) != digestAlgorithm || saltLength != digestLength)
        {
            throw new CryptographicException("Unsupported RSASSA-PSS parameters.");
        }
    }
}
