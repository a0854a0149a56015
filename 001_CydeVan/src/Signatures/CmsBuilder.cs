using System.Formats.Asn1;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CydeVan.Signatures;

/// <summary>
/// Builds the CMS container of a new signature from a document digest, on top of the
/// <see cref="CmsUtil"/> building blocks, plus the small DER helpers the signature code shares.
/// </summary>
internal static class CmsBuilder
{
    /// <summary>Loads a DER (or PEM) certificate.</summary>
    public static X509Certificate2 LoadCertificate(byte[] der) => X509CertificateLoader.LoadCertificate(der);

    /// <summary>
    /// The outer DER element of <paramref name="data"/> without what follows it (the zero padding
    /// of a /Contents placeholder); data that does not start with a readable element is returned
    /// unchanged.
    /// </summary>
    public static byte[] TrimDer(byte[] data)
    {
        try
        {
            AsnDecoder.ReadEncodedValue(data, AsnEncodingRules.BER, out _, out _, out int consumed);
            return consumed == data.Length ? data : data[..consumed];
        }
        catch (AsnContentException)
        {
            return data;
        }
    }

    /// <summary>The algorithm identifier OID of a digest.</summary>
    public static string DigestOid(HashAlgorithmName digest) => digest.Name switch
    {
        "SHA256" => "2.16.840.1.101.3.4.2.1",
        "SHA384" => "2.16.840.1.101.3.4.2.2",
        "SHA512" => "2.16.840.1.101.3.4.2.3",
        "SHA1" => "1.3.14.3.2.26",
        _ => throw new PdfException("Unsupported digest algorithm " + digest.Name + "."),
    };

    public static byte[] Hash(HashAlgorithmName digest, byte[] data)
    {
        using var hash = IncrementalHash.CreateHash(digest);
        hash.AppendData(data);
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// The DER value of the ESS signing-certificate-v2 attribute (RFC 5035): the SHA-256 hash of
    /// the certificate with its issuer and serial number.
    /// </summary>
    public static byte[] SigningCertificateV2(X509Certificate2 certificate)
    {
        AsnWriter writer = new(AsnEncodingRules.DER);
        using (writer.PushSequence()) // SigningCertificateV2
        {
            using (writer.PushSequence()) // certs
            {
                using (writer.PushSequence()) // ESSCertIDv2; hashAlgorithm is the default SHA-256 and is omitted
                {
                    writer.WriteOctetString(SHA256.HashData(certificate.RawData));
                    using (writer.PushSequence()) // IssuerSerial
                    {
                        using (writer.PushSequence()) // GeneralNames
                        {
                            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4, isConstructed: true))) // directoryName
                            {
                                writer.WriteEncodedValue(certificate.IssuerName.RawData);
                            }
                        }

                        writer.WriteInteger(certificate.SerialNumberBytes.Span);
                    }
                }
            }
        }

        return writer.Encode();
    }

    /// <summary>
    /// Signs the document digest and returns the whole CMS container: signed attributes, the
    /// signer's signature, the extra unsigned attributes and, with a TSA client, the signature
    /// time-stamp. <paramref name="isPades"/> tells whether the time-stamp went in (B-T); a
    /// time-stamp failure is reported in <paramref name="timestampError"/> when the options allow
    /// signing without it.
    /// </summary>
    public static byte[] SignDigest(byte[] digest, IExternalSigner signer, PdfSignatureOptions options,
        DateTimeOffset signingTime, out bool isPades, out string? timestampError)
    {
        isPades = false;
        timestampError = null;
        HashAlgorithmName algorithm = options.DigestAlgorithm;
        byte[] attributes = CmsUtil.CreateSignedAttributes(digest, signer.Certificate, options.Format, signingTime,
            options.AdditionalSignedAttributes);
        byte[] signature = signer.SignHash(Hash(algorithm, attributes), algorithm, options.RsaPadding);
        byte[] cms = CmsUtil.AssembleSignedData(attributes, signature, signer.Certificate, signer.CertificateChain,
            algorithm, options.RsaPadding);
        foreach (AsnEncodedData attribute in options.AdditionalUnsignedAttributes)
            cms = CmsUtil.AddUnsignedAttribute(cms, attribute.Oid!.Value!, attribute.RawData);

        if (options.TimestampClient is { } tsa)
        {
            try
            {
                cms = CmsUtil.AddSignatureTimestamp(cms, tsa, algorithm);
                isPades = true;
            }
            catch (Exception ex) when (options.TimestampOptional && ex is PdfException or HttpRequestException
                                           or CryptographicException or TaskCanceledException or IOException)
            {
                timestampError = ex.Message;
            }
        }

        return cms;
    }
}
