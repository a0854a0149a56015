/*
 * Keeps this application's license state on the machine. It takes the server endpoint and ECDSA
 * public key from an embedded deployment resource, or from environment and file fallbacks, and
 * calls the license server over HTTP to activate, refresh, start trials, report trial use and open
 * checkout. Signed receipt tokens are stored under a per-user data folder. Paid receipts are bound
 * to a random per-install device identifier, and trial receipts to a hash of the Windows
 * MachineGuid. The public operations that replace or delete receipt files hold receiptLock, and
 * server denials are kept in memory and in small JSON files so DisplayState can show an ended
 * phase when no receipt is usable.
 */
using System;
using System.IO;
using PdfStudioPro.Licensing;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Threading;

namespace PdfStudioPro;

sealed class StudioLicense : IDisposable
{
    /// <summary>
    /// Endpoint is the server's base URL and PublicKey is PEM text. Both come from the embedded
    /// JSON resource.
    /// </summary>
    private sealed record Deployment(string Endpoint, string PublicKey);
    private sealed record CheckoutStatus(bool Available);
    private sealed record CheckoutStart(string Plan);
    private sealed record CheckoutResponse(string Url);
    /// <summary>
    /// Body of a denial response. RecordDenial maps Error values "trial_ended" and "annual_expired"
    /// to phases, and EndsAt, when present, replaces the locally known deadline.
    /// </summary>
    private sealed record ServerDenial(string Error, DateTimeOffset? EndsAt);

    private static Deployment? ReadDeployment()
    {
        using var stream = typeof(StudioLicense).Assembly
            .GetManifestResourceStream("PdfStudioPro.LicenseDeployment.json");
        if (stream is null) return null;
        var value = JsonSerializer.Deserialize<Deployment>(stream);
        if (value is null
            || !Uri.TryCreate(value.Endpoint, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length is not 0 || uri.AbsolutePath.Contains("//", StringComparison.Ordinal)
            || uri.Query.Length is not 0 || uri.Fragment.Length is not 0)
            throw new InvalidOperationException(UiText.Get("Configurazione di distribuzione della licenza non valida."));
        // Validate the key at startup, when an error can still be reported.
        using var key = ECDsa.Create();
        // The imported key is disposed at once. Only the PEM text is kept, and ImportKey parses it
        // again for each check.
        key.ImportFromPem(value.PublicKey);
        return value;
    }

    /// <summary>
    /// Computed once when the type is initialized. An exception from ReadDeployment therefore
    /// surfaces as a TypeInitializationException on first use of the class.
    /// </summary>
    private static readonly Deployment? Embedded = ReadDeployment();
    /// <summary>
    /// Lazy, so the registry is read only when a trial path first needs the fingerprint. With the
    /// default thread-safety mode, an exception from ReadTrialMachine is cached and rethrown on
    /// every later access.
    /// </summary>
    private static readonly Lazy<string> TrialMachine = new(ReadTrialMachine);
    /// <summary>
    /// One client per instance, reused by every request and released in Dispose.
    /// </summary>
    private readonly HttpClient http = CreateClient();
    /// <summary>Serializes rotation and install transactions in this process.</summary>
    private readonly SemaphoreSlim receiptLock = new(1);
    /// <summary>
    /// Precedence is the embedded deployment, then PDFSTUDIO_LICENSE_URL, then empty. An empty
    /// value makes IsConfigured false, which DisplayState reports as the Development phase.
    /// </summary>
    private readonly string endpoint = Embedded?.Endpoint ?? Environment.GetEnvironmentVariable("PDFSTUDIO_LICENSE_URL") ?? "";
    /// <summary>
    /// Used only when there is no embedded deployment, because ImportKey prefers
    /// Embedded.PublicKey.
    /// </summary>
    private readonly string keyPath = Environment.GetEnvironmentVariable("PDFSTUDIO_LICENSE_PUBLIC_KEY")
        ?? Path.Combine(AppContext.BaseDirectory, "license-public.pem");
    /// <summary>
    /// Holds every state file: device-id, both receipt tokens, the two denial status files, the
    /// sharing preferences and temporary staging files.
    /// </summary>
    private readonly string root = Environment.GetEnvironmentVariable("PDFSTUDIO_CLIENT_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RG-Tech", "PdfStudioPro");
    /// <summary>
    /// In-memory copies of recorded denials. ReadDenial returns these before consulting disk, and
    /// ClearDenial resets them.
    /// </summary>
    private LicenseState? paidDenial;
    private LicenseState? trialDenial;
    /// <summary>
    /// Earliest time the next trial usage report may be sent. It starts at the default minimum
    /// value, so the first report is never held back.
    /// </summary>
    private DateTimeOffset nextTrialUsage;
    private string TokenPath => Path.Combine(root, "receipt.token");
    private static HttpClient CreateClient()
    {
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        client.DefaultRequestHeaders.Add("X-RG-App-Version",
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString(3));
        return client;
    }
    /// <summary>
    /// Sent with activation, refresh and trial requests. Receipts whose MajorVersion differs are
    /// refreshed or counted as not usable.
    /// </summary>
    private static int Major => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.Major;
    internal bool IsConfigured => !string.IsNullOrWhiteSpace(endpoint);
    /// <summary>
    /// True in development mode, or when either a paid or a trial receipt passes full verification.
    /// </summary>
    internal bool CanEdit => !IsConfigured || Receipt is not null;
    /// <summary>
    /// Every access reads and verifies the receipt files from disk. Nothing is cached, so a receipt
    /// rotated by another instance is seen at once.
    /// </summary>
    internal Entitlement? Receipt
    {
        get
        {
            if (!IsConfigured) return null;
            // A paid receipt is exclusive of the trial: the trial receipt is
            // read only when no valid paid one is on this machine, so a trial
            // receipt planted next to a valid paid one cannot change what is
            // displayed or worked.
            return ReadReceipt(TokenPath, DeviceId)
                ?? ReadReceipt(TrialTokenPath, () => TrialDevice);
        }
    }

    /// <summary>
    /// Holds receiptLock for the whole round trip and file install, so no refresh or trial request
    /// can replace the receipt in between.
    /// </summary>
    internal async Task<Entitlement> ActivateAsync(string code, CancellationToken cancellation)
    {
        await receiptLock.WaitAsync(cancellation);
        try { return await ActivateAsyncCore(code, cancellation); }
        finally { receiptLock.Release(); }
    }

    private async Task<Entitlement> ActivateAsyncCore(string code, CancellationToken cancellation)
    {
        // The same identifier is sent to the server and later passed to StoreResponse, so the
        // returned token must name this device.
        var device = DeviceId();
        using var result = await http.PostAsJsonAsync(Endpoint("/v1/activate"),
            new ActivationRequest(code.Trim(), device, Major, SharedDeviceDetails()), cancellation);
        // Statuses are checked in order: 422 (version not covered), then 409 (device limit), then
        // 400 or 401 (bad code). Any other non-success status becomes an HttpRequestException.
        CheckVersionEligibility(result);
        if (result.StatusCode == HttpStatusCode.Conflict)
            throw new InvalidOperationException(UiText.Get("Limite di dispositivi raggiunto."));
        if (result.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            throw new InvalidOperationException(UiText.Get("Codice non valido, scaduto o revocato."));
        result.EnsureSuccessStatusCode();
        return await StoreResponse(result, device, cancellation);
    }

    internal async Task<bool> RefreshIfNeededAsync(bool force, CancellationToken cancellation)
    {
        await receiptLock.WaitAsync(cancellation);
        try
        {
            if (!IsConfigured) return false;
            // A valid paid receipt never falls back to the trial's own
            // rotation, so a trial receipt planted on disk while a valid paid
            // one exists is not transmitted, renewed or replaced on the paid
            // receipt's behalf.
            if (await RefreshIfNeededAsyncCore(force, cancellation)) return true;
            return ReadReceipt(TokenPath, DeviceId) is null && await RefreshTrialIfNeededAsync(force, cancellation);
        }
        finally { receiptLock.Release(); }
    }

    /// <summary>
    /// Returns false without any network call when the file is missing or over 4096 bytes, or when
    /// the receipt names another device. It also returns false when, unforced, the receipt is for
    /// this major version, unexpired and issued within the last day. A receipt issued 30 hours ago
    /// fails the last test and is refreshed. Exceptions from Authenticate are not caught here.
    /// </summary>
    private async Task<bool> RefreshIfNeededAsyncCore(bool force, CancellationToken cancellation)
    {
        if (!IsConfigured || !File.Exists(TokenPath) || new FileInfo(TokenPath).Length > 4096) return false;
        var token = await File.ReadAllTextAsync(TokenPath, cancellation);
        var device = DeviceId();
        using var key = ECDsa.Create();
        ImportKey(key);
        var receipt = LicenseToken.Authenticate(token, key);
        // The device test comes before the force test, so a receipt naming another device is never
        // sent, even when a refresh is forced.
        if (receipt.Device != device || (!force && receipt.MajorVersion == Major &&
            receipt.ValidUntil > DateTimeOffset.UtcNow && receipt.IssuedAt > DateTimeOffset.UtcNow.AddDays(-1))) return false;
        using var result = await http.PostAsJsonAsync(Endpoint("/v1/refresh"),
            new RefreshRequest(token, device, Major, SharedDeviceDetails()), cancellation);
        CheckVersionEligibility(result);
        // On 401 the receipt is deleted before the denial is recorded, so DisplayState falls
        // through to the recorded denial. The state built from the old receipt supplies the
        // fallback phase and deadline.
        if (result.StatusCode == HttpStatusCode.Unauthorized)
        {
            File.Delete(TokenPath);
            var state = await RecordDenial(result, false,
                StateOf(receipt, DateTimeOffset.UtcNow), cancellation);
            throw new InvalidOperationException(state.Phase switch
            {
                LicensePhase.TrialEnded => UiText.Get("Il periodo di prova è terminato."),
                LicensePhase.AnnualEnded => UiText.Get("La licenza annuale è scaduta."),
                _ => UiText.Get("Attivazione non più valida per questo dispositivo.")
            });
        }
        result.EnsureSuccessStatusCode();
        await StoreResponse(result, device, cancellation);
        return true;
    }

    /// <summary>
    /// Asks whether the current license also covers another major version without installing
    /// anything. The refresh endpoint is called with the target major, and the returned token is
    /// only checked, then discarded. With no paid receipt, the answer depends only on whether a
    /// trial receipt's end date is still ahead.
    /// </summary>
    internal async Task<bool> CanMoveToVersionAsync(int major, CancellationToken cancellation)
    {
        await receiptLock.WaitAsync(cancellation);
        try
        {
            var current = ReadReceipt(TokenPath, DeviceId);
            if (current is null)
                return ReadReceipt(TrialTokenPath, () => TrialDevice) is { TrialEndsAt: { } trialEnd }
                    && trialEnd > DateTimeOffset.UtcNow;
            var token = await File.ReadAllTextAsync(TokenPath, cancellation);
            using var result = await http.PostAsJsonAsync(Endpoint("/v1/refresh"),
                new RefreshRequest(token, current.Device, major, SharedDeviceDetails()), cancellation);
            // 401 and 422 mean not eligible. Any other failure status throws rather than answering
            // false.
            if (result.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.UnprocessableEntity) return false;
            result.EnsureSuccessStatusCode();
            var response = await result.Content.ReadFromJsonAsync<ActivationResponse>(cancellation)
                           ?? throw new IOException(UiText.Get("Risposta della licenza non valida."));
            using var key = ECDsa.Create();
            ImportKey(key);
            // Both checks must hold: the token carries the requested major version, and it
            // verifies for this device with the same LicenseId as the installed receipt.
            return LicenseToken.Authenticate(response.Token, key).MajorVersion == major
                   && LicenseToken.Verify(response.Token, key, current.Device, major, DateTimeOffset.UtcNow).LicenseId == current.LicenseId;
        }
        finally { receiptLock.Release(); }
    }

    /// <summary>
    /// Called before any other status test, so 422 takes precedence over the caller's own mappings.
    /// </summary>
    private static void CheckVersionEligibility(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
            throw new InvalidOperationException(UiText.Get("La licenza non include questa versione di RG-PdfPro."));
    }

    /// <summary>
    /// Any non-success status or an empty body yields false. Transport exceptions propagate to the
    /// caller.
    /// </summary>
    internal async Task<bool> CheckoutAvailable(CancellationToken cancellation)
    {
        if (!IsConfigured) return false;
        using var result = await http.GetAsync(Endpoint("/v1/checkout/status"), cancellation);
        if (!result.IsSuccessStatusCode) return false;
        return (await result.Content.ReadFromJsonAsync<CheckoutStatus>(cancellation))?.Available == true;
    }

    /// <summary>
    /// The host comparison is exact, so subdomains and look-alike hosts fail. IsDefaultPort on
    /// HTTPS accepts only port 443.
    /// </summary>
    internal async Task<Uri> StartPurchase(string plan, CancellationToken cancellation)
    {
        using var result = await http.PostAsJsonAsync(Endpoint("/v1/checkout/start"),
            new CheckoutStart(plan), cancellation);
        result.EnsureSuccessStatusCode();
        var response = await result.Content.ReadFromJsonAsync<CheckoutResponse>(cancellation);
        // Open only the fixed HTTPS Stripe destination; never a URL
        // interpreted from untrusted text.
        if (!Uri.TryCreate(response?.Url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.Host != "checkout.stripe.com" ||
            uri.UserInfo.Length != 0 || !uri.IsDefaultPort)
            throw new IOException(UiText.Get("Indirizzo del checkout non valido."));
        return uri;
    }

    /// <summary>
    /// The token is verified against the device before anything touches disk. If it is invalid,
    /// Verify throws and the installed receipt is left as it was. A trial response must also carry
    /// TrialEndsAt.
    /// </summary>
    private async Task<Entitlement> StoreResponse(HttpResponseMessage result, Guid device,
        CancellationToken cancellation, bool trial = false)
    {
        var response = await result.Content.ReadFromJsonAsync<ActivationResponse>(cancellation)
            ?? throw new IOException(UiText.Get("Risposta della licenza non valida."));
        var entitlement = Verify(response.Token, device);
        if (trial && entitlement.TrialEndsAt is not { } trialEnd)
            throw new CryptographicException("Scadenza della prova mancante.");
        // Stage first: the receipt file is replaced only by the rename below,
        // so the denial status is cleared only after it succeeds.
        Directory.CreateDirectory(root);
        // The staging file sits in the same folder as its target, so File.Move replaces the
        // receipt in one rename. The finally block removes the stage only when the write or the
        // rename failed.
        var stage = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await File.WriteAllTextAsync(stage, response.Token, cancellation);
            File.Move(stage, trial ? TrialTokenPath : TokenPath, true);
            ClearDenial(trial);
        }
        finally { if (File.Exists(stage)) File.Delete(stage); }
        return entitlement;
    }

    private Uri Endpoint(string path)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var baseUri) ||
            (baseUri.Scheme != Uri.UriSchemeHttps && (baseUri.Scheme != Uri.UriSchemeHttp
                || !baseUri.IsLoopback || Embedded is not null)))
            throw new InvalidOperationException(UiText.Get("Imposta un URL HTTPS o un URL HTTP locale per il collaudo."));
        var basePath = new UriBuilder(baseUri) { Path = baseUri.AbsolutePath.TrimEnd('/') + "/" }.Uri;
        return new Uri(basePath, path.TrimStart('/'));
    }
    /// <summary>
    /// With no embedded deployment, the PEM file at keyPath is read again on every call.
    /// </summary>
    private void ImportKey(ECDsa reader) => reader.ImportFromPem(Embedded?.PublicKey ?? File.ReadAllText(keyPath));

    private Entitlement Verify(string token, Guid device)
    {
        using var key = ECDsa.Create();
        ImportKey(key);
        return LicenseToken.Verify(token, key, device, Major, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// A random identifier per data folder, not derived from hardware. Deleting root yields a new
    /// identifier, and existing paid receipts stop matching. A damaged file makes Guid.Parse throw,
    /// which the receipt readers catch as FormatException.
    /// </summary>
    private Guid DeviceId()
    {
        Directory.CreateDirectory(root);
        var file = Path.Combine(root, "device-id");
        if (File.Exists(file)) return Guid.Parse(File.ReadAllText(file));
        var value = Guid.NewGuid();
        // Exclusive creation resolves a multi-instance race on first use: the
        // file that won holds the one authoritative identifier, read by every
        // instance.
        try
        {
            // CreateNew throws when another instance created the file first. The catch then
            // returns the winner's value.
            using var created = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(created);
            writer.Write(value);
        }
        catch (IOException) when (File.Exists(file))
        {
            return Guid.Parse(File.ReadAllText(file));
        }
        return value;
    }
    /// <summary>
    /// Preferences are flags stored as the presence of a file. The "1" written into them is never
    /// read.
    /// </summary>
    private string DeviceDetailsPreference => Path.Combine(root, "share-device-details");
    private string UsagePreference => Path.Combine(root, "share-usage-statistics");
    internal bool ShareUsageStatistics => File.Exists(UsagePreference);
    internal void SetUsagePreference(bool share) => SetSharingPreference(UsagePreference, share);
    internal bool ShareDeviceDetails => File.Exists(DeviceDetailsPreference);
    internal void SetDeviceDetailsPreference(bool share) => SetSharingPreference(DeviceDetailsPreference, share);

    private void SetSharingPreference(string preference, bool share)
    {
        if (share) { Directory.CreateDirectory(root); File.WriteAllText(preference, "1"); }
        else File.Delete(preference);
    }

    /// <summary>
    /// Returns null when sharing is off, when the machine name fails the pattern (1–63 letters,
    /// digits, underscores, dots, spaces or hyphens), or on registry, IO or permission errors. A
    /// client install with major version 10 reports "11" from build 22000 on, so 22631 gives "11"
    /// and 19045 gives "10". Server installs and other versions report "altro".
    /// </summary>
    private DeviceDetails? SharedDeviceDetails()
    {
        if (!ShareDeviceDetails) return null;
        try
        {
            var name = Environment.MachineName;
            if (!Regex.IsMatch(name, @"\A[\p{L}\p{N}_. -]{1,63}\z")) return null;
            var version = Environment.OSVersion.Version;
            var generation = Equals(Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallationType", ""),
                "Client") && version.Major == 10
                ? (version.Build >= 22000 ? "11" : "10")
                : "altro";
            return new DeviceDetails(name, $"Windows {generation} ({version})");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { return null; }
    }

    /// <summary>The license state to present now, without contacting the server.</summary>
    internal LicenseState DisplayState()
    {
        if (!IsConfigured) return new(LicensePhase.Development, null);
        var now = DateTimeOffset.UtcNow;
        // ReadAuthenticated checks only the signature and device, not version or time. An expired
        // receipt can therefore still produce an ended phase below.
        var paid = ReadAuthenticated(TokenPath, DeviceId);
        var trial = ReadAuthenticated(TrialTokenPath, () => TrialDevice);
        // 1. A receipt the application would run on right now is the state to present (paid first).
        if (Usable(paid, now)) return StateOf(paid!, now);
        if (Usable(trial, now)) return StateOf(trial!, now);
        // 2. An authenticated but not currently usable paid receipt (expired or for another version) still
        //    overrides a recorded denial and the trial.
        if (paid is not null) return StateOf(paid, now);
        // 3. No paid receipt: the recorded paid denial, then the trial receipt, then the recorded trial denial.
        if (ReadDenial(false) is { } paydead) return paydead;
        if (trial is not null) return StateOf(trial, now);
        if (ReadDenial(true) is { } trialEnd) return trialEnd;
        return new(LicensePhase.FirstUse, null);
    }

    /// <summary>
    /// IssuedAt may be up to five minutes ahead of this machine's clock. ValidUntil must be
    /// strictly later than now.
    /// </summary>
    private static bool Usable(Entitlement? receipt, DateTimeOffset now) =>
        receipt is not null && receipt.MajorVersion == Major && receipt.IssuedAt <= now.AddMinutes(5)
        && receipt.ValidUntil > now;

    /// <summary>
    /// The order matters: a trial receipt whose TrialEndsAt is yesterday yields TrialEnded even if
    /// ValidUntil is still ahead. An ended annual term comes next. Any other unusable receipt
    /// yields ActivationEnded with no date.
    /// </summary>
    private static LicenseState StateOf(Entitlement receipt, DateTimeOffset now)
    {
        if (receipt.TrialEndsAt is { } trialEnd && trialEnd <= now)
            return new LicenseState(LicensePhase.TrialEnded, trialEnd);
        if (receipt.LicenseEndsAt is { } licenseEnd && licenseEnd <= now)
            return new LicenseState(LicensePhase.AnnualEnded, licenseEnd);
        if (!Usable(receipt, now)) return new(LicensePhase.ActivationEnded, null);
        return receipt.TrialEndsAt is { } end
            ? new(LicensePhase.Trial, end) : new(LicensePhase.Licensed, receipt.LicenseEndsAt);
    }

    /// <summary>
    /// Unlike ReadReceipt, this skips version and time checks. The device delegate runs only after
    /// the file has authenticated, so the registry is touched only when a receipt exists. The
    /// listed exceptions, including a failed fingerprint read, yield null.
    /// </summary>
    private Entitlement? ReadAuthenticated(string path, Func<Guid> device)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 4096) return null;
            using var key = ECDsa.Create();
            ImportKey(key);
            var receipt = LicenseToken.Authenticate(File.ReadAllText(path), key);
            return receipt.Device == device() ? receipt : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or ArgumentException
            or FormatException or JsonException or InvalidOperationException)
        { return null; }
    }

    /// The server's denial as the state to present: a trial denial as the ended trial,
    /// otherwise the ended phases the server names, with their deadlines, or what is
    /// known locally. Also recorded so that the denial is shown while no receipt is installed.
    private async Task<LicenseState> RecordDenial(HttpResponseMessage response, bool trial,
        LicenseState known, CancellationToken cancellation)
    {
        // Stays null when the body is missing, over 4096 bytes, malformed or cancelled. In that
        // case only the locally known state is used.
        ServerDenial? reply = null;
        try
        {
            // Bounded: the body comes off the network, so at most 4096 bytes are buffered before deserializing.
            await response.Content.LoadIntoBufferAsync(4096, cancellation);
            reply = await response.Content.ReadFromJsonAsync<ServerDenial>(cancellation);
        }
        catch (Exception ex)
            when (ex is HttpRequestException or IOException or JsonException or OperationCanceledException) { }
        var endsAt = reply?.EndsAt ?? known.EndsAt;
        // Example: a paid denial with "annual_expired" and no EndsAt, where known is AnnualEnded
        // with a date, keeps that date. An unrecognised error while known is Licensed gives
        // ActivationEnded with no date.
        var state = trial ? new LicenseState(LicensePhase.TrialEnded, endsAt) : reply?.Error switch
        {
            "trial_ended" => new LicenseState(LicensePhase.TrialEnded, endsAt),
            "annual_expired" => new LicenseState(LicensePhase.AnnualEnded, endsAt),
            _ => known.Phase is LicensePhase.TrialEnded or LicensePhase.AnnualEnded
                ? known : new LicenseState(LicensePhase.ActivationEnded, null)
        };
        if (trial) trialDenial = state; else paidDenial = state;
        var path = DenialPath(trial);
        // The stage sits next to the target, so the rename replaces the status file whole.
        var stage = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(stage, JsonSerializer.Serialize(state));
            File.Move(stage, path, true);
        }
        // Best effort: a failure (read-only or full disk, lost race) leaves the file as it is,
        // and the denial is still presented from memory.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally { TryRemoveStatus(stage); }
        return state;
    }

    private string DenialPath(bool trial) => Path.Combine(root, trial ? "trial-status.json" : "license-status.json");

    /// The recorded denial, if the file is intact; a file that does not decode (damaged,
    /// or with an unknown phase) is no denial.
    private LicenseState? ReadDenial(bool trial)
    {
        // A cached denial wins over the file. Otherwise the file is limited to 1024 bytes, and
        // only the three ended phases are accepted.
        if ((trial ? trialDenial : paidDenial) is { } cached) return cached;
        try
        {
            var path = DenialPath(trial);
            if (!File.Exists(path) || new FileInfo(path).Length > 1024) return null;
            var state = JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(path));
            return state.Phase is (LicensePhase.TrialEnded or LicensePhase.AnnualEnded or LicensePhase.ActivationEnded)
                ? state : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// Clears a recorded denial (in memory and on disk) when a receipt is installed.
    private void ClearDenial(bool trial)
    {
        // Called only after a receipt rename has succeeded, so a failed install keeps the recorded
        // denial.
        if (trial) trialDenial = null; else paidDenial = null;
        var path = DenialPath(trial);
        TryRemoveStatus(path);
    }

    /// <summary>
    /// Removal failures are ignored. A stale status file is still outranked in DisplayState by any
    /// usable receipt.
    /// </summary>
    private static void TryRemoveStatus(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private string TrialTokenPath => Path.Combine(root, "trial.token");
    /// The trial device is the first half of the machine fingerprint, a hash of the MachineGuid.
    private static Guid TrialDevice => Guid.ParseExact(TrialMachine.Value[..32], "N");
    /// <summary>
    /// Opens the 64-bit registry view, so a 32-bit process reads the same MachineGuid. A missing,
    /// unparsable or empty GUID throws. The GUID is hashed with a fixed prefix into 64 lowercase
    /// hex characters, and this whole string is what the trial request sends.
    /// </summary>
    private static string ReadTrialMachine()
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cryptography = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        if (!Guid.TryParse(cryptography?.GetValue("MachineGuid") as string, out var machineGuid) || machineGuid == Guid.Empty)
            throw new InvalidOperationException(UiText.Get("Impossibile identificare questo PC per la prova."));
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("it.rgtech.rgpdfpro.trial.v1:" + machineGuid.ToString("N")))).ToLowerInvariant();
    }

    /// Reports a document opened on the trial, in the background; expected failures are ignored.
    internal async Task RecordTrialDocumentOpenAsync()
    {
        // At most one report a day while reporting is on, and a failed attempt is retried after
        // fifteen minutes. With reporting off, the endpoint is not used at all.
        if (!IsConfigured || !ShareUsageStatistics || DateTimeOffset.UtcNow < nextTrialUsage
            || Receipt?.TrialEndsAt is null) return;
        // Set before the attempt, so a failure or exception holds the next try back for 15
        // minutes.
        nextTrialUsage = DateTimeOffset.UtcNow.AddMinutes(15);
        try
        {
            await receiptLock.WaitAsync();
            try
            {
                // Re-read the opt-out and the receipt under the lock, after any concurrent rotation completed.
                if (!ShareUsageStatistics || Receipt?.TrialEndsAt is null) return;
                // The trial token goes in the document-use slot. The server's response is
                // installed as a new trial receipt, which rotates it.
                await RequestTrialAsync(CancellationToken.None, await File.ReadAllTextAsync(TrialTokenPath), null);
                nextTrialUsage = DateTimeOffset.UtcNow.AddDays(1);
            }
            finally { receiptLock.Release(); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or HttpRequestException or CryptographicException or JsonException or OperationCanceledException) { }
    }
    /// <summary>
    /// Requests a trial under receiptLock. Its success, 410 and unavailable-service paths are those
    /// of RequestTrialAsync.
    /// </summary>
    internal async Task<Entitlement> StartTrialAsync(CancellationToken cancellation)
    {
        await receiptLock.WaitAsync(cancellation);
        try
        {
            if (!IsConfigured)
                throw new InvalidOperationException(UiText.Get("Prova online non configurata."));
            return await RequestTrialAsync(cancellation);
        }
        finally { receiptLock.Release(); }
    }

    /// <summary>
    /// A trial without an end date, or one already ended, returns false with no network call.
    /// Otherwise the refresh rules match the paid path, using TrialDevice in place of DeviceId.
    /// </summary>
    private async Task<bool> RefreshTrialIfNeededAsync(bool force, CancellationToken cancellation)
    {
        if (!File.Exists(TrialTokenPath) || new FileInfo(TrialTokenPath).Length > 4096) return false;
        using var key = ECDsa.Create();
        ImportKey(key);
        var token = await File.ReadAllTextAsync(TrialTokenPath, cancellation);
        var receipt = LicenseToken.Authenticate(token, key);
        if (receipt.TrialEndsAt is not { } end || end <= DateTimeOffset.UtcNow) return false;
        if (receipt.Device != TrialDevice || (!force && receipt.MajorVersion == Major && receipt.ValidUntil > DateTimeOffset.UtcNow &&
            receipt.IssuedAt > DateTimeOffset.UtcNow.AddDays(-1))) return false;
        // The current token is sent in the opt-out slot only when usage sharing is off.
        await RequestTrialAsync(cancellation, null, ShareUsageStatistics ? null : token);
        return true;
    }

    /// <summary>
    /// On 410 the trial file is deleted and a trial denial is recorded before the exception is
    /// thrown. 404 and 503 map to an unavailable service. Other failure statuses throw from
    /// EnsureSuccessStatusCode, and success installs the token as the trial receipt.
    /// </summary>
    private async Task<Entitlement> RequestTrialAsync(CancellationToken cancellation,
        string? documentUseReceipt = null, string? optOutReceipt = null)
    {
        var request = new PublicTrialRequest(TrialMachine.Value, Major, SharedDeviceDetails(),
            documentUseReceipt, ShareUsageStatistics, optOutReceipt);
        using var response = await http.PostAsJsonAsync(Endpoint("/v1/trial"), request, cancellation);
        if (response.StatusCode == HttpStatusCode.Gone)
        {
            // The recorded receipt's own deadline is the one to present.
            var endsAt = ReadAuthenticated(TrialTokenPath, () => TrialDevice)?.TrialEndsAt;
            // This receipt is past its deadline yet still on disk: drop it, so the server no longer has to
            // reject a receipt that was never going to become usable again.
            if (File.Exists(TrialTokenPath)) File.Delete(TrialTokenPath);
            await RecordDenial(response, true, new LicenseState(LicensePhase.TrialEnded, endsAt), cancellation);
            throw new InvalidOperationException(UiText.Get("I 14 giorni di prova su questo PC sono terminati."));
        }
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable)
            throw new InvalidOperationException(UiText.Get("Il servizio della prova online non è disponibile."));
        response.EnsureSuccessStatusCode();
        return await StoreResponse(response, TrialDevice, cancellation, trial: true);
    }

    /// <summary>
    /// Performs full verification against the current device, major version and time. Any of the
    /// listed exceptions yields null, so Receipt never throws for these.
    /// </summary>
    private Entitlement? ReadReceipt(string path, Func<Guid> device)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 4096) return null; // bound IO/CPU before Base64/JSON parsing
            return Verify(File.ReadAllText(path), device());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
            or ArgumentException or FormatException or JsonException or InvalidOperationException) { return null; }
    }
    /// <summary>
    /// Releases only the HttpClient.
    /// </summary>
    public void Dispose() => http.Dispose();
}
