/*
 * Decides whether a signer certificate and each certificate above it were revoked at a given time,
 * using OCSP responses and CRLs carried inside a signature. Evaluate climbs the chain through
 * FindIssuer and calls Check for each link. Check keeps OCSP answers whose CertID matches and
 * whose responder the issuer authorised, and CRL answers whose issuer name matches and whose
 * signature verifies with the issuer. ParseOcsp, ParseCrl and ParseRevocationInfoArchival turn raw
 * bytes into the inputs Evaluate takes. On malformed input ParseOcsp and ParseCrl return null, and
 * ParseRevocationInfoArchival stops quietly, keeping what it has already added.
 */
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CydeVan.Signatures;

/// <summary>
///Checks revocation evidence embedded in signatures (OCSP responses and CRLs) against the
///time in question, walking the signer's chain up to a trusted or self-signed certificate.</summary>
internal static class EmbeddedRevocation
{
    internal const string OidRevocationInfoArchival = "1.2.840.113583.1.1.8";
    /// <summary>
    /// Extended key usage a delegated OCSP responder must carry (checked by HasOcspSigning).
    /// </summary>
    private const string OidOcspSigning = "1.3.6.1.5.5.7.3.9";
    /// <summary>
    /// Caps single responses per OCSP response and items per list in ParseRevocationInfoArchival;
    /// CRL entries are not capped.
    /// </summary>
    internal const int MaxItems = 1000;

    /// <summary>
    /// The overall status is Revoked if any link is revoked, otherwise Unknown if any link is
    /// unknown, otherwise Good. If the signer is self-signed or a trusted root, the chain stays
    /// empty and the result is Good.
    /// </summary>
    public static (RevocationStatus status, List<CertificateRevocation> entries) Evaluate(
        X509Certificate2 signer, IReadOnlyList<X509Certificate2> pool,
        IReadOnlyCollection<X509Certificate2> trustedRoots,
        IReadOnlyList<Ocsp> ocsps, IReadOnlyList<Crl> crls, DateTimeOffset time)
    {
        List<CertificateRevocation> chain = [];
        X509Certificate2 current = signer;
        HashSet<string> visited = [];
        // The depth cap and the visited thumbprints end cycles; a repeated thumbprint ends the
        // walk without adding an Unknown entry. The certificate that stops the walk (root or
        // self-signed) is never checked itself.
        for (int depth = 0; depth < 10 && visited.Add(current.Thumbprint); depth++)
        {
            if (RevocationInfo.IsSelfSigned(current) || trustedRoots.Any(root => root.Thumbprint == current.Thumbprint))
                break;
            X509Certificate2? issuer = FindIssuer(current, pool);
            if (issuer is null)
            {
                // With no issuer in the pool, this certificate cannot be checked, so it is marked
                // Unknown and the walk stops.
                chain.Add(new CertificateRevocation(current, RevocationStatus.Unknown, null, null, null, false));
                break;
            }
            chain.Add(Check(current, issuer, pool, ocsps, crls, time));
            current = issuer;
        }
        RevocationStatus status = chain.Any(c => c.Status == RevocationStatus.Revoked) ? RevocationStatus.Revoked
            : chain.Any(c => c.Status == RevocationStatus.Unknown) ? RevocationStatus.Unknown
            : RevocationStatus.Good;
        return (status, chain);
    }

    private static CertificateRevocation Check(X509Certificate2 certificate, X509Certificate2 issuer, IReadOnlyList<X509Certificate2> pool,
        IReadOnlyList<Ocsp> ocsps, IReadOnlyList<Crl> crls, DateTimeOffset time)
    {
        List<(string source, DateTimeOffset produced, DateTimeOffset? revoked)> answers = [];
        // Read as signed big-endian so it equals the BigInteger that AsnReader.ReadInteger yields
        // for OCSP and CRL serials; bytes 00 FF give 255 on both sides.
        BigInteger serial = new(certificate.SerialNumberBytes.Span, isUnsigned: false, isBigEndian: true);
        foreach (Ocsp ocsp in ocsps)
        {
            // Status is the CertStatus tag number: 0 good, 1 revoked; any other value is dropped.
            List<SingleResponse> matching = [.. ocsp.Responses.Where(r => r.Serial == serial && r.Status is 0 or 1
                && MatchesIssuer(r, certificate, issuer))];
            // If no responder can be authorised, every matching answer in this response is
            // ignored.
            if (matching.Count == 0 || !IsAuthorisedResponse(ocsp, issuer, pool))
                continue;
            foreach (SingleResponse response in matching)
                answers.Add(("OCSP", response.ThisUpdate, response.Status == 1 ? response.RevocationTime ?? DateTimeOffset.MinValue : null));
        }
        foreach (Crl crl in crls)
        {
            // The CRL issuer is compared as raw DER name bytes with the certificate's issuer name,
            // so differently encoded names do not match.
            if (!crl.Issuer.AsSpan().SequenceEqual(certificate.IssuerName.RawData))
                continue;
            if (CertificateSignature.VerifySigned(crl.Der, issuer) != true)
                continue;
            // A null revocation time means this CRL covers the certificate and does not list it.
            answers.Add(("CRL", crl.ThisUpdate, crl.Revoked.TryGetValue(serial, out DateTimeOffset revoked) ? revoked : null));
        }
        (string? source, DateTimeOffset answered, DateTimeOffset? revoked) revokedAnswer = answers
            .Where(e => e.revoked.HasValue && e.revoked <= time).OrderBy(e => e.revoked).FirstOrDefault();
        // The earliest revocation at or before the time wins; the default tuple has a null source,
        // meaning none. The last flag tells whether the answer was produced at or after the time.
        if (revokedAnswer.source is not null)
            return new CertificateRevocation(certificate, RevocationStatus.Revoked, revokedAnswer.source,
                revokedAnswer.answered, revokedAnswer.revoked, revokedAnswer.answered >= time);
        // With no usable OCSP or CRL answer the status stays Unknown.
        if (answers.Count == 0)
            return new CertificateRevocation(certificate, RevocationStatus.Unknown, null, null, null, false);
        (string source, DateTimeOffset answered, DateTimeOffset? revoked) freshest = answers
            .OrderByDescending(e => e.produced).First();
        // Any revocation left here is later than the time, because earlier ones returned above;
        // the earliest is reported alongside the Good status, or null if none.
        DateTimeOffset? next = answers.Where(e => e.revoked is not null).Select(e => e.revoked).Min();
        return new CertificateRevocation(certificate, RevocationStatus.Good, freshest.source, freshest.answered,
            next, freshest.answered >= time);
    }

    /// <summary>
    /// Recomputes the CertID hashes of the issuer's DER name and public key with the algorithm the
    /// response names; an unlisted algorithm never matches.
    /// </summary>
    private static bool MatchesIssuer(SingleResponse response, X509Certificate2 certificate, X509Certificate2 issuer)
    {
        HashAlgorithmName? algorithm = response.HashOid switch
        {
            "1.3.14.3.2.26" => HashAlgorithmName.SHA1,
            "2.16.840.1.101.3.4.2.1" => HashAlgorithmName.SHA256,
            "2.16.840.1.101.3.4.2.2" => HashAlgorithmName.SHA384,
            "2.16.840.1.101.3.4.2.3" => HashAlgorithmName.SHA512,
            _ => null,
        };
        if (algorithm is not HashAlgorithmName known)
            return false;
        return Hash(known, certificate.IssuerName.RawData).AsSpan().SequenceEqual(response.IssuerNameHash)
            && Hash(known, issuer.PublicKey.EncodedKeyValue.RawData).AsSpan().SequenceEqual(response.IssuerKeyHash);
    }

    /// <summary>
    /// Only the four names MatchesIssuer passes reach here; SHA256 is also the fallback arm.
    /// </summary>
    private static byte[] Hash(HashAlgorithmName algorithm, byte[] data) => algorithm.Name switch
    {
        "SHA1" => SHA1.HashData(data),
        "SHA384" => SHA384.HashData(data),
        "SHA512" => SHA512.HashData(data),
        _ => SHA256.HashData(data),
    };

    /// <summary>
    /// Candidates come from the response's own certificates, then the pool, then the issuer itself,
    /// and the first one that passes every check wins.
    /// </summary>
    private static bool IsAuthorisedResponse(Ocsp ocsp, X509Certificate2 issuer, IReadOnlyList<X509Certificate2> pool)
    {
        foreach (X509Certificate2 responder in ocsp.Certificates.Concat(pool).Append(issuer))
        {
            // ResponderID byName compares subject DER bytes; byKey compares a SHA-1 hash of the
            // public key.
            bool byName = ocsp.ResponderName is not null
                ? responder.SubjectName.RawData.AsSpan().SequenceEqual(ocsp.ResponderName)
                : ocsp.ResponderKeyHash is not null
                    && SHA1.HashData(responder.PublicKey.EncodedKeyValue.RawData).AsSpan().SequenceEqual(ocsp.ResponderKeyHash);
            if (!byName)
                continue;
            // The responder must be the issuer itself, or a certificate it signed directly that
            // carries the OCSP-signing usage.
            bool issuedByIssuer = responder.RawData.AsSpan().SequenceEqual(issuer.RawData)
                || (responder.IssuerName.RawData.AsSpan().SequenceEqual(issuer.SubjectName.RawData)
                    && CertificateSignature.VerifySigned(responder.RawData, issuer) == true && HasOcspSigning(responder));
            if (!issuedByIssuer)
                continue;
            // Finally the basic response's signature must verify with that responder's key.
            if (CertificateSignature.VerifySigned(ocsp.Basic, responder) == true)
                return true;
        }
        return false;
    }

    private static bool HasOcspSigning(X509Certificate2 certificate) => certificate.Extensions
        .OfType<X509EnhancedKeyUsageExtension>()
        .Any(e => e.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == OidOcspSigning));

    /// <summary>
    /// Excluding the certificate itself stops a certificate whose subject equals its issuer from
    /// matching itself; the first certificate whose subject matches and whose signature check
    /// passes is returned.
    /// </summary>
    private static X509Certificate2? FindIssuer(X509Certificate2 certificate, IReadOnlyList<X509Certificate2> pool) => pool
        .FirstOrDefault(c => c.Thumbprint != certificate.Thumbprint
            && c.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData)
            && CertificateSignature.Verify(certificate, c) == true);

    public static Ocsp? ParseOcsp(byte[] data)
    {
        try
        {
            AsnReader response = new AsnReader(data, AsnEncodingRules.BER).ReadSequence();
            ReadOnlyMemory<byte> status = response.ReadEnumeratedBytes();
            ReadOnlySpan<byte> statusBytes = status.Span;
            // A nonzero final status byte (not successful) or a missing responseBytes gives null.
            if (statusBytes[^1] != 0 || !response.HasData)
                return null;
            AsnReader responseBytes = response.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)).ReadSequence();
            // Any response type other than this one returns null; the code below reads the basic
            // response layout.
            if (responseBytes.ReadObjectIdentifier() != "1.3.6.1.5.5.7.48.1.1")
                return null;
            byte[] basic = responseBytes.ReadOctetString();
            AsnReader basicReader = new AsnReader(basic, AsnEncodingRules.BER).ReadSequence();
            AsnReader tbs = basicReader.ReadSequence();
            // Skips the optional explicit version field.
            if (tbs.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
                tbs.ReadEncodedValue();
            byte[]? responderName = null;
            byte[]? responderKeyHash = null;
            Asn1Tag responderTag = tbs.PeekTag();
            AsnReader responderId = tbs.ReadSequence(responderTag);
            // ResponderID choice: tag 1 holds the name, otherwise the key hash is an OCTET STRING.
            if (responderTag.TagValue == 1)
                responderName = responderId.ReadEncodedValue().ToArray();
            else
                responderKeyHash = responderId.ReadOctetString();
            // producedAt is not kept; answers use each single response's thisUpdate.
            tbs.ReadGeneralizedTime();
            Ocsp ocsp = new() { Basic = basic, ResponderName = responderName, ResponderKeyHash = responderKeyHash };
            AsnReader items = tbs.ReadSequence();
            while (items.HasData && ocsp.Responses.Count < MaxItems)
            {
                AsnReader item = items.ReadSequence();
                AsnReader certId = item.ReadSequence();
                string hashOid = certId.ReadSequence().ReadObjectIdentifier();
                byte[] nameHash = certId.ReadOctetString();
                byte[] keyHash = certId.ReadOctetString();
                BigInteger serial = certId.ReadInteger();
                // Tag 1 (revoked) carries revocationTime; other statuses are skipped whole. Fields
                // after thisUpdate in each single response are not read.
                Asn1Tag statusTag = item.PeekTag();
                DateTimeOffset? revoked = null;
                if (statusTag.TagValue == 1)
                    revoked = item.ReadSequence(statusTag).ReadGeneralizedTime();
                else
                    item.ReadEncodedValue();
                DateTimeOffset thisUpdate = item.ReadGeneralizedTime();
                ocsp.Responses.Add(new SingleResponse(hashOid, nameHash, keyHash, serial, statusTag.TagValue, revoked, thisUpdate));
            }
            // Skips signatureAlgorithm and signature to reach the optional certs field.
            basicReader.ReadEncodedValue();
            basicReader.ReadEncodedValue();
            if (basicReader.HasData)
            {
                Asn1Tag certsTag = basicReader.PeekTag();
                if (certsTag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
                {
                    AsnReader certs = basicReader.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)).ReadSequence();
                    // Keeps at most 20 embedded certificates.
                    while (certs.HasData && ocsp.Certificates.Count < 20)
                        ocsp.Certificates.Add(CmsBuilder.LoadCertificate(certs.ReadEncodedValue().ToArray()));
                }
            }
            return ocsp;
        }
        catch (Exception ex) when (ex is AsnContentException or CryptographicException or ArgumentException or InvalidOperationException)
        {
            // Only the listed exception types become null; others still propagate.
            return null;
        }
    }

    public static Crl? ParseCrl(byte[] data)
    {
        try
        {
            // CertificateList, then tbsCertList.
            AsnReader tbs = new AsnReader(data, AsnEncodingRules.DER).ReadSequence().ReadSequence();
            // version is optional, so it is read only when an INTEGER is present.
            if (tbs.PeekTag().HasSameClassAndValue(Asn1Tag.Integer))
                tbs.ReadInteger();
            // Skips the signature algorithm.
            tbs.ReadSequence();
            byte[] issuer = tbs.ReadEncodedValue().ToArray();
            Crl crl = new() { Der = data, Issuer = issuer, ThisUpdate = ReadTime(tbs) };
            // nextUpdate is optional and not kept.
            if (tbs.HasData && IsTime(tbs.PeekTag()))
                ReadTime(tbs);
            if (tbs.HasData)
            {
                Asn1Tag tag = tbs.PeekTag();
                // Only a SEQUENCE here is revokedCertificates; crlExtensions has a context tag and
                // is left unread.
                if (tag.HasSameClassAndValue(Asn1Tag.Sequence))
                {
                    AsnReader entries = tbs.ReadSequence();
                    while (entries.HasData)
                    {
                        AsnReader entry = entries.ReadSequence();
                        BigInteger serial = entry.ReadInteger();
                        // TryAdd keeps the first time for a duplicated serial; entry extensions
                        // are ignored.
                        crl.Revoked.TryAdd(serial, ReadTime(entry));
                    }
                }
            }
            return crl;
        }
        catch (Exception ex) when (ex is AsnContentException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Reads a RevocationInfoArchival value: CRLs are under [0] and OCSP responses under [1].</summary>
    public static void ParseRevocationInfoArchival(byte[] value, List<byte[]> crls, List<byte[]> ocsps)
    {
        try
        {
            AsnReader archival = new AsnReader(value, AsnEncodingRules.BER).ReadSequence();
            while (archival.HasData)
            {
                Asn1Tag tag = archival.PeekTag();
                // Other context tags and non-context tags are skipped.
                if (tag.TagClass != TagClass.ContextSpecific || tag.TagValue > 1)
                {
                    archival.ReadEncodedValue();
                    continue;
                }
                AsnReader items = archival.ReadSequence(tag).ReadSequence();
                List<byte[]> target = tag.TagValue == 0 ? crls : ocsps;
                // The cap counts what the caller's list already holds, not just items added here.
                while (items.HasData && target.Count < MaxItems)
                    target.Add(items.ReadEncodedValue().ToArray());
            }
        }
        catch (AsnContentException)
        {
        }
    }

    /// <summary>
    /// CRL times may be UTCTime or GeneralizedTime.
    /// </summary>
    private static bool IsTime(Asn1Tag tag) => tag.HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.UtcTime))
        || tag.HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.GeneralizedTime));

    private static DateTimeOffset ReadTime(AsnReader reader) =>
        reader.PeekTag().HasSameClassAndValue(new Asn1Tag(UniversalTagNumber.UtcTime)) ? reader.ReadUtcTime() : reader.ReadGeneralizedTime();

    /// <summary>
    /// Status holds the CertStatus tag number; RevocationTime is set only when it is 1.
    /// </summary>
    internal sealed record SingleResponse(string HashOid, byte[] IssuerNameHash, byte[] IssuerKeyHash, BigInteger Serial, int Status,
        DateTimeOffset? RevocationTime, DateTimeOffset ThisUpdate);

    internal sealed class Ocsp
    {
        /// <summary>
        /// The full BasicOCSPResponse DER, whose signature IsAuthorisedResponse verifies.
        /// </summary>
        public required byte[] Basic { get; init; }
        public byte[]? ResponderName { get; init; }
        public byte[]? ResponderKeyHash { get; init; }
        public List<SingleResponse> Responses { get; } = [];
        /// <summary>
        /// Certificates embedded in the response, tried first as responders.
        /// </summary>
        public List<X509Certificate2> Certificates { get; } = [];
    }

    internal sealed class Crl
    {
        /// <summary>
        /// Entire CRL bytes, verified against the issuer in Check.
        /// </summary>
        public required byte[] Der { get; init; }
        /// <summary>
        /// Raw DER issuer name, compared byte for byte.
        /// </summary>
        public required byte[] Issuer { get; init; }
        public DateTimeOffset ThisUpdate { get; init; }
        /// <summary>
        /// Revoked serial mapped to its revocation time.
        /// </summary>
        public Dictionary<BigInteger, DateTimeOffset> Revoked { get; } = [];
    }
}
