/*
 * Builds CMS signed envelopes with self-signed test certificates and checks that
 * SignedEnvelope.Read unwraps nested layers to the document and its name. It also checks that
 * Verify reports integrity for each layer, that altered content fails, and that detached or
 * unsigned input is refused with InvalidDataException.
 */
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using PdfStudioPro;
using Tests.CydeVanLibrary;
using Xunit;

namespace Tests.StudioPro;

public class SignedEnvelopeTests
{
    static byte[] Sign(byte[] content, X509Certificate2 certificate, bool detached = false)
    {
        // The content is attached unless detached is true, and only attached content is embedded
        // in the encoding.
        var cms = new SignedCms(new ContentInfo(content), detached);
        cms.ComputeSignature(new CmsSigner(certificate));
        return cms.Encode();
    }

    [Fact]
    public void NestedEnvelopeUnwrapsToTheDocumentAndEachLayerIsVerified()
    {
        byte[] pdf = "%PDF-1.7 signed twice"u8.ToArray();
        using var first = TestPki.SelfSigned("First Signer");
        using var second = TestPki.SelfSigned("Second Signer");
        // The second signer signs the first envelope, so there are two layers.
        byte[] envelope = Sign(Sign(pdf, first), second);

        var read = SignedEnvelope.Read(envelope, "invoice.pdf.p7m.p7m");
        Assert.Equal(pdf, read.Content);
        // Each .p7m suffix is stripped, one per layer.
        Assert.Equal("invoice.pdf", read.Name);
        var checks = read.Verify();
        // Layer 1 is the outermost signature.
        Assert.Equal(new[] { (1, "Second Signer"), (2, "First Signer") }, checks.Select(check => (check.Layer, check.Name!)));
        Assert.All(checks, check => Assert.True(check.Integrity));
        // Self-signed certificates build no trusted chain, so the status is never NoError, even
        // though integrity holds.
        Assert.All(checks, check => Assert.NotEqual(X509ChainStatusFlags.NoError, check.Status));
    }

    [Fact]
    public void AlteredContentFailsItsSignatureAndDetachedOrPlainFilesAreRefused()
    {
        using var signer = TestPki.SelfSigned("Signer");
        byte[] envelope = Sign("%PDF-1.7 original"u8.ToArray(), signer);
        // Attached content appears verbatim in the encoding, so changing one byte alters the
        // signed data while the envelope still parses.
        int at = envelope.AsSpan().IndexOf("original"u8);
        envelope[at] = (byte)'O';
        Assert.False(Assert.Single(SignedEnvelope.Read(envelope, "a.pdf.p7m").Verify()).Integrity);

        Assert.Throws<InvalidDataException>(() => SignedEnvelope.Read(Sign("%PDF"u8.ToArray(), signer, detached: true), "a.p7m"));
        Assert.Throws<InvalidDataException>(() => SignedEnvelope.Read("%PDF-1.7 plain file"u8.ToArray(), "a.p7m"));
    }
}
