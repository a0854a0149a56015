/*
 * Unwraps nested P7M (CMS SignedData) envelopes into the embedded document and reports on every
 * signature. Read peels one layer at a time while the bytes still look like SignedData, and drops
 * one ".p7m" from the name per layer. Verify then walks those layers in order, checking each
 * signer and, recursively, its countersigners, and returns one SignatureCheck per signer. Chain
 * building is offline, with no certificate downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace PdfStudioPro;

internal sealed record SignedEnvelope(
    byte[] Content,
    string Name,
    IReadOnlyList<SignedCms> Layers)
{
    internal static SignedEnvelope Read(byte[] data, string originalName)
    {
        var layers = new List<SignedCms>();
        var name = originalName;
        while (LooksLikeCms(data))
        {
            // At most 8 layers are accepted, so a ninth nested envelope throws.
            if (layers.Count == 8) throw new InvalidDataException(UiText.Get("La busta contiene troppi livelli di firma."));
            var cms = new SignedCms();
            cms.Decode(data);
            // The next layer's bytes come from this content, so detached or empty content cannot
            // be unwrapped.
            if (cms.Detached || cms.SignerInfos.Count == 0 || cms.ContentInfo.Content.Length == 0)
                throw new InvalidDataException(UiText.Get("La busta P7M non contiene un documento firmato incorporato."));
            layers.Add(cms);
            data = cms.ContentInfo.Content;
            // For example, "doc.pdf.p7m.p7m" becomes "doc.pdf" after two layers; other extensions
            // are left unchanged.
            if (Path.GetExtension(name).Equals(".p7m", StringComparison.OrdinalIgnoreCase))
                name = Path.GetFileNameWithoutExtension(name);
        }
        if (layers.Count == 0) throw new InvalidDataException(UiText.Get("Il file non è una busta P7M valida."));
        return new SignedEnvelope(data, name, layers);
    }

    private static bool LooksLikeCms(byte[] data)
    {
        // After the 0x30 tag, a short-form length (high bit clear) puts the content at index 2. A
        // long-form byte such as 0x82 puts it at index 4. A bare 0x80 also gives index 2.
        if (data.Length < 14 || data[0] != 0x30) return false;
        var lengthBytes = data[1] & 0x7F;
        var index = (data[1] & 0x80) == 0 || lengthBytes == 0 ? 2 : 2 + lengthBytes;
        if (index >= data.Length) return false;
        ReadOnlySpan<byte> cmsSignedData = [0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, 0x02];
        return data.AsSpan(index).StartsWith(cmsSignedData);
    }

    internal SignatureCheck[] Verify()
    {
        var results = new List<SignatureCheck>();
        for (var layer = 0; layer < Layers.Count; layer++)
        {
            var cms = Layers[layer];
            // Layer numbers start at 1 with the outermost envelope.
            foreach (var signer in cms.SignerInfos) VerifySigner(signer, cms.Certificates, layer + 1, results);
        }
        return [.. results];
    }

    private static void VerifySigner(SignerInfo signer, X509Certificate2Collection certificates,
        int layer, List<SignatureCheck> results, int depth = 0)
    {
        var certificate = signer.Certificate;
        // Null means no signer certificate was found, so integrity was never tested.
        bool? integrity = null;
        if (certificate is not null)
        {
            try
            {
                signer.CheckSignature(certificates, verifySignatureOnly: true);
                integrity = true;
            }
            catch (CryptographicException)
            {
                integrity = false;
            }
        }

        var status = X509ChainStatusFlags.NoError;
        if (certificate is not null)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.ExtraStore.AddRange(certificates);
            chain.ChainPolicy.DisableCertificateDownloads = true;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.Build(certificate);
            // Flags from every chain element are OR-ed, so any problem anywhere shows in the
            // result.
            foreach (var item in chain.ChainStatus) status |= item.Status;
        }
        results.Add(new SignatureCheck(
            layer,
            certificate?.GetNameInfo(X509NameType.SimpleName, false),
            certificate?.Issuer,
            integrity,
            status));

        // Countersigners keep their parent's layer number, and recursion stops after 8 levels.
        if (depth >= 8) return;
        foreach (var counterSigner in signer.CounterSignerInfos)
            VerifySigner(counterSigner, certificates, layer, results, depth + 1);
    }

    internal sealed record SignatureCheck(
        int Layer,
        string? Name,
        string? Issuer,
        bool? Integrity,
        X509ChainStatusFlags Status);
}
