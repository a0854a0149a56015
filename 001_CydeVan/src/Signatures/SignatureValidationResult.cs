using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using CydeVan.Objects;

namespace CydeVan.Signatures;

/// <summary>The outcome of validating one signature found in a document.</summary>
public sealed class SignatureValidationResult
{
    /// <summary>The name of the signature field holding the signature.</summary>
    public required string FieldName { get; init; }
    /// <summary>The raw subfilter name of the underlying signature.</summary>
    public required string SubFilter { get; init; }

    /// <summary>
    /// <see langword="true"/> if this is a document timestamp
    /// (<c>ETSI.RFC3161</c>): it attests a point in time rather than
    /// authorship, so no signed or unsigned signature attributes are read
    /// from it.
    /// </summary>
    public bool IsDocumentTimestamp =>
        SubFilter == "ETSI.RFC3161";

    /// <summary>
    /// <see langword="true"/> if the cryptographic signature over the signed
    /// byte ranges verified: the covered bytes have not changed since signing.
    /// </summary>
    public bool IsIntegrityValid { get; init; }

    /// <summary>
    /// <see langword="true"/> if the signature covers the whole file. Bytes
    /// appended afterwards — most commonly an incremental update — are not
    /// protected by it.
    /// </summary>
    public bool CoversWholeDocument { get; init; }

    /// <summary>How many bytes of the file the signature covers.</summary>
    public long SignedRevisionLength { get; init; }

    /// <summary>The signer's certificate.</summary>
    public X509Certificate2 SignerCertificate { get; init; } = null!;
    /// <summary>The common name of the signer's certificate.</summary>
    public string SignerName { get; init; } = null!;

    /// <summary>The signing time claimed by the signer, if any.</summary>
    public DateTimeOffset? SigningTime { get; init; }
    /// <summary>The time attested by an embedded timestamp, if any.</summary>
    public DateTimeOffset? TimestampTime { get; init; }

    /// <summary>
    /// <see langword="true"/> if an embedded timestamp attested a time.
    /// </summary>
    public bool HasTimestamp => TimestampTime.HasValue;

    /// <summary>
    /// Whether <see cref="SignerCertificate"/> chains to a trusted root, or
    /// <see langword="null"/> if chain checking was not requested.
    /// </summary>
    public bool? IsCertificateTrusted { get; init; }

    /// <summary>The signer's stated reason, if any.</summary>
    public string? Reason { get; init; }
    /// <summary>The signer's stated location, if any.</summary>
    public string? Location { get; init; }

    /// <summary>
    /// How far the document can still be changed while remaining valid, as
    /// attested by this signature's DocMDP /TransformParams, or
    /// <see langword="null"/> for an ordinary signature.
    ///
    /// This attestation is only trustworthy once
    /// <see cref="IsIntegrityValid"/> holds and
    /// <see cref="CoversWholeDocument"/> is true.
    /// </summary>
    public CertificationLevel? CertificationLevel { get; init; }

    /// <summary>
    /// The fields locked under a FieldMDP transform method (PDF 32000-1
    /// 12.8.4.3), or <see langword="null"/> if this signature applies none.
    ///
    /// This is only trustworthy once <see cref="IsIntegrityValid"/> holds and
    /// <see cref="CoversWholeDocument"/> is true.
    /// </summary>
    public PdfFieldLock? FieldLock { get; init; }

    /// <summary>
    /// <see langword="true"/> if a revision after this one changed a field
    /// this signature locks, or made a change that is not permitted.
    /// </summary>
    public bool HasDisallowedChanges =>
        ModifiedLockedFields.Count > 0
        || ChangesAfterSigning.Any(c => !c.IsPermitted);

    /// <summary>
    /// The signature dictionary, for reading entries not exposed above.
    /// </summary>
    public PdfDictionary SignatureDictionary { get; init; } = null!;

    /// <summary>Reads an arbitrary signature dictionary entry as raw text.</summary>
    public string? GetSignatureDictionaryText(string key) =>
        SignatureDictionary?.GetText(PdfName.Get(key));

    /// <summary>
    /// The raw CMS object of the signature, if any.
    /// </summary>
    public byte[]? Cms { get; init; }

    /// <summary>
    /// Reads a signed attribute of the signature (certificate references,
    /// signing-certificate-v2, content-hints, signature-policy-identifier,
    /// ...) by its dotted-decimal OID. Returns <see langword="null"/> when
    /// there is no CMS object or this is a document timestamp.
    /// </summary>
    public byte[]? GetSignedAttribute(string oid) =>
        Cms is null || IsDocumentTimestamp ? null : CmsUtil.GetSignedAttribute(Cms, oid);

    /// <summary>
    /// Reads an unsigned attribute of the signature — notably the embedded
    /// timestamp (id-aa-timeStampToken).
    /// </summary>
    public byte[]? GetUnsignedAttribute(string oid) =>
        Cms is null || IsDocumentTimestamp ? null : CmsUtil.GetUnsignedAttribute(Cms, oid);

    /// <summary>The chain certificates carried in the signature, excluding the signer's own.</summary>
    public IReadOnlyList<X509Certificate2> Certificates { get; init; } = Array.Empty<X509Certificate2>();

    /// <summary>
    /// Revocation status of the signer's certificate, or
    /// <see langword="null"/> if revocation was not checked.
    /// </summary>
    public RevocationStatus? Revocation { get; internal set; }

    /// <summary>
    /// The revocation status and how it was established for each
    /// certificate that was checked. Empty if revocation was not checked.
    /// </summary>
    public IReadOnlyList<CertificateRevocation> RevocationDetails { get; internal set; } =
        Array.Empty<CertificateRevocation>();

    /// <summary>The PAdES level this signature validates to; null until the profile checks ran.</summary>
    public PadesLevel? Level { get; internal set; }

    /// <summary>
    /// The fields this signature locks that a later revision modified.
    /// </summary>
    public IReadOnlyList<string> ModifiedLockedFields { get; internal set; } =
        Array.Empty<string>();

    /// <summary>
    /// What changed after this signature was made, with each change judged
    /// as permitted or not. Empty unless the changes were analysed.
    /// </summary>
    public IReadOnlyList<DocumentChange> ChangesAfterSigning { get; internal set; } =
        Array.Empty<DocumentChange>();

    /// <summary>
    /// Everything that could not be verified, even when the signature as a
    /// whole still passed — an unestablished revocation status, a failed LTV
    /// check. Empty when everything checked was verified.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    /// <inheritdoc />
    public override string ToString() =>
        $"{FieldName}: {(IsIntegrityValid ? "valid" : "INVALID")}, " +
        $"signer={SignerName}, whole document={CoversWholeDocument}" +
        (HasTimestamp ? $", timestamp={TimestampTime:O}" : "") +
        (Errors.Count > 0 ? " – " + string.Join("; ", Errors) : "");
}
