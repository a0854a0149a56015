using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace CydeVan.Signatures;

/// <summary>
/// Parses the subset of an <c>OCSPResponse</c> that matters for PDF long-term
/// validation: the responder's response status, the revocation status of each
/// answered certificate, when the response was produced, and any certificates the
/// responder attached (delegated responders).
/// </summary>
internal sealed class OcspResponse
{
    /// <summary>
    /// Responder-level OCSPResponseStatus; 0 is successful, and any other value leaves the
    /// remaining properties at their defaults.
    /// </summary>
    public int Status { get; private init; }
    /// <summary>-1 if the response answers no certificate; otherwise the first
    /// <c>SingleResponse</c> cert status tag: 0 = good, 1 = revoked, 2 = unknown.</summary>
    public int CertStatus { get; private init; } = -1;
    public DateTimeOffset? ProducedAt { get; private init; }
    public List<X509Certificate2> Certificates { get; } = new();

    public static OcspResponse Parse(byte[] data)
    {
        try
        {
            var reader = new AsnReader(data, AsnEncodingRules.BER);
            var response = reader.ReadSequence();
            // Takes only the last content byte, which covers the small enumerated values a
            // responder returns.
            var status = (int)response.ReadEnumeratedBytes().Span[^1];
            if (status != 0 || !response.HasData)
                return new OcspResponse { Status = status };

            var responseBytes = response.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)).ReadSequence();
            responseBytes.ReadObjectIdentifier(); // id-pkix-ocsp-basic
            // The responseBytes octet string wraps an encoded BasicOCSPResponse, so it is parsed
            // with a fresh reader.
            var basic = new AsnReader(responseBytes.ReadOctetString(), AsnEncodingRules.BER).ReadSequence();

            var tbs = basic.ReadSequence();
            var next = tbs.PeekTag();
            // The version field is an optional explicit [0]; it is skipped only when present.
            if (next.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                tbs.ReadEncodedValue(); // version
            tbs.ReadEncodedValue(); // responderID
            var producedAt = tbs.ReadGeneralizedTime();
            var singles = tbs.ReadSequence();
            var certStatus = -1;
            if (singles.HasData)
            {
                var single = singles.ReadSequence();
                single.ReadEncodedValue(); // certID
                var s = single.PeekTag();
                // CertStatus is a CHOICE told apart by its context tag number ([0] good, [1]
                // revoked, [2] unknown), so the tag value alone gives the status.
                certStatus = s.TagValue;
            }
            var result = new OcspResponse { Status = 0, CertStatus = certStatus, ProducedAt = producedAt };

            basic.ReadEncodedValue(); // signatureAlgorithm
            basic.ReadEncodedValue(); // signature
            // The certs field is optional, and anything other than [0] after the signature is
            // ignored.
            if (basic.HasData)
            {
                var certsTag = basic.PeekTag();
                if (certsTag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                {
                    var certSet = basic.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadSequence();
                    while (certSet.HasData)
                        result.Certificates.Add(CmsBuilder.LoadCertificate(certSet.ReadEncodedValue().ToArray()));
                }
            }
            return result;
        }
        catch (Exception ex) when (ex is AsnContentException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // Wrapping keeps callers dealing only with PdfException for malformed responses.
            throw new PdfException("Invalid OCSP response: " + ex.Message, ex);
        }
    }
}
