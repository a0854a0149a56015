/*
 * Acts as a browser-extension host that reads one length-prefixed JSON request from standard
 * input, checks it, and relaunches this executable on the requested PDF. ReadRequest first checks
 * the caller's origin against "allowed_origins" in BrowserHost.json beside the executable. It then
 * reads the request and checks the file, returning either a path or an error message, never both.
 * RunAsync starts the child process on that path and always writes a length-prefixed JSON reply
 * with "ok" and "error".
 */
#pragma warning disable CA1416
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PdfStudioPro;

internal static class BrowserBridge
{
    /// <summary>
    /// Returns 0 only when the request was valid, the process started and the reply was written;
    /// otherwise it returns 1.
    /// </summary>
    internal static async Task<int> RunAsync(string origin)
    {
        var input = Console.OpenStandardInput();
        var output = Console.OpenStandardOutput();
        (var path, var error) = await ReadRequest(input, origin);
        if (path is not null)
            try
            {
                // The path is the only argument. Disposing the Process object releases the handle
                // without stopping the child.
                var start = new ProcessStartInfo(Environment.ProcessPath!)
                {
                    UseShellExecute = false,
                    WorkingDirectory = AppContext.BaseDirectory
                };
                start.ArgumentList.Add(path);
                using var process = Process.Start(start) ?? throw new IOException(UiText.Get("Avvio non riuscito."));
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                (path, error) = (null, "Impossibile avviare RG-PdfPro.");
            }
        // The reply goes out on failure too, so the extension gets an answer. On success "error"
        // is serialized as null.
        var body = JsonSerializer.SerializeToUtf8Bytes(new { ok = path is not null, error });
        var size = new byte[4];
        // The framing matches ReadRequest: a 4-byte little-endian length, then UTF-8 JSON.
        BinaryPrimitives.WriteInt32LittleEndian(size, body.Length);
        try
        {
            await output.WriteAsync(size);
            await output.WriteAsync(body);
            await output.FlushAsync();
        }
        catch (IOException)
        {
            return 1;
        }
        return path is null ? 1 : 0;
    }

    internal static async Task<(string? Path, string? Error)> ReadRequest(Stream input, string origin)
    {
        try
        {
            // A missing manifest or missing "allowed_origins" key throws, and the catch below
            // turns that into the generic error.
            using var manifest = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "BrowserHost.json")));
            var registered = manifest.RootElement.GetProperty("allowed_origins");
            if (!registered.EnumerateArray().Any(item => item.GetString() == origin))
                return (null, "Questa estensione non è registrata per RG-PdfPro.");
            // One 8-second budget covers both reads, and running out cancels with
            // OperationCanceledException.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var header = new byte[4];
            await input.ReadExactlyAsync(header, timeout.Token);
            var length = BinaryPrimitives.ReadInt32LittleEndian(header);
            // A negative length from a set high bit is rejected here, before any allocation.
            if (length is < 2 or > 64000) return (null, "Richiesta del browser non valida.");
            var bytes = new byte[length];
            await input.ReadExactlyAsync(bytes, timeout.Token);
            using var document = JsonDocument.Parse(bytes);
            var request = document.RootElement;
            if (!request.TryGetProperty("action", out var action) || action.GetString() != "openPdf" ||
                !request.TryGetProperty("path", out var pathElement))
                return (null, "Scegli un file PDF scaricato.");
            var path = pathElement.GetString();
            if (path is null || !Path.IsPathFullyQualified(path) ||
                !Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                return (null, "Scegli un file PDF scaricato.");
            using var stream = File.OpenRead(path);
            // 268,435,456 bytes is 256 × 1024 × 1024, or 256 MiB.
            if (stream.Length is < 6 or > 268_435_456L) return (null, "Dimensione del PDF non supportata.");
            var first = new byte[Math.Min((int)stream.Length, 1024)];
            stream.ReadExactly(first);
            // "%PDF-" may appear anywhere in the first 1024 bytes, not only at offset 0. A
            // 500-byte file is scanned whole.
            return first.AsSpan().IndexOf("%PDF-"u8) >= 0
                ? (path, null)
                : (null, "Il file scaricato non è un PDF. Scarica l’allegato dal sito e apri l’ultimo PDF scaricato.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or
            InvalidOperationException or ArgumentException or KeyNotFoundException or OperationCanceledException)
        {
            return (null, "Il file scaricato o il collegamento con RG-PdfPro non è disponibile.");
        }
    }
}
