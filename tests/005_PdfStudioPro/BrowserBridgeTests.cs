/*
 * Sends BrowserBridge.ReadRequest an openPdf request, framed as a 4-byte little-endian length
 * followed by UTF-8 JSON, and checks which paths and origins it accepts. Each test instance gets
 * its own temporary folder, which Dispose deletes.
 */
using System.Buffers.Binary;
using System.Text.Json;
using PdfStudioPro;
using Xunit;

namespace Tests.StudioPro;

public sealed class BrowserBridgeTests : IDisposable
{
    const string Origin = "chrome-extension://allowed/";
    readonly string folder = Directory.CreateTempSubdirectory("bridge-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    static Task<(string? Path, string? Error)> Send(string path, string origin = Origin)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new { action = "openPdf", path });
        byte[] frame = new byte[4 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, json.Length);
        json.CopyTo(frame, 4);
        return BrowserBridge.ReadRequest(new MemoryStream(frame), origin);
    }

    [Fact]
    public async Task OnlyAnExistingPdfFromARegisteredExtensionIsOpened()
    {
        // The installer puts this manifest beside the executable.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "BrowserHost.json"), $$"""{"allowed_origins": ["{{Origin}}"]}""");
        string pdf = Path.Combine(folder, "download.pdf"), text = Path.Combine(folder, "page.pdf");
        File.WriteAllText(pdf, "%PDF-1.7 downloaded");
        File.WriteAllText(text, "<html>not a pdf</html>");

        // Only an absolute path to an existing PDF passes. A bare name, a missing file, HTML saved
        // under .pdf and an unlisted origin each get their own error.
        Assert.Equal((pdf, null), await Send(pdf));
        Assert.Equal((null, "Scegli un file PDF scaricato."), await Send("download.pdf"));
        Assert.Equal((null, "Il file scaricato o il collegamento con RG-PdfPro non è disponibile."), await Send(Path.Combine(folder, "missing.pdf")));
        Assert.Equal((null, "Il file scaricato non è un PDF. Scarica l’allegato dal sito e apri l’ultimo PDF scaricato."), await Send(text));
        Assert.Equal((null, "Questa estensione non è registrata per RG-PdfPro."), await Send(pdf, "chrome-extension://other/"));
    }
}
