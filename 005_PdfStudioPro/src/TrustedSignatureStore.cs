using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace PdfStudioPro;

/// <summary>
/// Checks the signer of a CMS (PKCS#7) signature against the certificate stores of this machine.
/// Chain building stays offline, as in SignedEnvelope: missing intermediates or revocation data
/// show as chain status, never as network fetches.
/// </summary>
internal static class TrustedSignatureStore
{
    /// <summary>SignerMessage starts with a space so it can follow a sentence; it is empty when
    /// there is no signature to inspect.</summary>
    internal sealed record Inspection(string SignerMessage);

    internal static Task<Inspection> InspectAsync(byte[] pkcs7, CancellationToken cancellation) => Task.Run(() =>
    {
        if (pkcs7.Length == 0) return new Inspection("");
        var cms = new SignedCms();
        try { cms.Decode(pkcs7); }
        catch (CryptographicException) { return new Inspection(" " + UiText.Get("Il certificato del firmatario non è leggibile.")); }
        if (cms.SignerInfos.Count == 0 || cms.SignerInfos[0].Certificate is not { } certificate)
            return new Inspection(" " + UiText.Get("La firma non contiene il certificato del firmatario."));
        cancellation.ThrowIfCancellationRequested();
        using var chain = new X509Chain(useMachineContext: true);
        chain.ChainPolicy.ExtraStore.AddRange(cms.Certificates);
        chain.ChainPolicy.DisableCertificateDownloads = true;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        string name = certificate.GetNameInfo(X509NameType.SimpleName, false);
        return new Inspection(chain.Build(certificate)
            ? " " + UiText.Format($"Firmatario {name}: certificato attendibile in questo computer.")
            : " " + UiText.Format($"Firmatario {name}: certificato non attendibile in questo computer ({string.Join(", ", chain.ChainStatus.Select(status => status.Status))})."));
    }, cancellation);
}
