/*
 * Resolves a support endpoint from an environment variable or from a text file beside the
 * executable, and posts a Request record to it as JSON. Only HTTPS, or HTTP to a loopback host, is
 * accepted, with no user info or fragment. SubmitAsync returns null only on 202 Accepted;
 * otherwise it returns a message for the user to retry by hand.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;

namespace PdfStudioPro;

/// <summary>Submits support messages to the private support endpoint.</summary>
internal static class SupportClient
{
    /// <summary>
    /// Redirects are not followed, and the 18-second timeout covers the whole post.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(18)
    };

    /// <summary>The configured HTTPS support endpoint, if present and valid.</summary>
    internal static Uri? ReadEndpoint()
    {
        // The environment variable takes precedence; the companion file is read only when the
        // variable is unset or blank.
        string? configured = Environment.GetEnvironmentVariable("RGPDFPRO_SUPPORT_URL");
        if (string.IsNullOrWhiteSpace(configured))
        {
            string companion = Path.Combine(AppContext.BaseDirectory, "SupportEndpoint.txt");
            if (File.Exists(companion)) configured = File.ReadAllText(companion);
        }
        return ParseEndpoint(configured);
    }

    /// <summary>
    /// The value is trimmed first. Plain HTTP to a remote host returns null, while HTTP to a
    /// loopback address is allowed.
    /// </summary>
    internal static Uri? ParseEndpoint(string? value) =>
        Uri.TryCreate(value?.Trim(), UriKind.Absolute, out Uri? uri)
        && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Fragment)
        && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            ? uri
            : null;

    /// <summary>Returns null after acceptance; otherwise a safe message for a manual retry.</summary>
    internal static async Task<string?> SubmitAsync(Uri endpoint, Request message)
    {
        try
        {
            using HttpResponseMessage response = await Client.PostAsJsonAsync(endpoint, message);
            // Only 202 counts as accepted; a 200 or 201 falls through to the generic unreachable
            // message.
            if (response.StatusCode == HttpStatusCode.Accepted) return null;
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return "Ci sono troppe richieste in questo momento. Attendi un minuto e riprova.";
            if (response.StatusCode == HttpStatusCode.BadRequest)
                return "Controlla il messaggio e la lunghezza dei recapiti.";
            return "L’assistenza non è raggiungibile in questo momento. Puoi riprovare.";
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // A timeout surfaces as an OperationCanceledException and is caught here. Other
            // exceptions, such as serialization errors, propagate.
            return "Invio non confermato. Controlla la connessione e riprova.";
        }
    }

    /// <summary>
    /// PostAsJsonAsync uses the web JSON defaults, so these properties are sent with camel-case
    /// names.
    /// </summary>
    internal record Request(Guid Id, string Message, string? Name, string? Contact, string Version);
}
