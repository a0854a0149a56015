using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace PdfStudioPro;

/// <summary>Opening, saving, mailing and compressing documents, and the recent-files list.</summary>
public partial class MainWindow
{
    private readonly RecentDocuments recentDocuments = new();

    private async void Open(object sender, RoutedEventArgs e)
    {
        if (operation is not null || DraftInProgress) return;
        var dialog = new OpenFileDialog { Filter = "Documenti PDF (*.pdf)|*.pdf", Title = UiText.Get("Apri PDF") };
        if (dialog.ShowDialog(this) == true) await OpenFileAsync(dialog.FileName);
    }

    /// <summary>
    /// Opens a PDF in a new tab, or an XML or P7M file as a structured document. A file already open
    /// is brought forward instead; quiet leaves the status as it is in that case.
    /// </summary>
    internal async Task OpenFileAsync(string path, bool quiet = false)
    {
        if (operation is not null || DraftInProgress) return;
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension is ".xml" or ".p7m")
        {
            int open = documents.Count;
            await OpenStructuredAsync(path, extension == ".p7m");
            if (documents.Count > open) _ = license.RecordTrialDocumentOpenAsync();
            return;
        }
        string fullPath = Path.GetFullPath(path);
        if (SelectOpenDocument(fullPath))
        {
            if (!quiet) Status.Text = UiText.Get("Documento già aperto.");
            return;
        }
        await Run(UiText.Get("Apertura del PDF…"), async cancellation =>
        {
            // A tab works on a copy in the work area, because closing a tab deletes its revisions;
            // the user's file is written only by saving. The fingerprint lets saving notice a
            // change made meanwhile by another program.
            string working = work.NewPath(".pdf");
            try
            {
                string fingerprint = await Task.Run(() => { File.Copy(fullPath, working); return DocumentVersions.HashFile(working); }, cancellation);
                string? secret = null;
                PdfEngine.Info info;
                try
                {
                    info = await Task.Run(() => PdfEngine.Inspect(working), cancellation);
                }
                catch (PdfPasswordException)
                {
                    var dialog = new StudioDialog(this, "PDF protetto", "Inserisci la password di apertura.", [("Password", "")], true);
                    if (dialog.ShowDialog() != true)
                    {
                        TryDelete(working);
                        Status.Text = UiText.Get("Apertura annullata.");
                        return;
                    }
                    secret = dialog.Values[0];
                    info = await Task.Run(() => PdfEngine.Inspect(working, secret), cancellation);
                }
                Start(new Revision(working, info, 0), Path.GetFileNameWithoutExtension(fullPath), secret, true);
                filePath = fullPath;
                fileFingerprint = fingerprint;
                CaptureDocument();
                RecordRecent(fullPath);
                Status.Text = UiText.Format($"PDF aperto · {Path.GetFileName(fullPath)}");
                _ = license.RecordTrialDocumentOpenAsync();
            }
            catch
            {
                TryDelete(working);
                throw;
            }
        });
    }

    /// <summary>Ctrl+S reaches this too, so it follows the button's state.</summary>
    private async void Save(object sender, RoutedEventArgs e)
    {
        if (SaveButton.IsEnabled) await SaveDocument(false);
    }

    private async void SaveAs(object sender, RoutedEventArgs e)
    {
        if (SaveButton.IsEnabled) await SaveDocument(true);
    }

    /// <summary>
    /// Writes the shown revision to the document's file or, with saveAs or when there is no PDF file
    /// yet, to one the user picks. True once the revision is on disk.
    /// </summary>
    private async Task<bool> SaveDocument(bool saveAs)
    {
        // A form value still being typed belongs to what is saved.
        if (WidgetEntryOpen && !await ApplyWidgetEntry()) return false;
        if (Current is not { } current || operation is not null) return false;
        // A structured tab's file is the XML or P7M it came from, never a save target.
        if (!saveAs && activeTab?.Structured is null && filePath is { } file)
        {
            await Run(UiText.Get("Salvataggio in corso…"), _ => WriteCurrentRevisionAsync(current, file, fileFingerprint));
            return saved == current.Path && filePath == file;
        }
        string? target = Destination("Documento PDF (*.pdf)|*.pdf", documentName + ".pdf");
        if (target is null) return false;
        if (DestinationOpenInAnotherTab(target))
        {
            Status.Text = UiText.Get("Il file di destinazione è già aperto in DalteLix.");
            return false;
        }
        await SaveAsAsync(stage => File.Copy(current.Path, stage.Target), target);
        return saved == current.Path && filePath == target;
    }

    private void RecordRecent(string path)
    {
        // The list is a convenience: a failed write leaves it as it was.
        try { recentDocuments.Record(path); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Opens a draft in the default mail client with the shown revision attached (Simple MAPI).
    /// Clients without it get a plain draft, and the attachment is shown in Explorer to add by hand.
    /// </summary>
    private async void MailPdf(object sender, RoutedEventArgs e)
    {
        if (operation is not null || DraftInProgress || Current is not { } current) return;
        string name = documentName + ".pdf";
        // A copy under the document's name, in its own folder of the work area, so the draft shows
        // that name and later edits leave the attachment as it was.
        string folder = Path.ChangeExtension(work.NewPath(".pdf"), null), attachment = Path.Combine(folder, name);
        await Run(UiText.Get("Preparazione dell’email…"), _ => Task.Run(() =>
        {
            Directory.CreateDirectory(folder);
            File.Copy(current.Path, attachment);
        }));
        if (!File.Exists(attachment)) return;
        Status.Text = UiText.Get("Bozza aperta nel client di posta.");
        int result = await SendMail(name, attachment);
        if (result is MapiSuccess or MapiUserAbort)
        {
            Status.Text = UiText.Get(result == MapiSuccess ? "Email consegnata al client di posta." : "Email annullata.");
            return;
        }
        StartDetached(new ProcessStartInfo("mailto:?subject=" + Uri.EscapeDataString(name)) { UseShellExecute = true });
        StartDetached(new ProcessStartInfo("explorer.exe", $"/select,\"{attachment}\""));
        Status.Text = UiText.Format($"Il client di posta non accetta allegati automatici: allega {name} dalla cartella aperta.");
    }

    /// <summary>MAPISendMailW shows its dialog and waits for it, so it runs on its own STA thread.</summary>
    private static Task<int> SendMail(string subject, string attachment)
    {
        var done = new TaskCompletionSource<int>();
        var thread = new Thread(() =>
        {
            nint files = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFile>());
            try
            {
                Marshal.StructureToPtr(new MapiFile { Position = -1, PathName = attachment, FileName = Path.GetFileName(attachment) }, files, false);
                var message = new MapiMessage { Subject = subject, FileCount = 1, Files = files };
                done.SetResult(MAPISendMailW(0, 0, ref message, MapiLogonUi | MapiDialog, 0));
            }
            catch (Exception failure) when (failure is DllNotFoundException or EntryPointNotFoundException) { done.SetResult(-1); }
            finally
            {
                Marshal.DestroyStructure<MapiFile>(files);
                Marshal.FreeHGlobal(files);
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private const int MapiSuccess = 0, MapiUserAbort = 1, MapiLogonUi = 0x1, MapiDialog = 0x8;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiMessage
    {
        public int Reserved;
        public string? Subject, NoteText, MessageType, DateReceived, ConversationId;
        public int Flags;
        public nint Originator;
        public int RecipientCount;
        public nint Recipients;
        public int FileCount;
        public nint Files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFile
    {
        public int Reserved, Flags, Position;
        public string PathName, FileName;
        public nint FileType;
    }

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int MAPISendMailW(nint session, nint parent, ref MapiMessage message, int flags, int reserved);

    /// <summary>
    /// Compresses the images with a chosen JPEG quality and largest side, or tries stronger levels
    /// until the file reaches a wanted size (PdfCompression). The result is a new revision.
    /// </summary>
    private async void Optimize(object sender, RoutedEventArgs e)
    {
        if (!PagesEditable || Current is not { } source) return;
        string[] choices = ["Comprimi con qualità e risoluzione", "Raggiungi la dimensione desiderata"];
        var dialog = new StudioDialog(this, "Comprimi PDF",
            "Scegli la qualità JPEG e il lato massimo delle immagini (0 lo lascia invariato), oppure indica la dimensione del file da raggiungere.",
            [("Qualità JPEG (da 1 a 100)", "76"), ("Lato massimo delle immagini in pixel", "2200"), ("Dimensione desiderata in MB", "")], false, choices,
            validate: values => values[^1] == choices[0]
                ? int.TryParse(values[0], out int quality) && quality is >= 1 and <= 100 && int.TryParse(values[1], out int side) && side >= 0
                    ? null : "Indica una qualità da 1 a 100 e un lato massimo in pixel."
                : double.TryParse(values[2], out double size) && size > 0 ? null : "Indica una dimensione in MB maggiore di zero.");
        if (dialog.ShowDialog() != true) return;
        string[] values = dialog.Values;
        PdfCompression.Settings? settings = values[^1] == choices[0] ? new(int.Parse(values[0]), int.Parse(values[1])) : null;
        long? target = settings is null ? (long)(double.Parse(values[2]) * 1024 * 1024) : null;
        int page = PageIndex;
        await Run(UiText.Get("Compressione del PDF…"), async cancellation =>
        {
            var result = await Task.Run(() => PdfCompression.Prepare(source.Path, work, settings, target, cancellation), cancellation);
            // The source itself comes back when no candidate was smaller.
            if (result.Path == source.Path)
            {
                Status.Text = UiText.Get("Il PDF non si riduce ulteriormente con queste impostazioni.");
                return;
            }
            var info = await Task.Run(() => PdfEngine.Inspect(result.Path), cancellation);
            Commit(new Revision(result.Path, info, page, source.Selection));
            string size = VersionHistoryWindow.SizeText(result.Size);
            Status.Text = result.ReachedTarget ? UiText.Format($"PDF compresso · {size}")
                : UiText.Format($"PDF compresso a {size}: la dimensione desiderata non è raggiungibile.");
        }, true);
    }
}
