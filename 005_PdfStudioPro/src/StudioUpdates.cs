/*
 * Fetches a JSON release manifest from the release directory and turns it into a StudioUpdate only
 * when its version is newer than the installed major.minor.build. When a PEM key is embedded, the
 * manifest must arrive as a signed envelope, and its payload is checked with ECDSA first.
 * DownloadAsync then streams the named setup into a fresh temporary folder, checking its size and
 * SHA-256 as it goes. It checks the installer's signer, or the manifest's authentication, and its
 * file version before returning the path. The configuration comes from assembly metadata and an
 * embedded resource, read once when the type initialises.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace PdfStudioPro;

/// <summary>A newer Studio release described by the release channel.</summary>
internal sealed record StudioUpdate(Version Version, long Size, string Sha256, string Notes,
    bool ManifestAuthenticated = false)
{
    /// <summary>
    /// ParseManifest rejects an undefined Build, so ToString(3) always has three parts here: 2.4.1
    /// gives "RG-PdfPro-2.4.1-Setup-x64.exe". The same name is used for the download URL and for
    /// the temporary file.
    /// </summary>
    internal string FileName => "RG-PdfPro-" + Version.ToString(3) + "-Setup-x64.exe";
}

/// <summary>Checks and installs an authenticated Studio release.</summary>
internal sealed class StudioUpdates
{
    /// <summary>
    /// Relative names such as "latest-x64.json" are resolved against this address, so the
    /// configured value needs a trailing slash to keep its last path segment.
    /// </summary>
    internal static Uri ReleaseDirectory { get; } = new(ReadAssemblyMetadata("UpdateReleaseDirectory")
        ?? "https://updates.example/pdfpro/aggiornamenti/", UriKind.Absolute);
    internal static Version CurrentVersion { get; } = typeof(StudioUpdates).Assembly.GetName().Version!;
    /// <summary>
    /// Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode. With
    /// ResponseHeadersRead this timeout covers the time until headers arrive, and the linked tokens
    /// below bound the body reads.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// This value is used as the expected signer hash only when IsSha256 accepts it.
    /// </summary>
    private static readonly string? Publisher = ReadAssemblyMetadata("UpdateSignerSha256");
    /// <summary>
    /// This is null when the PEM resource is not embedded; manifests are then parsed unsigned.
    /// </summary>
    private static readonly string? ReleasePublicKey = ReadReleasePublicKey();
    private const long MaxSetupBytes = 512L * 1024 * 1024;

    private static string? ReadReleasePublicKey()
    {
        using Stream? resource = typeof(StudioUpdates).Assembly
            .GetManifestResourceStream("PdfStudioPro.UpdateReleasePublicKey.pem");
        if (resource is null) return null;
        using StreamReader reader = new(resource);
        return reader.ReadToEnd();
    }

    private static string? ReadAssemblyMetadata(string key) => typeof(StudioUpdates).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .SingleOrDefault(item => item.Key == key)?.Value;

    /// <summary>
    /// Updates count as configured when either a release key or a well-formed signer hash is
    /// present.
    /// </summary>
    internal static bool IsConfigured => ReleasePublicKey is not null || IsSha256(Publisher);

    /// <summary>Checks the fixed release channel and returns a newer artifact, if signed for this host.</summary>
    internal static async Task<StudioUpdate?> CheckAsync(CancellationToken cancellation)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, new Uri(ReleaseDirectory, "latest-x64.json"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using HttpResponseMessage response = await Http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        // Without a release key, a missing manifest means no update; with a key, a 404 throws like
        // any other failure status.
        if (response.StatusCode == HttpStatusCode.NotFound && ReleasePublicKey is null) return null;
        response.EnsureSuccessStatusCode();
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        // The 16 KiB buffer limit makes a larger manifest body throw instead of being read.
        await response.Content.LoadIntoBufferAsync(16 * 1024L, timeout.Token);
        byte[] data = await response.Content.ReadAsByteArrayAsync(timeout.Token);
        return ReleasePublicKey is null
            ? ParseManifest(data, CurrentVersion)
            : ParseSignedManifest(data, CurrentVersion, ReleasePublicKey);
    }

    /// <summary>
    /// The envelope is {"payload": base64, "signature": base64}. The DER-encoded ECDSA signature is
    /// checked with SHA-256 over the decoded payload bytes, and only those verified bytes are
    /// parsed as the manifest.
    /// </summary>
    internal static StudioUpdate? ParseSignedManifest(byte[] data, Version installedVersion, string publicKey)
    {
        try
        {
            using JsonDocument envelope = JsonDocument.Parse(data);
            JsonElement root = envelope.RootElement;
            if (root.ValueKind is not JsonValueKind.Object
                || !root.TryGetProperty("payload", out JsonElement payload)
                || payload.ValueKind is not JsonValueKind.String
                || !root.TryGetProperty("signature", out JsonElement signature)
                || signature.ValueKind is not JsonValueKind.String)
                throw new InvalidDataException(UiText.Get("La firma del canale aggiornamenti non è valida."));
            byte[] payloadBytes = payload.GetBytesFromBase64();
            byte[] signatureBytes = signature.GetBytesFromBase64();
            using ECDsa key = ECDsa.Create();
            key.ImportFromPem(publicKey);
            if (!key.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256,
                                DSASignatureFormat.Rfc3279DerSequence))
                throw new InvalidDataException(UiText.Get("La firma del canale aggiornamenti non è valida."));
            // The flag is set only through this copy, so an update from the unsigned path is never
            // marked authenticated.
            return ParseManifest(payloadBytes, installedVersion) is { } manifest
                ? manifest with { ManifestAuthenticated = true }
                : null;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or CryptographicException)
        {
            // Bad base64, an unreadable PEM and crypto errors all become the same
            // InvalidDataException. A JsonException from Parse is not in the filter and propagates
            // as it is.
            throw new InvalidDataException(UiText.Get("La firma del canale aggiornamenti non è valida."), ex);
        }
    }

    internal static StudioUpdate? ParseManifest(byte[] data, Version installedVersion)
    {
        using JsonDocument document = JsonDocument.Parse(data);
        JsonElement root = document.RootElement;
        if (root.ValueKind is not JsonValueKind.Object
            || !root.TryGetProperty("version", out JsonElement versionElement)
            || versionElement.ValueKind is not JsonValueKind.String
            || !Version.TryParse(versionElement.GetString(), out Version? parsed)
            || parsed.Revision != -1 || parsed.Build < 0
            || parsed.ToString(3) != versionElement.GetString()
            || !root.TryGetProperty("size", out JsonElement sizeElement)
            || sizeElement.ValueKind is not JsonValueKind.Number
            || !sizeElement.TryGetInt64(out long size) || size is < 1 or > MaxSetupBytes
            || !root.TryGetProperty("sha256", out JsonElement shaElement)
            || shaElement.ValueKind is not JsonValueKind.String
            || !IsSha256(shaElement.GetString())
            || !root.TryGetProperty("notes", out JsonElement notesElement)
            || notesElement.ValueKind is not JsonValueKind.String
            || notesElement.GetString() is not { Length: <= 2000 } notes)
            throw new InvalidDataException(UiText.Get("Le informazioni della nuova versione non sono valide."));
        Version installedReleaseLine = new(installedVersion.Major, installedVersion.Minor, installedVersion.Build);
        return parsed > installedReleaseLine
            ? new StudioUpdate(parsed, size, shaElement.GetString()!, notes)
            : null;
    }

    /// <summary>Downloads the exact setup for an authenticated manifest and returns its temporary path.</summary>
    internal static async Task<string> DownloadAsync(StudioUpdate update, CancellationToken cancellation)
    {
        // The download is refused when nothing is configured, or when a release key exists but
        // this update did not come through ParseSignedManifest.
        if (!IsConfigured || ReleasePublicKey is not null && !update.ManifestAuthenticated)
            throw new InvalidOperationException(UiText.Get("Il certificato di firma degli aggiornamenti non è configurato."));
        // Each download gets its own new folder, and FileMode.CreateNew fails rather than reuse an
        // existing file.
        string directory = Directory.CreateTempSubdirectory("rgpdfpro-update-").FullName;
        string setup = Path.Combine(directory, update.FileName);
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromMinutes(15));
            using HttpResponseMessage response = await Http.GetAsync(new Uri(ReleaseDirectory, update.FileName),
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            // A wrong Content-Length is rejected before any bytes are read; a missing length is
            // still caught by the exact-size check in CopyAndCheckAsync.
            if (response.Content.Headers.ContentLength is { } length && length != update.Size)
                throw new InvalidDataException(UiText.Get("La dimensione del setup non corrisponde alla versione pubblicata."));
            // The output stream is disposed before VerifySetup opens the file by path.
            await using (FileStream output = new(setup, FileMode.CreateNew, FileAccess.Write, FileShare.None, 80 * 1024, true))
            await using (Stream input = await response.Content.ReadAsStreamAsync(timeout.Token))
                await CopyAndCheckAsync(input, output, update, timeout.Token);
            // A null Publisher fails IsSha256, so VerifySetup falls back to requiring an
            // authenticated manifest.
            await Task.Run(() => VerifySetup(setup, update, Publisher!), cancellation);
            // The Task.Run token only stops the work from starting; this check makes a
            // cancellation during verification still discard the setup.
            cancellation.ThrowIfCancellationRequested();
            return setup;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial or rejected setup before the
            // exception is rethrown.
            Discard(setup);
            throw;
        }
    }

    /// <summary>
    /// The bytes are hashed and counted as they are copied. The end state must match exactly: the
    /// byte count must equal Size, and the hex hash must match case-insensitively, so a lowercase
    /// manifest hash matches the uppercase output of ToHexString.
    /// </summary>
    internal static async Task CopyAndCheckAsync(Stream input, Stream output, StudioUpdate update,
        CancellationToken cancellation)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[80 * 1024];
        long received = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, cancellation)) != 0)
        {
            received += read;
            // The limit is checked before writing, so no more than Size bytes ever reach the
            // output.
            if (received > update.Size)
                throw new InvalidDataException(UiText.Get("Il file del setup supera la dimensione prevista."));
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
        }
        if (received != update.Size
            || !Convert.ToHexString(hash.GetHashAndReset()).Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(UiText.Get("Il file del setup è incompleto o non corrisponde alla versione pubblicata."));
    }

    internal static void VerifySetup(string path, StudioUpdate update, string publisher)
    {
        // With a valid signer hash, SetupSignature.IsTrustedPublisher must accept the file.
        // Without one, the signed manifest, whose hash the file already matched, is the only basis
        // for accepting it.
        if (IsSha256(publisher)
            ? !SetupSignature.IsTrustedPublisher(path, publisher)
            : !update.ManifestAuthenticated)
            throw new InvalidDataException(UiText.Get("Il setup non è firmato con il certificato previsto."));
        FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
        // The product name must match, the private part must be 0, and major.minor.build must
        // equal the manifest version.
        if (version.ProductName != "RG-PdfPro" || version.FilePrivatePart != 0
            || new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart) != update.Version)
            throw new InvalidDataException(UiText.Get("La versione del setup non corrisponde all’aggiornamento."));
    }

    /// <summary>
    /// The file is deleted first, so that its folder is empty when it is deleted. IO and access
    /// errors are swallowed so that cleanup never replaces the exception being rethrown.
    /// </summary>
    internal static void Discard(string setup)
    {
        try
        {
            File.Delete(setup);
            Directory.Delete(Path.GetDirectoryName(setup)!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// This accepts exactly 64 hexadecimal characters in either case, and returns false for null.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
