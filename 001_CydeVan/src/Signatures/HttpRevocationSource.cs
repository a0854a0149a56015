/*
 * Fetches issuer certificates, OCSP responses and CRLs from the URLs listed in a certificate's
 * extensions, looking at no more than the first three URLs of each kind and skipping any that
 * don't start with "http". The Http property picks which client sends every request. Issuer
 * certificates and CRLs are fetched with GET through Get, which caches them by URL for
 * CacheDuration. OCSP requests are sent with POST and are never cached. Every body is read through
 * ReadLimited. A non-success HTTP status throws PdfException instead of moving on to the next URL.
 */
using CydeVan.IO;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;

namespace CydeVan.Signatures;

/// <summary>
/// Fetches OCSP responses and CRLs over HTTP directly from the certificate's AIA /
/// CRL-distribution-point extensions, with a small in-memory cache.
/// </summary>
public sealed class HttpRevocationSource : IRevocationSource
{
    /// <summary>
    /// Shared by every instance that has no custom client and no network options; it is created on
    /// first use with a 30-second timeout.
    /// </summary>
    private static readonly Lazy<HttpClient> PublicOnlyClient = new(() => SafeHttp.CreateClient(
        allowPrivateNetworks: false, allowedHosts: null, requestTimeout: TimeSpan.FromSeconds(30)));

    private readonly HttpClient? _custom;
    private HttpClient? _configured;
    /// <summary>
    /// Keyed by URL; the value holds the absolute UTC expiry time and the raw response bytes.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime Expires, byte[] Data)> _cache = new();

    public int MaxCacheEntries { get; set; } = 500;
    public long MaxCrlSize { get; set; } = 5 * 1024 * 1024;
    public TimeSpan CacheDuration { get; set; } = TimeSpan.FromMinutes(15);

    public HttpRevocationSource(HttpClient? httpClient = null) => _custom = httpClient;

    /// <summary>Permit fetching from private/reserved network ranges (e.g. an internal
    /// revocation host). Only appropriate for trusted documents.</summary>
    public bool AllowPrivateNetworks { get; init; }

    /// <summary>Restrict fetching to exactly these hosts (DNS names and/or IP literals)
    /// instead of any public address. Takes precedence over
    /// <see cref="AllowPrivateNetworks"/>. Only appropriate for trusted documents.</summary>
    public IReadOnlyCollection<string>? AllowedHosts { get; init; }

    private HttpClient Http
    {
        get
        {
            if (_custom is { } custom)
                return custom;
            // An empty AllowedHosts counts as unset, so the shared public-only client is used.
            if (!AllowPrivateNetworks && AllowedHosts is not { Count: > 0 })
                return PublicOnlyClient.Value;
            // Built once per instance. Both options are init-only, so a client built here cannot
            // go stale.
            return _configured ??= SafeHttp.CreateClient(AllowPrivateNetworks, AllowedHosts, TimeSpan.FromSeconds(30));
        }
    }

    public IReadOnlyList<X509Certificate2> GetIssuers(X509Certificate2 certificate)
    {
        var issuers = new List<X509Certificate2>();
        foreach (var url in RevocationInfo.GetCaIssuerUrls(certificate).Take(3))
        {
            // A case-insensitive "http" prefix admits both http and https URLs; any other scheme
            // is skipped.
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                continue;
            var data = Get(url, 1 << 20, cache: true); // issuer certs are stable
            issuers.AddRange(RevocationInfo.ParseCertificates(data));
            // Stops at the first URL that yields at least one certificate. A response that parses
            // to no certificates falls through to the next URL.
            if (issuers.Count > 0)
                break;
        }
        return issuers;
    }

    public byte[]? GetOcspResponse(X509Certificate2 certificate, X509Certificate2 issuer)
    {
        foreach (var url in RevocationInfo.GetOcspUrls(certificate).Take(3))
        {
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                continue;
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new ByteArrayContent(RevocationInfo.CreateOcspRequest(certificate, issuer)),
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/ocsp-request");

            using var response = Http.Send(request);
            if (!response.IsSuccessStatusCode)
                throw new PdfException($"OCSP responder {url} returned HTTP {(int)response.StatusCode}.");
            var data = ReadLimited(response, 1 << 20, url);
            var ocsp = OcspResponse.Parse(data);
            // Status 0 means success. Any other status throws rather than trying another
            // responder.
            if (ocsp.Status != 0)
                throw new PdfException($"OCSP responder {url} answered with status {ocsp.Status}.");
            return data;
        }
        return null;
    }

    public IReadOnlyList<byte[]> GetCrls(X509Certificate2 certificate)
    {
        foreach (var url in RevocationInfo.GetCrlUrls(certificate).Take(3))
        {
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                continue;
            var data = Get(url, MaxCrlSize, cache: true); // only on demand; CRLs are large
            // A DER CRL begins with the SEQUENCE tag 0x30, so any other first byte is treated as
            // PEM. The cache holds the bytes as received, so this conversion runs on every call.
            if (data.Length > 0 && data[0] != 0x30)
                data = PemToDer(data); // PEM-wrapped CRL
            return new[] { data };
        }
        return Array.Empty<byte[]>();
    }

    private byte[] Get(string url, long limit, bool cache)
    {
        // An expired entry is not removed here; it is overwritten once the URL has been fetched
        // again.
        if (cache && _cache.TryGetValue(url, out var entry) && entry.Expires > DateTime.UtcNow)
            return entry.Data;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Reading headers first lets ReadLimited reject an oversized Content-Length before the
        // body is buffered.
        using var response = Http.Send(request, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
            throw new PdfException($"{url} returned HTTP {(int)response.StatusCode}.");
        var data = ReadLimited(response, limit, url);

        if (cache)
        {
            // Eviction happens only when the cache is full. Expired entries are dropped first; if
            // it is still full, everything is cleared. For example, with 500 unexpired entries the
            // cache empties and then holds just this one.
            if (_cache.Count >= MaxCacheEntries)
            {
                foreach (var kv in _cache)
                    if (kv.Value.Expires <= DateTime.UtcNow)
                        _cache.TryRemove(kv.Key, out _);
                if (_cache.Count >= MaxCacheEntries)
                    _cache.Clear();
            }
            _cache[url] = (DateTime.UtcNow + CacheDuration, data);
        }
        return data;
    }

    private static byte[] ReadLimited(HttpResponseMessage response, long limit, string url)
    {
        // When the length header is absent, this comparison is false and only the streaming check
        // below applies.
        if (response.Content.Headers.ContentLength > limit)
            throw new PdfException($"{url}: response too large ({response.Content.Headers.ContentLength} bytes).");

        using var stream = response.Content.ReadAsStream();
        using var mem = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            mem.Write(buffer, 0, read);
            // Checked after each chunk, so at most limit plus one 80 KiB buffer is held before
            // throwing.
            if (mem.Length > limit)
                throw new PdfException($"{url}: response too large (more than {limit} bytes).");
        }
        return mem.ToArray();
    }

    private static byte[] PemToDer(byte[] data)
    {
        var text = System.Text.Encoding.ASCII.GetString(data);
        var begin = text.IndexOf("-----BEGIN", StringComparison.Ordinal);
        // Text without a BEGIN marker is returned unchanged.
        if (begin < 0)
            return data;
        var headerEnd = text.IndexOf('\n', begin) + 1;
        var end = text.IndexOf("-----END", headerEnd, StringComparison.Ordinal);
        // Decodes the base64 between the end of the BEGIN line and the END marker;
        // Convert.FromBase64String skips the line breaks in between.
        return Convert.FromBase64String(text[headerEnd..end]);
    }
}
