/*
 * Tests PDF signing and validation end to end. Each test builds a small form PDF with FormPdf and
 * signs it through PdfSigner.Sign, using either an external ECDSA signer or a certificate issued
 * by TestPki. It then reads the result back through PdfSignatureValidator and checks integrity,
 * certification, field locks and changes made in later revisions. The last test also adds
 * validation data and time-stamps through PdfLtv, with TestPki serving as time-stamp client and
 * revocation source, and checks the PAdES levels and revocation statuses that result.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CydeVan;
using CydeVan.Fonts;
using CydeVan.IO;
using CydeVan.Signatures;
using CydeVan.Text;
using Xunit;

namespace Tests.CydeVanLibrary;

/// <summary>Signing, validating and long-term validation with a test PKI built in code.</summary>
public class SignatureTests
{
    /// <summary>An external signer that signs with an ECDSA key the library never sees.</summary>
    private sealed class EcdsaSigner(X509Certificate2 certificate, ECDsa key) : IExternalSigner
    {
        public X509Certificate2 Certificate => certificate;
        /// <summary>
        /// No intermediate certificates are supplied; the one certificate used with this signer is
        /// self-signed.
        /// </summary>
        public IReadOnlyList<X509Certificate2> CertificateChain => [];
        /// <summary>
        /// The digest is signed as given, and Rfc3279DerSequence encodes the ECDSA signature as a
        /// DER SEQUENCE of r and s instead of the default fixed-width concatenation.
        /// </summary>
        public byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm) => key.SignHash(hash, DSASignatureFormat.Rfc3279DerSequence);
    }

    /// <summary>
    /// One page with a heading and two text fields, one pre-filled and one empty, so a test can
    /// lock one field and leave the other free.
    /// </summary>
    private static byte[] FormPdf()
    {
        using var document = PdfDocument.Create();
        var page = document.AddPage();
        page.GetCanvas().DrawText("Contract", PdfStandardFont.Helvetica, 14, 72, 760).Flush();
        var form = document.GetOrCreateForm();
        form.AddTextField(page, "Name", new PdfRectangle(72, 700, 272, 720), "Alice");
        form.AddTextField(page, "Note", new PdfRectangle(72, 660, 272, 680));
        return document.ToArray();
    }

    /// <summary>
    /// Saves the change as an incremental update, so the signed bytes stay an unchanged prefix of
    /// the new file and the validator must judge the appended revision.
    /// </summary>
    private static byte[] Fill(byte[] pdf, string field, string value)
    {
        using var document = PdfDocument.Open(pdf);
        document.GetForm()!.SetValue(field, value);
        return document.ToArray(new PdfSaveOptions { Incremental = true });
    }

    [Fact]
    public void SignsVisiblyCertifiedAndLockedThroughAnExternalSigner()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var certificate = new CertificateRequest("CN=Eve Example", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Rectangle makes the signature visible, FormFilling certification permits later form
        // filling, and the field lock fixes only the "Name" field.
        var options = new PdfSignatureOptions
        {
            Rectangle = new PdfRectangle(300, 600, 500, 660), Reason = "Approval", Location = "Berlin",
            Certification = CertificationLevel.FormFilling, FieldLock = PdfFieldLock.Include("Name"),
        };
        byte[] signed = PdfSigner.Sign(FormPdf(), new EcdsaSigner(certificate, key), options);

        var result = Assert.Single(PdfSignatureValidator.Validate(signed));
        Assert.True(result.IsIntegrityValid, string.Join("; ", result.Errors));
        Assert.True(result.CoversWholeDocument);
        Assert.Equal(("ETSI.CAdES.detached", "Eve Example", "Approval"), (result.SubFilter, result.SignerName, result.Reason));
        Assert.Equal(CertificationLevel.FormFilling, result.CertificationLevel);
        Assert.True(result.FieldLock!.Locks("Name") && !result.FieldLock.Locks("Note"));
        // The check reads annotations as well as page text, because it looks for the wording of
        // the visible signature's appearance.
        using (var document = PdfDocument.Open(signed))
            Assert.Contains("Digitally signed by Eve Example", PdfTextExtractor.ExtractText(document.GetPage(1), new TextExtractionOptions { IncludeAnnotations = true }));

        // one byte inside the signed range changed ("Alice" becomes "Blice"): the signature no longer holds
        signed[signed.AsSpan().IndexOf("(Alice)"u8) + 1] = (byte)'B';
        // The signature dictionary itself is untouched, so the validator still finds exactly one
        // signature, and only its digest fails.
        Assert.False(Assert.Single(PdfSignatureValidator.Validate(signed)).IsIntegrityValid);
    }

    [Fact]
    public void ValidatesTheChainAndJudgesChangesAfterSigning()
    {
        using var pki = new TestPki();
        var options = new PdfSignatureOptions
        {
            Format = PdfSignatureFormat.Pkcs7Detached, Certification = CertificationLevel.FormFilling, FieldLock = PdfFieldLock.Include("Name"),
        };
        byte[] signed = PdfSigner.Sign(FormPdf(), pki.Issue("CN=Bob Signer"), options);

        // The test root is trusted here; the later call passes no roots, so the same chain is
        // reported as not trusted.
        var trusting = new SignatureValidationOptions { CheckCertificateChain = true };
        trusting.TrustedRoots.Add(pki.Root);
        var result = Assert.Single(PdfSignatureValidator.Validate(signed, trusting));
        Assert.True(result.IsIntegrityValid && result.IsCertificateTrusted == true, string.Join("; ", result.Errors));
        Assert.Equal("adbe.pkcs7.detached", result.SubFilter);
        Assert.False(Assert.Single(PdfSignatureValidator.Validate(signed, new SignatureValidationOptions { CheckCertificateChain = true })).IsCertificateTrusted);

        // filling a free field is what the certification allows
        byte[] noteFilled = Fill(signed, "Note", "Checked");
        result = Assert.Single(PdfSignatureValidator.Validate(noteFilled));
        // CoversWholeDocument is false because a revision follows the signed range; no disallowed
        // change is found, since the filled field is unlocked and FormFilling allows filling.
        Assert.True(result.IsIntegrityValid && !result.CoversWholeDocument && !result.HasDisallowedChanges);
        Assert.Contains(result.ChangesAfterSigning, c => c.Description.Contains("Note"));
        // GetSignedRevision returns the bytes the signature covers, which equal PdfSigner's output
        // because Fill only appended to it.
        Assert.Equal(signed, PdfSignatureValidator.GetSignedRevision(noteFilled, result));

        // the locked field changed: reported, and not permitted
        result = Assert.Single(PdfSignatureValidator.Validate(Fill(signed, "Name", "Mallory")));
        // The signed range is intact, so integrity holds; only the later revision's change to a
        // locked field is flagged.
        Assert.True(result.IsIntegrityValid);
        Assert.Equal(["Name"], result.ModifiedLockedFields);
        Assert.True(result.HasDisallowedChanges);
    }

    [Fact]
    public void AddsValidationDataAndAnArchiveTimestampFromLoopbackServers()
    {
        // With serve set, the PKI answers requests over loopback, and the validation-data steps
        // below rely on this.
        using var pki = new TestPki(serve: true);
        var signer = pki.Issue("CN=Carol Signer");
        // signed without the root: the validation data fetch it through the certificate's issuer URL
        byte[] signed = PdfSigner.Sign(FormPdf(), signer, new PdfSignatureOptions { TimestampClient = pki });
        var options = new SignatureValidationOptions();
        options.TrustedRoots.Add(pki.Root);
        // The signature has a time-stamp but no validation data yet, which gives level T.
        Assert.Equal(PadesLevel.BaselineT, Assert.Single(PdfSignatureValidator.Validate(signed, options)).Level);

        // Adds validation data and an archive time-stamp. IncludeCrlsWithOcsp adds a CRL even
        // where OCSP responses exist, which is why one CRL is expected beside the two responses.
        var lta = PdfLtv.MakeLta(signed, pki, new LtvOptions { RevocationSource = pki.RevocationSource(), IncludeCrlsWithOcsp = true });
        Assert.True(lta.IsComplete, string.Join("; ", lta.Warnings));
        Assert.Equal((PadesLevel.BaselineLTA, 3, 2, 1), (lta.Level!.Value, lta.CertificatesAdded, lta.OcspResponsesAdded, lta.CrlsAdded));
        var results = PdfSignatureValidator.Validate(lta.Pdf, options);
        // The archive time-stamp appears as a second result, so the flag IsDocumentTimestamp is
        // used to tell the two results apart.
        var signature = results.Single(r => !r.IsDocumentTimestamp);
        var timestamp = results.Single(r => r.IsDocumentTimestamp);
        Assert.True(signature.IsIntegrityValid && timestamp.IsIntegrityValid && signature.HasTimestamp);
        Assert.Equal((PadesLevel.BaselineLTA, RevocationStatus.Good), (signature.Level!.Value, signature.Revocation!.Value));
        Assert.False(signature.HasDisallowedChanges);

        // revocation data without any time-stamp leaves the signature at B, since LT builds on T
        byte[] untimed = PdfSigner.Sign(FormPdf(), signer, new PdfSignatureOptions(), [pki.Root]);
        Assert.Equal(PadesLevel.BaselineB, Assert.Single(PdfSignatureValidator.Validate(
            PdfLtv.AddValidationData(untimed, new LtvOptions { RevocationSource = pki.RevocationSource() }).Pdf, options)).Level);

        // the signer's certificate revoked an hour ago: judged at the signature's time-stamp, so a
        // signature stamped two hours ago stays good
        pki.TimestampAge = TimeSpan.FromHours(2);
        // TimestampAge is set before this signing, so this signature's time-stamp is two hours old
        // while the earlier one is current.
        byte[] early = PdfSigner.Sign(FormPdf(), signer, new PdfSignatureOptions { TimestampClient = pki }, [pki.Root]);
        // The revocation is recorded after both signatures exist, keyed by the signer's serial
        // number read big-endian.
        pki.Revoked.Add(new System.Numerics.BigInteger(signer.SerialNumberBytes.Span, isBigEndian: true));
        RevocationStatus? Revocation(byte[] pdf) => Assert.Single(PdfSignatureValidator.Validate(
            PdfLtv.AddValidationData(pdf, new LtvOptions { RevocationSource = pki.RevocationSource(), UseOcsp = false }).Pdf, options)).Revocation;
        // The first signature's time-stamp is later than the revocation, so it is revoked; the
        // backdated one predates it and stays good.
        Assert.Equal(RevocationStatus.Revoked, Revocation(signed));
        Assert.Equal(RevocationStatus.Good, Revocation(early));
    }
}
