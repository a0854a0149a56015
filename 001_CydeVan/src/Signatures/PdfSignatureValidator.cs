using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CydeVan.Forms;
using CydeVan.IO;
using CydeVan.Objects;

namespace CydeVan.Signatures;

/// <summary>
/// Validates the digital signatures in a PDF document.
/// </summary>
public static class PdfSignatureValidator
{
    /// <summary>
    /// Validates all signatures in a PDF given as bytes, using the supplied document
    /// password when the PDF is encrypted.
    /// </summary>
    public static IReadOnlyList<SignatureValidationResult> Validate(byte[] pdf, SignatureValidationOptions? options = null, string? password = null)
    {
        using var document = PdfDocument.Open(pdf, password);
        return Validate(document, options, password);
    }

    /// <summary>
    /// Validates all signatures in a file.
    /// </summary>
    public static IReadOnlyList<SignatureValidationResult> Validate(string path, SignatureValidationOptions? options = null, string? password = null)
    {
        using var document = PdfDocument.Open(path, new PdfOpenOptions { Password = password, ReadFromFile = true });
        return Validate(document, options, password);
    }

    /// <summary>
    /// Validates all signatures in an already parsed document.
    /// </summary>
    public static IReadOnlyList<SignatureValidationResult> Validate(PdfDocument document, SignatureValidationOptions? options = null)
        => Validate(document, options, document.OpenPassword);

    private static IReadOnlyList<SignatureValidationResult> Validate(PdfDocument document, SignatureValidationOptions? options, string? password)
    {
        options ??= new SignatureValidationOptions();

        var results = new List<SignatureValidationResult>();
        PdfAcroForm? form = document.GetForm();
        if (form is null)
        {
            return results;
        }

        PdfFileData file = document.Store.File;

        foreach (PdfSignatureField field in form.Fields.OfType<PdfSignatureField>())
        {
            PdfDictionary? sig = field.SignatureDictionary;
            if (sig is not null)
            {
                results.Add(Verify(field.FullName, sig, file, options));
            }
        }

        // Runs before the levels and revocation are set, and only reads integrity, coverage and
        // field locks, which Verify has already filled in.
        AnalyzeChanges(results, file, password, document.OpenCertificate);

        // Long-term validation data: /DSS adds OCSP responses and CRLs obtained at the
        // time of signing, so that the validity of the signature can be established even
        // if the certification authority is no longer available (PAdES B-LT). An archival
        // time-stamp (PAdES B-LTA) protects everything that precedes it.
        PdfDictionary? dss = document.Catalog.GetDictionary(PdfName.Get("DSS"));
        bool hasRevocationData = (dss?.GetArray(PdfName.Get("OCSPs")) is { Count: > 0 })
                                 || (dss?.GetArray(PdfName.Get("CRLs")) is { Count: > 0 });

        foreach (SignatureValidationResult result in results.Where(r => !r.IsDocumentTimestamp))
        {
            // Only a valid document time-stamp added in a later revision (longer signed length)
            // protects an earlier signature; one in the same or an earlier revision does not.
            bool timestampCoversIt = results.Any(r => r.IsDocumentTimestamp && r.IsIntegrityValid && r.SignedRevisionLength > result.SignedRevisionLength);

            // LTA needs both revocation data and a covering document time-stamp, LT revocation data
            // and the signature's own time-stamp; a time-stamp alone, embedded or covering, gives T.
            result.Level = hasRevocationData && timestampCoversIt ? PadesLevel.BaselineLTA
                : hasRevocationData && result.HasTimestamp ? PadesLevel.BaselineLT
                : result.HasTimestamp || timestampCoversIt ? PadesLevel.BaselineT
                : PadesLevel.BaselineB;
        }

        EvaluateRevocation(dss, results, options);

        return results;
    }

    /// <summary>
    /// Checks the revocation status of each signer's certificate against the OCSP and
    /// CRL data present in the signature (adbe-revocationInfoArchival signed attribute)
    /// and in the document security store (PAdES B-LT).
    /// </summary>
    private static void EvaluateRevocation(PdfDictionary? dss, List<SignatureValidationResult> results, SignatureValidationOptions options)
    {
        List<EmbeddedRevocation.Ocsp> dssOcsps = ReadStreams(dss, "OCSPs").Select(EmbeddedRevocation.ParseOcsp).OfType<EmbeddedRevocation.Ocsp>().ToList();
        List<EmbeddedRevocation.Crl> dssCrls = ReadStreams(dss, "CRLs").Select(EmbeddedRevocation.ParseCrl).OfType<EmbeddedRevocation.Crl>().ToList();

        var dssCertificates = new List<X509Certificate2>();
        foreach (byte[] der in ReadStreams(dss, "Certs"))
        {
            try
            {
                dssCertificates.Add(CmsBuilder.LoadCertificate(der));
            }
            catch (CryptographicException)
            {
            }
        }

        foreach (SignatureValidationResult result in results.Where(r => r.SignerCertificate is not null))
        {
            // Fresh copies per signature, so one signer's embedded revocation data never leaks
            // into another's evaluation.
            var ocsps = new List<EmbeddedRevocation.Ocsp>(dssOcsps);
            var crls = new List<EmbeddedRevocation.Crl>(dssCrls);

            // Revocation data embedded by the signer (adbe-revocationInfoArchival).
            byte[]? ri = result.GetSignedAttribute(EmbeddedRevocation.OidRevocationInfoArchival);
            if (ri is not null)
            {
                var riCrls = new List<byte[]>();
                var riOcsps = new List<byte[]>();
                EmbeddedRevocation.ParseRevocationInfoArchival(ri, riCrls, riOcsps);
                ocsps.AddRange(riOcsps.Select(EmbeddedRevocation.ParseOcsp).OfType<EmbeddedRevocation.Ocsp>());
                crls.AddRange(riCrls.Select(EmbeddedRevocation.ParseCrl).OfType<EmbeddedRevocation.Crl>());
            }

            // Without any revocation data the status is left as it was rather than set from empty
            // input.
            if (ocsps.Count == 0 && crls.Count == 0)
            {
                continue;
            }

            // Candidate issuers come from the signature, the DSS, the OCSP responses and the trust
            // anchors, in that order.
            var chain = result.Certificates
                .Concat(dssCertificates)
                .Concat(ocsps.SelectMany(o => o.Certificates))
                .Concat(options.TrustedRoots.Cast<X509Certificate2>())
                .ToList();

            // Revocation is judged at the earliest trustworthy time: the signature's own
            // time-stamp, else the earliest later document time-stamp, else now.
            DateTimeOffset time = result.TimestampTime
                ?? results.Where(r => r.IsDocumentTimestamp && r.IsIntegrityValid && r.SignedRevisionLength > result.SignedRevisionLength)
                    .Select(r => r.TimestampTime).Min() ?? DateTimeOffset.UtcNow;

            (RevocationStatus status, List<CertificateRevocation> details) = EmbeddedRevocation.Evaluate(
                result.SignerCertificate!, chain, options.TrustedRoots.Cast<X509Certificate2>().ToList(), ocsps, crls, time);

            result.Revocation = status;
            result.RevocationDetails = details;
        }
    }

    /// <summary>
    /// Verifies a single signature against the bytes of the file that it covers.
    /// </summary>
    private static SignatureValidationResult Verify(string fieldName, PdfDictionary sig, PdfFileData file, SignatureValidationOptions options)
    {
        var errors = new List<string>();
        var warnings = new List<string>();

        string subFilter = sig.GetName(PdfName.SubFilter)?.Value ?? "";

        // Entries that are not numbers become -1 so the range check below rejects them.
        long[]? br = sig.GetArray(PdfName.ByteRange)?.Select(o => (o.Resolve() as PdfNumber)?.LongValue ?? -1).ToArray();
        byte[] contents = CmsBuilder.TrimDer(sig.GetString(PdfName.Contents)?.Bytes ?? []);
        DateTimeOffset? claimedSigningTime = PdfDate.Parse(sig.GetText(PdfName.M));

        // Certification (DocMDP) and field locks (FieldMDP) are reported by a reference
        // dictionary of the signature.
        CertificationLevel? certificationLevel = null;
        PdfFieldLock? fieldLock = null;
        PdfArray? references = sig.GetArray(PdfName.Get("Reference"));
        if (references is not null)
        {
            foreach (PdfDictionary r in references.Select(o => o.Resolve()).OfType<PdfDictionary>())
            {
                switch (r.GetName(PdfName.Get("TransformMethod"))?.Value)
                {
                    case "DocMDP":
                        // A DocMDP dictionary without /P means level 2, as does a missing
                        // /TransformParams.
                        certificationLevel = (CertificationLevel)(r.GetDictionary(PdfName.Get("TransformParams"))?.GetInt(PdfName.P, 2) ?? 2);
                        break;

                    case "FieldMDP":
                        fieldLock = PdfFieldLock.FromDictionary(r.GetDictionary(PdfName.Get("TransformParams")));
                        break;
                }
            }
        }

        // A valid /ByteRange is [0, a, b, c] with a <= b and b + c within the file; the gap from a
        // to b holds /Contents. Example: [0, 1000, 9194, 500] on a 9694-byte file signs bytes
        // 0-999 and 9194-9693. Any other shape stops here with no signer, no trust and no
        // integrity flag.
        if (br is null || br.Length != 4 || br.Any(v => v < 0) || br[0] != 0 || br[1] > br[2] || br[2] + br[3] > file.Length)
        {
            errors.Add("Invalid /ByteRange.");
            return new SignatureValidationResult
            {
                FieldName = fieldName,
                SubFilter = subFilter,
                Errors = errors,
                SigningTime = claimedSigningTime,
            };
        }

        // The gap must be exactly the hex string of /Contents: two hex digits per byte plus the
        // '<' and '>' delimiters. A 4096-byte /Contents needs a gap of 8194 bytes. Anything else
        // in the gap would be unsigned yet not reported.
        if (br[2] - br[1] != (sig.GetString(PdfName.Contents)?.Bytes.Length ?? 0) * 2 + 2 || file.ReadByte(br[1]) != '<' || file.ReadByte(br[2] - 1) != '>')
        {
            errors.Add("The byte range does not exclude exactly the signature contents.");
        }

        SignedCms? cms = null;
        bool integrity;
        // Bytes past the signed range mean an incremental update was appended after signing.
        // Trailing whitespace alone is tolerated, so a newline left after %%EOF does not count as
        // a change.
        bool coversWholeDocument = br[2] + br[3] == file.Length || IsOnlyTrailingWhitespace(file, br[2] + br[3]);
        bool? trusted = null;
        X509Certificate2? signerCertificate = null;
        DateTimeOffset? signingTime = claimedSigningTime;
        DateTimeOffset? timestampTime = null;
        var certificates = new List<X509Certificate2>();

        try
        {
            if (subFilter == "ETSI.RFC3161")
            {
                // The content of a document time-stamp signature is itself a TimeStampToken
                // (RFC 3161, PAdES B-LTA).
                if (!Rfc3161TimestampToken.TryDecode(contents, out Rfc3161TimestampToken token, out _))
                {
                    throw new CryptographicException("Invalid time-stamp token.");
                }

                HashAlgorithmName algorithm = CmsVerifier.DigestName(token.TokenInfo.HashAlgorithmId.Value)
                    ?? throw new CryptographicException("Unsupported digest algorithm " + token.TokenInfo.HashAlgorithmId.Value + ".");

                using var digest = IncrementalHash.CreateHash(algorithm);
                file.AppendTo(digest, 0, br[1]);
                file.AppendTo(digest, br[2], br[3]);

                integrity = token.VerifySignatureForHash(digest.GetHashAndReset(), token.TokenInfo.HashAlgorithmId, out signerCertificate);
                certificates.AddRange(token.AsSignedCms().Certificates);
                timestampTime = token.TokenInfo.Timestamp;

                if (!integrity)
                {
                    errors.Add("The time-stamp does not match the document.");
                }
            }
            else
            {
                cms = new SignedCms();
                cms.Decode(contents);
                // Only the first SignerInfo is checked; a CMS without one throws, which the catch
                // below turns into an error.
                SignerInfo signer = cms.SignerInfos[0];
                signerCertificate = signer.Certificate;
                certificates.AddRange(cms.Certificates);

                byte[] Digest(HashAlgorithmName algorithm)
                {
                    using var hash = IncrementalHash.CreateHash(algorithm);
                    file.AppendTo(hash, 0, br[1]);
                    file.AppendTo(hash, br[2], br[3]);
                    return hash.GetHashAndReset();
                }

                // In adbe.pkcs7.sha1 the signed content is the SHA-1 digest of the byte range
                // itself, so it is compared directly before the signature over it is checked.
                if (subFilter == "adbe.pkcs7.sha1")
                {
                    if (!cms.ContentInfo.Content.AsSpan().SequenceEqual(Digest(HashAlgorithmName.SHA1)))
                    {
                        errors.Add("Document digest mismatch.");
                    }

                    // True skips certificate validity checks here; the chain is checked separately
                    // at the signing time.
                    signer.CheckSignature(true);
                }
                else
                {
                    CmsVerifier.Verify(cms, contents, Digest);
                }

                // Taken before time-stamp and chain checks, but the final flag below also requires
                // no errors from those.
                integrity = errors.Count == 0;

                // The signing-time attribute is used only when /M is missing.
                foreach (CryptographicAttributeObject attr in signer.SignedAttributes)
                {
                    if (attr.Oid.Value == "1.2.840.113549.1.9.5" && attr.Values.Count > 0)
                    {
                        // The ??= keeps /M when present, and keeps only the first signing-time
                        // attribute otherwise.
                        signingTime ??= (DateTimeOffset?)new Pkcs9SigningTime(attr.Values[0].RawData).SigningTime;
                    }
                }

                // A signature time-stamp (RFC 3161) in the unsigned attributes.
                foreach (CryptographicAttributeObject attr in signer.UnsignedAttributes)
                {
                    if (attr.Oid.Value == "1.2.840.113549.1.9.16.2.14" && attr.Values.Count > 0)
                    {
                        // A time-stamp that does not decode or is not over this signer's signature
                        // is an error, not merely ignored.
                        if (Rfc3161TimestampToken.TryDecode(attr.Values[0].RawData, out Rfc3161TimestampToken token, out _) &&
                            token.VerifySignatureForSignerInfo(signer, out _))
                        {
                            timestampTime = token.TokenInfo.Timestamp;
                        }
                        else
                        {
                            errors.Add("The signature time-stamp is invalid.");
                        }
                    }
                }

                if (options.CheckCertificateChain && signerCertificate is not null)
                {
                    // The chain is checked at the time-stamp time when one exists, since a
                    // certificate may have expired since signing.
                    trusted = CheckChain(signerCertificate, cms.Certificates, options, timestampTime ?? signingTime, warnings);
                }
            }
        }
        catch (CryptographicException ex)
        {
            integrity = false;
            errors.Add("Signature verification failed: " + ex.Message);
        }

        return new SignatureValidationResult
        {
            FieldName = fieldName,
            SubFilter = subFilter,
            IsIntegrityValid = integrity && errors.Count == 0,
            CoversWholeDocument = coversWholeDocument,
            SignedRevisionLength = br[2] + br[3],
            SignerCertificate = signerCertificate,
            SignerName = sig.GetText(PdfName.Name) ?? signerCertificate?.GetNameInfo(X509NameType.SimpleName, false),
            SigningTime = signingTime,
            TimestampTime = timestampTime,
            IsCertificateTrusted = trusted,
            Reason = sig.GetText(PdfName.Get("Reason")),
            Location = sig.GetText(PdfName.Get("Location")),
            CertificationLevel = certificationLevel,
            FieldLock = fieldLock,
            Errors = errors.Concat(warnings).ToList(),
            Cms = contents,
            Certificates = certificates,
            SignatureDictionary = sig,
        };
    }

    /// <summary>
    /// Describes what has changed in the document after each signature, compared with
    /// the revision that was covered by it. Whoever receives a signed document must "evaluate
    /// which additional changes are acceptable" (ISO 32000-2, 12.8.5.4).
    /// </summary>
    private static void AnalyzeChanges(List<SignatureValidationResult> results, PdfFileData file, string? password,
        X509Certificate2? certificate)
    {
        // The first valid certification signature decides which changes count as permitted for all
        // signatures.
        CertificationLevel? certifyingLevel = results.FirstOrDefault(r => r.CertificationLevel is not null && r.IsIntegrityValid)?.CertificationLevel;
        PdfDocument? current = null;

        // Signatures over the whole file have nothing later to compare, so they get no change
        // list.
        foreach (SignatureValidationResult result in results.Where(r => r.IsIntegrityValid && !r.CoversWholeDocument))
        {
            try
            {
                // The full document is opened once and shared across all signatures checked here.
                current ??= PdfDocument.Open(file.Slice(0, file.Length), password, certificate);

                // The revision as it was when signed.
                PdfDocument signed = PdfDocument.Open(file.Slice(0, result.SignedRevisionLength), password, certificate);
                IReadOnlyList<DocumentChange> changes = ChangeAnalyzer.Analyze(signed, current, certifyingLevel);

                if (result.FieldLock is not null)
                {
                    PdfAcroForm? formNow = current.GetForm();
                    if (formNow is not null)
                    {
                        result.ModifiedLockedFields = FindModifiedLockedFields(formNow, signed.GetForm(), result.FieldLock);
                        List<string> locked = result.ModifiedLockedFields.Select(name => "field '" + name + "':").ToList();
                        // A change already marked permitted becomes not permitted when its
                        // description names a locked field that changed.
                        changes = changes.Select(c => c.IsPermitted && locked.Any(prefix => c.Description.StartsWith(prefix, StringComparison.Ordinal))
                            ? new DocumentChange(c.Kind, c.Description + " (locked)", false) : c).ToList();
                    }
                }

                result.ChangesAfterSigning = changes;
            }
            catch (PdfException)
            {
                // An unreadable signed revision is reported as one disallowed change rather than
                // dropped.
                result.ChangesAfterSigning = new[] { new DocumentChange(DocumentChangeKind.Other, "the signed revision cannot be read", false) };
                if (result.FieldLock is not null)
                {
                    result.ModifiedLockedFields = new[] { "(the signed revision cannot be read)" };
                }
            }
        }
    }

    /// <summary>
    /// Fields locked by a FieldMDP signature (ISO 32000-2, 12.8.2.2) whose value, appearance
    /// or field attributes have changed since the signature was applied.
    /// </summary>
    private static IReadOnlyList<string> FindModifiedLockedFields(PdfAcroForm current, PdfAcroForm? signed, PdfFieldLock fieldLock)
    {
        // Duplicate full names keep the first field so lookups stay defined.
        var currentByName = current.Fields.Where(f => f is not PdfSignatureField)
            .GroupBy(f => f.FullName, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        var modified = new List<string>();
        foreach (PdfFormField field in signed?.Fields ?? Enumerable.Empty<PdfFormField>())
        {
            if (field is PdfSignatureField || !fieldLock.Locks(field.FullName))
            {
                continue;
            }

            // A locked field that is gone now, or whose value differs, counts as modified.
            if (!currentByName.TryGetValue(field.FullName, out PdfFormField? now) || now.Value != field.Value)
            {
                modified.Add(field.FullName);
            }
        }

        return modified;
    }

    /// <summary>
    /// Whether only white space (at most 4096 bytes) follows the signed byte range, so that
    /// the signature still covers the whole document.
    /// </summary>
    private static bool IsOnlyTrailingWhitespace(PdfFileData file, long from)
    {
        // Over 4096 trailing bytes is treated as an update without reading them; this also bounds
        // the int cast below.
        if (file.Length - from > 4096)
        {
            return false;
        }

        foreach (byte b in file.ReadBytes(from, (int)(file.Length - from)))
        {
            if (!CydeVan.IO.PdfLexer.IsWhitespace(b))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Builds the signer's certificate chain with the certificates carried by the signature
    /// and the configured trust anchors, at the given time when one is known.
    /// </summary>
    private static bool CheckChain(X509Certificate2 certificate, X509Certificate2Collection extra, SignatureValidationOptions options, DateTimeOffset? time, List<string> errors)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = options.RevocationMode;
        chain.ChainPolicy.ExtraStore.AddRange(extra);
        // With anchors configured, only they are trusted; otherwise the system store is.
        if (options.TrustedRoots.Count > 0)
        {
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(options.TrustedRoots);
        }

        if (time is not null)
        {
            // X509Chain takes a local DateTime, hence the conversion.
            chain.ChainPolicy.VerificationTime = time.Value.LocalDateTime;
        }

        // A chain that does not build is still accepted when it reaches a configured
        // anchor without any error other than an untrusted root or a partial chain.
        bool ok = chain.Build(certificate) || EndsAtTrustAnchor(chain, options.TrustedRoots);

        if (!ok)
        {
            errors.Add("Certificate chain: " + string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation.Trim())));
        }

        return ok;
    }

    /// <summary>
    /// Whether the chain reaches a configured trust anchor before any element with a status
    /// other than an untrusted root or a partial chain.
    /// </summary>
    private static bool EndsAtTrustAnchor(X509Chain chain, X509Certificate2Collection anchors)
    {
        foreach (X509ChainElement element in chain.ChainElements)
        {
            // Any status other than those three on an element before the anchor rejects the chain,
            // so an expired or revoked intermediate still fails.
            if (element.ChainElementStatus.Any(s => s.Status is
                not (X509ChainStatusFlags.NoError or X509ChainStatusFlags.UntrustedRoot or X509ChainStatusFlags.PartialChain)))
            {
                return false;
            }

            if (anchors.Cast<X509Certificate2>().Any(anchor => anchor.RawData.AsSpan().SequenceEqual(element.Certificate.RawData)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the bytes of a signed revision (without the changes made afterwards).
    /// </summary>
    public static byte[] GetSignedRevision(byte[] pdf, SignatureValidationResult signature)
        => pdf.AsSpan(0, (int)signature.SignedRevisionLength).ToArray();

    /// <summary>
    /// At most 1000 streams are read per key, bounding the work a large DSS can cause; non-stream
    /// entries are skipped.
    /// </summary>
    private static List<byte[]> ReadStreams(PdfDictionary? dss, string key)
        => dss?.GetArray(PdfName.Get(key)) is { } array
            ? array.Select(o => o.Resolve()).OfType<PdfStream>().Take(1000).Select(s => s.GetBytes()).ToList()
            : new List<byte[]>();
}
