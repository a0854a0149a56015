/*
 * Checks SupportClient end to end: ParseEndpoint accepts https, and plain http only to a loopback
 * address. SubmitAsync posts a JSON body to a local HttpListener, and the status code sent back
 * decides the reply: null for 202, and an Italian retry text for 429.
 */
using System.Net;
using System.Net.Sockets;
using PdfStudioPro;
using Xunit;

namespace Tests.StudioPro;

public class SupportClientTests
{
    [Fact]
    public async Task HttpsOrLoopbackHttpIsTakenAndA202IsDeliveredWhileA429AsksToRetry()
    {
        Assert.NotNull(SupportClient.ParseEndpoint("https://support.example/messages"));
        Assert.NotNull(SupportClient.ParseEndpoint("http://127.0.0.1:8080/messages"));
        Assert.Null(SupportClient.ParseEndpoint("http://support.example/messages"));

        // Port 0 lets the system pick a free port, and the probe is stopped at once so
        // HttpListener can bind that same port through its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/support/";
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        var endpoint = SupportClient.ParseEndpoint(address)!;
        var message = new SupportClient.Request(Guid.NewGuid(), "Il PDF non si apre", null, "a@b.it", "1.0.0");

        async Task<(string Body, string? Reply)> Answer(HttpStatusCode status)
        {
            // The submission starts before GetContextAsync so that a request is already waiting.
            // Its reply is awaited only after the response is closed, because that reply comes
            // from the status written here.
            var submitted = SupportClient.SubmitAsync(endpoint, message);
            var context = await listener.GetContextAsync();
            string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            context.Response.StatusCode = (int)status;
            context.Response.Close();
            return (body, await submitted);
        }

        var accepted = await Answer(HttpStatusCode.Accepted);
        Assert.Contains("\"message\":\"Il PDF non si apre\"", accepted.Body);
        Assert.Null(accepted.Reply);
        Assert.Equal("Ci sono troppe richieste in questo momento. Attendi un minuto e riprova.", (await Answer(HttpStatusCode.TooManyRequests)).Reply);
    }
}
