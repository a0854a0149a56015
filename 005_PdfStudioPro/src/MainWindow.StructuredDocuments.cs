/*
 * Opens XML files and signed P7M envelopes into structured tabs. It shows their content as source
 * text, as tree text, or as invoice HTML in an embedded WebView2, and it checks envelope
 * signatures in the background. It also saves and loads personal stamps as JSON files.
 * OpenStructuredAsync parses the file on a worker thread with ReadStructured. It then either hands
 * an enveloped PDF to the PDF viewer or adds a structured tab and calls PresentStructuredTab.
 * PresentStructuredTab, ShowInvoiceAsync and the browser handlers share presentedTab,
 * presentedMode, invoiceUri, invoiceHtml and invoiceReady. Because of this, only the most recently
 * generated invoice URI is ever served. UpdateStructuredNotice rebuilds the banner and buttons
 * from that state after each change.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Web.WebView2.Core;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using CydeVan;
using OpenCvSharp;
using DrawingPoint = System.Drawing.Point;
using WpfPoint = System.Windows.Point;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace PdfStudioPro;

public partial class MainWindow
{
    /// <summary>
    /// Returns an empty array when StampDirectory does not exist. Otherwise it deserializes each
    /// *.json file there as a PersonalStamp and keeps it only if it has a non-empty name and PNG, a
    /// finite positive width and height, and a finite angle. The result is sorted by name, ignoring
    /// case, under the current culture.
    /// </summary>
    private static StampMenuEntry[] ReadPersonalStamps()
    {
        if (!Directory.Exists(StampDirectory))
            return [];
        var items = new List<StampMenuEntry>();
        // The try wraps one file at a time, so an unreadable or malformed JSON file drops only
        // that stamp. Exceptions other than JsonException and IOException still propagate.
        foreach (var path in Directory.EnumerateFiles(StampDirectory, "*.json"))
            try
            {
                using var file = File.OpenRead(path);
                if (JsonSerializer.Deserialize<PersonalStamp>(file) is { Name.Length: > 0, Png.Length: > 0 } stamp
                    && double.IsFinite(stamp.Width)
                    && stamp.Width > 0
                    && double.IsFinite(stamp.Height)
                    && stamp.Height > 0
                    && double.IsFinite(stamp.Angle))
                    items.Add(new(stamp, ReadStampPreview(stamp.Png)));
            }
            catch (Exception ex) when (ex is JsonException or IOException) { }
        return items.OrderBy(item => item.Stamp.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Stores the current image draft as a named stamp. It needs both an open image and a
    /// draftImageReplacement bitmap, and it asks for a name that is 1 to 80 characters after
    /// trimming. On success the draft closes.
    /// </summary>
    private async Task RememberStamp()
    {
        if (image is not { } sourceImage || draftImageReplacement is not { } bitmap)
            return;
        var dialog = new StudioDialog(
            this,
            "Memorizza timbro",
            "",
            [("Nome del timbro", "")],
            false,
            primary: "Memorizza timbro",
            validate: values =>
            {
                var value = values[0].Trim();
                return value.Length is >= 1 and <= 80 ? null : "Inserisci un nome da 1 a 80 caratteri.";
            });
        if (dialog.ShowDialog() != true)
            return;
        var name = dialog.Values[0].Trim();
        // A frozen BitmapSource can be read from the worker thread used below. An unfrozen one
        // stays bound to the thread that created it.
        if (!bitmap.IsFrozen)
            bitmap = (BitmapSource)bitmap.GetAsFrozen();
        // draftBounds is scaled by the image size. For example, a bound width of 0.25 on an image
        // 800 wide stores a width of 200.
        double width = draftBounds.Width * sourceImage.Width;
        double height = draftBounds.Height * sourceImage.Height;
        // Size and angle are copied into locals so that the worker thread reads no window fields.
        double angle = draftImageAngle;
        await Run(UiText.Get("Memorizzazione del timbro…"), async token =>
        {
            await Task.Run(() =>
            {
                Directory.CreateDirectory(StampDirectory);
                // One GUID names both the temporary PNG and the final JSON file.
                // FileMode.CreateNew throws rather than overwrite an existing file with the same
                // name.
                var id = Guid.NewGuid().ToString("N");
                var temporaryPath = Path.Combine(StampDirectory, $"{id}.new");
                using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    new PngBitmapEncoder { Interlace = PngInterlaceOption.Off, Frames = { BitmapFrame.Create(bitmap) } }.Save(stream);
                // The encoded PNG is read back into memory and its temporary file removed. The
                // bytes are then embedded in the JSON, where System.Text.Json writes a byte array
                // as Base64.
                var bytes = File.ReadAllBytes(temporaryPath);
                File.Delete(temporaryPath);
                var stamp = new PersonalStamp
                {
                    Version = 1,
                    Name = name,
                    CreatedUtc = DateTimeOffset.UtcNow,
                    Width = width,
                    Height = height,
                    Angle = angle,
                    Png = bytes
                };
                using var file = new FileStream(Path.Combine(StampDirectory, id + ".json"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                JsonSerializer.Serialize(file, stamp, new JsonSerializerOptions { WriteIndented = true });
            }, token);
            // The stamp is stored; its draft closes and the stamp menu lists it from now on.
            CloseImageDraft();
            // This line runs only after the worker finished. An exception thrown inside Task.Run
            // propagates from the await and skips both CloseImageDraft and the status update.
            Status.Text = UiText.Get("Timbro memorizzato.");
        }, false);
    }

    /// <summary>
    /// Printing needs parsed XML. The text views (Source and Tree) can always print; the browser
    /// views can print only once NavigationCompleted has set invoiceReady.
    /// </summary>
    private bool CanPrintStructured
    {
        get
        {
            if (activeTab?.Structured?.Xml == null)
                return false;
            var mode = activeTab.Structured.Mode;
            return mode is StructuredMode.Source or StructuredMode.Tree || invoiceReady;
        }
    }

    /// <summary>
    /// Localizes the labels of the structured-document controls through UiText.Get.
    /// </summary>
    private void InitializeStructuredControls()
    {
        FileOpenXmlLabel.Text = UiText.Get("Apri file XML…");
        FileOpenP7mLabel.Text = UiText.Get("Apri file P7M…");
        OfficialViewButton.Content = UiText.Get("Vista ministeriale");
        CompactViewButton.Content = UiText.Get("Vista compatta");
        TreeViewButton.Content = UiText.Get("Vista ad albero");
        SourceViewButton.Content = UiText.Get("Sorgente XML");
        EnvelopeVerifyButton.Content = UiText.Get("Vedi firme");
        InvoicePdfButton.Content = UiText.Get("Salva copia PDF…");
        StructuredBadge.ToolTip = UiText.Get("Mostra o riduci i dettagli del formato originale");
    }

    private async void OpenXml(object? sender, RoutedEventArgs e)
        => await OpenStructuredPicker(".xml");

    private async void OpenP7m(object? sender, RoutedEventArgs e)
        => await OpenStructuredPicker(".p7m");

    /// <summary>
    /// Ignored while an operation or a draft is in progress. The extension chooses the dialog title
    /// and filter, and the chosen file goes through OpenFileAsync instead of being opened here
    /// directly.
    /// </summary>
    private async Task OpenStructuredPicker(string extension)
    {
        if (operation != null || DraftInProgress)
            return;
        bool xml = extension == ".xml";
        var dialog = new OpenFileDialog
        {
            Title = UiText.Get(xml ? "Apri file XML…" : "Apri file P7M…"),
            Filter = xml ? "XML (*.xml)|*.xml" : "P7M (*.p7m)|*.p7m"
        };
        if (dialog.ShowDialog(this) == true)
            await OpenFileAsync(dialog.FileName);
    }

    /// <summary>
    /// Nothing happens while another operation or draft is in progress. If SelectOpenDocument
    /// reports the path as already open, only the status text changes.
    /// </summary>
    private async Task OpenStructuredAsync(string fileName, bool signed)
    {
        if (operation != null || DraftInProgress)
            return;
        var absolutePath = Path.GetFullPath(fileName);
        if (SelectOpenDocument(absolutePath))
        {
            Status.Text = UiText.Get("Documento già aperto.");
            return;
        }
        string heading = UiText.Get(signed ? "Apertura della busta firmata…" : "Lettura del documento XML…");
        // These two fields put UpdateStructuredNotice into its opening state, which shows the
        // heading and an XML or P7M badge. The finally block clears the state even when reading
        // fails or is cancelled.
        structuredOpening = heading;
        openingEnvelope = signed;
        try
        {
        await Run(heading, async token =>
        {
            var name = Path.GetFileName(absolutePath);
            // Reading and parsing run off the UI thread. The cancellation check that follows stops
            // a cancelled open before any tab is created.
            var structured = await Task.Run(() => ReadStructured(absolutePath, name, signed), token);
            token.ThrowIfCancellationRequested();
            // A PDF inside an envelope goes to the PDF viewer. If the user cancels the password
            // prompt, OpenEnvelopedPdf returns false and no verification or status follows.
            if (structured is { ContentType: "PDF", Envelope: { } envelope })
            {
                if (!await OpenEnvelopedPdf(absolutePath, name, structured, envelope))
                    return;
            }
            else
            {
                // The outgoing tab is captured and refreshed before activeTab is replaced. The PDF
                // view is then cleared because a structured tab carries no PDF.
                CaptureDocument();
                activeTab?.Refresh(false);
                activeTab = new()
                {
                    Name = name,
                    Path = absolutePath,
                    Structured = structured
                };
                documents.Add(activeTab);
                ClearPdfView();
                PresentStructuredTab();
            }
            // Verification is started but not awaited, so the document appears at once.
            // VerifyEnvelopeAsync refreshes the notice when the checks finish.
            if (structured.Envelope != null)
                _ = VerifyEnvelopeAsync(structured);
            Status.Text = UiText.Get(signed ? "Busta firmata P7M aperta." : "Documento XML aperto.");
        }, false);
        }
        finally
        {
            structuredOpening = null;
            // The controls are refreshed only if the window is still open.
            if (!closed) UpdateControls();
        }
    }

    /// <summary>
    /// The limits are 24 MiB for plain XML and 128 MiB for envelopes. Both are below int.MaxValue,
    /// so the (int) cast in ReadStructured cannot overflow after the size check.
    /// </summary>
    private const long XmlMaximumBytes = 24L * 1024 * 1024;
    private const long SignedEnvelopeMaximumBytes = 128L * 1024 * 1024;

    /// <summary>
    /// Returns a StructuredTab built from parsed XML, an envelope and a content type. A plain XML
    /// file is parsed directly, and its parse errors propagate to the caller. A signed file is
    /// decoded first, and its inner content is then classified from its name and its first bytes.
    /// </summary>
    private static StructuredTab ReadStructured(string fullPath, string name, bool signed)
    {
        using var file = File.OpenRead(fullPath);
        long limit = signed ? SignedEnvelopeMaximumBytes : XmlMaximumBytes;
        if (file.Length > limit)
            throw new InvalidDataException(UiText.Get("Il file supera il limite di apertura previsto per questo formato."));
        var bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        if (!signed)
            return new(StructuredXml.Read(bytes), null, "XML");

        var envelope = SignedEnvelope.Read(bytes, name);
        var extension = Path.GetExtension(envelope.Name).ToLowerInvariant();
        // The header is at most the first 1024 bytes of the content, and fewer when the content is
        // shorter.
        var header = envelope.Content.AsSpan(0, Math.Min(envelope.Content.Length, 1024));
        // Content is a PDF if it starts with "%PDF-". It is also a PDF if the inner name ends in
        // .pdf and the marker appears anywhere in the header. For example, "a.pdf" with three junk
        // bytes before the marker counts as a PDF, while "a.bin" with the same bytes does not.
        if (header.StartsWith("%PDF-"u8) || (extension == ".pdf" && header.IndexOf("%PDF-"u8) >= 0))
            return new(null, envelope, "PDF");
        // A .xml name is always tried, whatever its size. Other content is tried only if it is
        // within 24 MiB and looks like XML. An XmlException keeps the "XML" type with no parsed
        // XML, so the tab offers only extraction. Content that matches nothing gets a null type.
        if (extension == ".xml" || (envelope.Content.Length <= XmlMaximumBytes && LooksLikeXml(header)))
        {
            try { return new(StructuredXml.Read(envelope.Content), envelope, "XML"); }
            catch (System.Xml.XmlException) { return new(null, envelope, "XML"); }
        }
        return new(null, envelope, null);
    }

    /// <summary>
    /// Skips a UTF-8 BOM and accepts either UTF-16 BOM. Otherwise the first byte that is not a tab,
    /// LF, CR or space must be '&lt;'. For example, "\r\n  &lt;?xml" returns true, "  {" returns
    /// false, and empty or all-whitespace input returns false.
    /// </summary>
    private static bool LooksLikeXml(ReadOnlySpan<byte> bytes)
    {
        if (bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            bytes = bytes[3..];
        if (bytes.StartsWith(new byte[] { 0xFE, 0xFF }) || bytes.StartsWith(new byte[] { 0xFF, 0xFE }))
            return true;
        foreach (byte value in bytes)
        {
            if (value is 9 or 10 or 13 or 32)
                continue;
            return value == (byte)'<';
        }
        return false;
    }

    /// <summary>
    /// Writes the enveloped PDF to a new working file and inspects it. On PdfPasswordException it
    /// asks for a password once and inspects again. A failure on that second attempt reaches the
    /// outer catch, which deletes the working file and rethrows. Cancelling the prompt deletes the
    /// file and returns false.
    /// </summary>
    private async Task<bool> OpenEnvelopedPdf(string path, string name, StructuredTab structured, SignedEnvelope envelope)
    {
        string working = work.NewPath(".pdf");
        try
        {
            await File.WriteAllBytesAsync(working, envelope.Content);
            string? secret = null;
            PdfEngine.Info info;
            try
            {
                info = await Task.Run(() => PdfEngine.Inspect(working));
            }
            catch (PdfPasswordException)
            {
                var dialog = new StudioDialog(this, UiText.Get("PDF protetto"),
                    UiText.Get("Inserisci la password di apertura."),
                    [("Password", "")], true);
                if (dialog.ShowDialog() != true)
                {
                    TryDelete(working);
                    Status.Text = UiText.Get("Apertura annullata.");
                    return false;
                }
                secret = dialog.Values[0];
                info = await Task.Run(() => PdfEngine.Inspect(working, secret));
            }
            Start(new(working, info, 0), name, secret, true, structured);
            // After Start, filePath is set to the original .p7m path rather than the working copy.
            // Only then does CaptureDocument run.
            filePath = path;
            CaptureDocument();
            return true;
        }
        catch
        {
            TryDelete(working);
            throw;
        }
    }

    /// <summary>
    /// The idle flag is what callers pass as "no operation and no draft". While structuredOpening
    /// is set, the notice shows the heading and badge only and hides every view and envelope
    /// button. The viewer area is visible only when the tab has structured content and no PDF is
    /// current.
    /// </summary>
    private void UpdateStructuredNotice(bool idle)
    {
        var item = activeTab?.Structured;
        FileOpenXmlButton.IsEnabled = FileOpenP7mButton.IsEnabled = idle;
        bool opening = structuredOpening != null;
        StructuredNotice.Visibility = Vis(opening || item != null);
        StructuredBadge.Content = opening ? (openingEnvelope ? "P7M" : "XML") : item?.Envelope == null ? "XML" : "P7M";
        StructuredBadge.IsEnabled = !opening && item != null;
        StructuredDetails.Visibility = Vis(opening || item?.Folded != true);
        StructuredViewer.Visibility = Vis(item != null && Current == null);
        bool xml = !opening && item?.Xml != null;
        bool compact = item?.Xml?.Compact != null;
        // The official and compact views are offered only for XML recognized as an invoice, which
        // means Compact is non-null. The official view also needs its own HTML, and the tooltip
        // explains when that HTML is missing.
        OfficialViewButton.Visibility = CompactViewButton.Visibility = Vis(xml && compact);
        // Once the WebView2 browser has failed, invoiceUnavailable keeps both browser views
        // disabled.
        OfficialViewButton.IsEnabled = idle && !invoiceUnavailable && item?.Mode != StructuredMode.Official;
        OfficialViewButton.IsEnabled &= item?.Xml?.Official != null;
        OfficialViewButton.ToolTip = item?.Xml?.Official == null ? UiText.Get("Foglio ministeriale non disponibile. Riapri la fattura quando hai una connessione.") : null;
        CompactViewButton.IsEnabled = idle && !invoiceUnavailable && item?.Mode != StructuredMode.Compact;
        TreeViewButton.Visibility = SourceViewButton.Visibility = Vis(xml);
        TreeViewButton.IsEnabled = idle && item?.Mode != StructuredMode.Tree;
        SourceViewButton.IsEnabled = idle && item?.Mode != StructuredMode.Source;
        EnvelopeVerifyButton.Visibility = EnvelopeExtractButton.Visibility = Vis(!opening && item?.Envelope != null);
        EnvelopeVerifyButton.IsEnabled = EnvelopeExtractButton.IsEnabled = idle;
        EnvelopeExtractButton.Content = UiText.Get(item?.ContentType switch { "PDF" => "Estrai PDF…", "XML" => "Estrai XML…", _ => "Estrai documento…" });
        InvoicePdfButton.Visibility = Vis(xml && compact && item?.Mode is StructuredMode.Official or StructuredMode.Compact);
        InvoicePdfButton.IsEnabled = idle && invoiceReady;
        if (opening)
        {
            StructuredTitle.Text = structuredOpening;
            return;
        }
        if (item?.Envelope != null)
        {
            string content = item.ContentType switch { "PDF" => UiText.Get("PDF visualizzato"), "XML" => compact && item.Mode == StructuredMode.Official ? UiText.Get("Fattura XML in vista ministeriale") : compact ? UiText.Get("Fattura XML riconosciuta") : UiText.Get("Documento XML riconosciuto"), _ => UiText.Get("Contenuto estratto dalla busta") };
            // Any check with Integrity false shows "not confirmed". Otherwise any null shows
            // "incomplete", and otherwise the state is "verified". For example, checks with
            // integrity true and null show "Verifica incompleta". Before Checks is set, the state
            // shows verification as failed or in progress.
            string state = item.Checks is { } checks
                ? checks.Any(result => result.Integrity == false) ? UiText.Get("Integrità non confermata")
                    : checks.Any(result => result.Integrity == null) ? UiText.Get("Verifica incompleta")
                    : UiText.Get("Integrità verificata")
                : UiText.Get(item.VerificationFailed ? "Verifica non disponibile" : "Verifica firme in corso…");
            StructuredTitle.Text = $"{UiText.Get("Documento firmato P7M aperto")} · {content} · {state}";
        }
        else
            StructuredTitle.Text = UiText.Get(compact
                ? item?.Mode == StructuredMode.Official ? "Fattura elettronica XML riconosciuta · Vista ministeriale" : item?.Xml?.Official == null ? "Fattura elettronica XML riconosciuta · Foglio ministeriale non disponibile" : "Fattura elettronica XML riconosciuta"
                : "Documento XML aperto");
    }
    private static Visibility Vis(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Folding only flips Folded; UpdateStructuredNotice then collapses the details row.
    /// </summary>
    private void ToggleStructuredNotice(object? sender, RoutedEventArgs args)
    {
        if (activeTab?.Structured is not { } item)
            return;
        item.Folded = !item.Folded;
        UpdateStructuredNotice(operation == null && !DraftInProgress);
    }

    private void ShowOfficialXml(object? sender, RoutedEventArgs e)
        => ChooseStructuredView(StructuredMode.Official);

    private void ShowCompactXml(object? sender, RoutedEventArgs e)
        => ChooseStructuredView(StructuredMode.Compact);

    private void ShowTreeXml(object? sender, RoutedEventArgs e)
        => ChooseStructuredView(StructuredMode.Tree);

    private void ShowSourceXml(object? sender, RoutedEventArgs e)
        => ChooseStructuredView(StructuredMode.Source);

    /// <summary>
    /// The request is ignored when there is no parsed XML, when an operation is running, or when
    /// the requested browser view has no HTML.
    /// </summary>
    private void ChooseStructuredView(StructuredMode mode)
    {
        if (activeTab?.Structured is not { } item || item.Xml is not { } xml
            || operation != null
            || (mode == StructuredMode.Official && xml.Official == null)
            || (mode == StructuredMode.Compact && xml.Compact == null))
            return;
        item.Mode = mode;
        PresentStructuredTab();
    }

    private void PresentStructuredTab()
    {
        // Clearing the invoice fields first means stale HTML can be neither served nor printed
        // while the new view loads.
        invoiceReady = false;
        invoiceUri = invoiceHtml = null;
        presentedTab = activeTab;
        StructuredBrowserHost.Visibility = StructuredUnsupported.Visibility = StructuredXmlText.Visibility = Visibility.Collapsed;
        StructuredXmlText.Clear();
        if (activeTab?.Structured is { Xml: { } xml } item)
        {
            // Browser views fall back to Source once WebView2 has proved unavailable.
            if (invoiceUnavailable && item.Mode is StructuredMode.Official or StructuredMode.Compact)
                item.Mode = StructuredMode.Source;
            presentedMode = item.Mode;
            if (item.Mode is StructuredMode.Source or StructuredMode.Tree)
            {
                StructuredXmlText.Text = item.Mode == StructuredMode.Source ? xml.Source : xml.Tree;
                StructuredXmlText.ScrollToHome(); StructuredXmlText.Visibility = Visibility.Visible;
            }
            else
            {
                StructuredBrowserHost.Visibility = Visibility.Visible;
                // This call is not awaited. ShowInvoiceAsync compares presentedTab and
                // presentedMode after its await and drops its result if the user has switched tab
                // or view in the meantime.
                _ = ShowInvoiceAsync(activeTab, item.Mode, item.Mode == StructuredMode.Official ? xml.Official! : xml.Compact!);
            }
        }
        else if (activeTab?.Structured != null && Current == null)
        {
            StructuredUnsupported.Text = UiText.Get("Anteprima non disponibile per questo contenuto. Puoi estrarre il documento originale dalla busta P7M.");
            StructuredUnsupported.Visibility = Visibility.Visible;
        }
        UpdateControls();
    }

    /// <summary>
    /// Creates the browser once and reuses the cached task afterwards. Each presentation gets a
    /// fresh GUID URI, so the request filter serves only this navigation. If the browser fails,
    /// invoiceUnavailable is set, the browser is disposed and the tab is presented again in Source
    /// view.
    /// </summary>
    private async Task ShowInvoiceAsync(DocumentTab tab, StructuredMode mode, string html)
    {
        try
        {
            var browserTask = invoiceBrowserTask ?? (invoiceBrowserTask = ConfigureInvoiceBrowser());
            var browser = await browserTask;
            if (closed || presentedTab != tab || presentedMode != mode)
                return;
            invoiceUri = InvoiceHost + Guid.NewGuid().ToString("N");
            invoiceHtml = html;
            StructuredBrowserHost.Visibility = Visibility.Visible;
            browser.Navigate(invoiceUri);
        }
        catch (Exception ex) when (ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
            or InvalidOperationException or COMException or ArgumentException)
        {
            if (closed || presentedTab != tab || presentedMode != mode)
                return;
            invoiceUnavailable = true;
            DisposeInvoiceBrowser();
            tab.Structured!.Mode = StructuredMode.Source;
            PresentStructuredTab();
            Status.Text = UiText.Get("Vista fattura non disponibile. Installa Microsoft Edge WebView2 Runtime. Il sorgente XML resta consultabile.");
        }
    }

    /// <summary>
    /// Creates the WebView2 control in a user data folder derived from a new work path with its
    /// extension removed. It turns off scripts, web messages, host objects, dev tools and autofill.
    /// Every request is intercepted: only the exact current invoiceUri receives the HTML, and any
    /// other request gets an empty 403 response.
    /// </summary>
    private async Task<CoreWebView2> ConfigureInvoiceBrowser()
    {
        invoiceBrowser = new() { AllowDrop = false };
        StructuredBrowserHost.Content = invoiceBrowser;
        var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: Path.ChangeExtension(work.NewPath(".pdf"), null));
        // Throwing here lands in ShowInvoiceAsync's InvalidOperationException handler, which
        // returns at once because the window is closed.
        if (closed)
            throw new InvalidOperationException();
        await invoiceBrowser.EnsureCoreWebView2Async(environment);
        var core = invoiceBrowser.CoreWebView2;
        core.Settings.IsScriptEnabled = core.Settings.IsWebMessageEnabled = core.Settings.AreHostObjectsAllowed = core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = core.Settings.IsPasswordAutosaveEnabled = false;
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, args) =>
        {
            bool allowed = args.Request.Uri == invoiceUri && invoiceHtml != null;
            // The policy header allows inline styles and data: images, and blocks every other
            // source, form and base URI.
            args.Response = environment.CreateWebResourceResponse(allowed ? new MemoryStream(Encoding.UTF8.GetBytes(invoiceHtml!)) : null,
                allowed ? 200 : 403, allowed ? "OK" : "Blocked",
                "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; img-src data:; base-uri 'none'; form-action 'none'");
        };
        // Navigation to anything but the current URI is cancelled. New windows are swallowed and
        // downloads are cancelled.
        core.NavigationStarting += (_, args) => args.Cancel = args.Uri != invoiceUri;
        core.NewWindowRequested += (_, args) => args.Handled = true;
        core.DownloadStarting += (_, args) => args.Cancel = true;
        core.NavigationCompleted += (_, args) =>
        {
            // invoiceReady becomes true only for a successful load of the current URI. It enables
            // printing and the PDF copy button.
            invoiceReady = args.IsSuccess && invoiceUri != null && core.Source == invoiceUri;
            if (!closed) UpdateControls();
        };
        return core;
    }

    /// <summary>
    /// The control is detached from its host before it is disposed, and the field is cleared so it
    /// cannot be reused.
    /// </summary>
    private void DisposeInvoiceBrowser()
    {
        StructuredBrowserHost.Content = null;
        invoiceBrowser?.Dispose();
        invoiceBrowser = null;
    }

    /// <summary>
    /// Runs Verify on a worker thread, and any exception sets VerificationFailed instead. The
    /// notice is refreshed only if the window is open and this item is still the active tab.
    /// </summary>
    private async Task VerifyEnvelopeAsync(StructuredTab item)
    {
        try
        {
            item.Checks = await Task.Run(item.Envelope!.Verify);
        }
        catch (Exception)
        {
            item.VerificationFailed = true;
        }
        if (!closed && activeTab?.Structured == item)
            UpdateStructuredNotice(operation == null && !DraftInProgress);
    }

    /// <summary>
    /// Before the checks exist, only the status text reports that verification failed or is still
    /// running. Afterwards a dialog lists DescribeSignature for each check, separated by blank
    /// lines.
    /// </summary>
    private void ShowEnvelopeVerification(StructuredTab item)
    {
        if (item.Checks is not { } checks)
        {
            Status.Text = UiText.Get(item.VerificationFailed ? "Verifica non disponibile." : "Verifica firme in corso…");
            return;
        }
        string body = string.Join("\n\n", checks.Select(DescribeSignature));
        new StudioDialog(this, UiText.Get("Firme della busta P7M"),
            UiText.Get("Controllo locale. L’attendibilità è valutata nell’archivio Windows con lo stato di revoca disponibile in cache."),
            null, false, details: body)
            .ShowDialog();
    }
}
