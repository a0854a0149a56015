/*
 * Handles the window's import, export, print, OCR and update flows, plus routing of clicks on the
 * page preview. Most document edits follow one path: a guard on edit rights, the current operation
 * and any draft, then Run with a delegate that writes a fresh file in the work folder on a worker
 * thread, inspects it with PdfEngine and turns it into a Revision that is committed or opened as a
 * new tab. On failure the temporary file is deleted and the exception rethrown for Run to report.
 * Update checks and version maintenance share the closed flag and their own busy flags, so the UI
 * is not touched after closing and passes do not overlap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CydeVan;
using Microsoft.Win32;

namespace PdfStudioPro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a case-insensitive map from each distinct PDF path to the password that opened
        /// it, so a later combine can open every source; non-PDF paths are skipped and get no
        /// entry. The current document starts with its known password and label, while other files
        /// start with null. Returns null when the user cancels a password prompt or when a file
        /// raises an IO or invalid-operation error, so callers must treat null as an abort rather
        /// than an empty set.
        /// </summary>
        async Task<Dictionary<string, string>> CombinationPasswords(
            string[] files, string current, string currentPassword, string currentLabel,
            CancellationToken cancellation)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Paths differing only in case are checked once, matching the dictionary's comparer;
            // C:\A.pdf and c:\a.pdf lead to a single check and at most one password prompt.
            foreach (string path in files.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) continue;
                // The custom label applies only to the exact current path; every other file
                // appears by its file name in prompts and errors.
                string label = path == current && currentLabel != null ? currentLabel : Path.GetFileName(path);
                string secret = path == current ? currentPassword : null;
                // Retries the same file until CheckCombination succeeds: each PdfPasswordException
                // asks again, so a wrong password loops back here with the newly entered secret.
                while (true)
                {
                    try
                    {
                        cancellation.ThrowIfCancellationRequested();
                        await Task.Run(() => PdfEngine.CheckCombination(path, secret), cancellation);
                        // Checking again after the background call means a run cancelled while the
                        // check was finishing never records a result for that file.
                        cancellation.ThrowIfCancellationRequested();
                        // A null secret is stored for files that open without a password, so every
                        // accepted PDF still has a key.
                        result[path] = secret;
                        break;
                    }
                    catch (PdfPasswordException)
                    {
                        // The message depends on whether a password was already tried: a null
                        // secret means the first prompt, otherwise the previous entry was
                        // rejected. The validator refuses an empty field, so after this dialog the
                        // secret is non-empty and later rounds show the retry message.
                        var dialog = new StudioDialog(
                            this, UiText.Get("Password del PDF"),
                            label + "\n" + UiText.Get(secret == null
                                ? "Inserisci la password per includere il PDF."
                                : "Password errata o permessi insufficienti. Riprova con la password autorizzata."),
                            new (string Label, string Value)[] { ("Password", "") }, required: true,
                            validate: value => string.IsNullOrEmpty(value[0])
                                ? "Inserisci una password."
                                : null,
                            primary: "Sblocca", cancel: "Annulla");
                        // Closing or cancelling the prompt aborts the whole collection, not just
                        // this file.
                        if (dialog.ShowDialog() != true) return null;
                        secret = dialog.Values[0];
                    }
                    catch (Exception failure) when (
                        failure is IOException || failure is InvalidOperationException)
                    {
                        // Any IO or invalid-operation error is reported once with the file's label
                        // and ends the collection with null; other exception types propagate to
                        // the caller.
                        MessageBox.Show(this, UiText.Format($"{label}\n{failure.Message}"),
                            UiText.Get("Combina PDF"), MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Arms note placement: after other pending modes are cleared, the next click on the
        /// preview reaches PlaceNote through PageClicked. Nothing happens while an operation or
        /// draft is active.
        /// </summary>
        void Annotate(object sender, RoutedEventArgs e)
        {
            if (!CanEdit || operation != null || DraftInProgress) return;
            ResetPlacement();
            insertingNote = true;
            Preview.Cursor = Cursors.Cross;
            Status.Text = UiText.Get("Fai clic nel punto in cui vuoi inserire la nota.");
        }

        /// <summary>
        /// Clears the pending image, stamp, shapes, text and note and form flags, clears redaction,
        /// reading selection and text highlight, and stops panning, so a following preview click
        /// falls through to the double-click handling unless a tool sets its flag again.
        /// </summary>
        void ResetPlacement()
        {
            ClearRedaction();
            ClearReadingSelection();
            addingText = false;
            pendingImage = null;
            pendingStamp = null;
            pendingLineShape = false;
            pendingShape = false;
            insertingNote = placingForm = false;
            StopPan();
            ResetTextHighlight();
            Preview.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Routes a click on the preview to the first active mode in a fixed priority: text
        /// highlight, redaction, pending image, text insertion, note, form box, then double-click
        /// editing. Positions are normalized to fractions of the preview's rendered size, so a
        /// click at (300, 200) on a 600×800 preview becomes (0.5, 0.25) whatever the zoom.
        /// </summary>
        async void PageClicked(object sender, MouseButtonEventArgs e)
        {
            if (!CanEdit || operation != null || DraftInProgress || image == null ||
                Current is not Revision source) return;
            if (textGlyphs != null)
            {
                StartTextHighlight(e);
                return;
            }
            if (redacting)
            {
                StartRedaction(e);
                return;
            }
            Point p = e.GetPosition(Preview);
            Point normalized = new Point(p.X / Preview.ActualWidth, p.Y / Preview.ActualHeight);
            // The pending image is copied to a local so the null check and the insertion use the
            // same value.
            BitmapSource selectedImage = pendingImage;
            if (selectedImage != null)
            {
                e.Handled = true;
                BeginImageInsertion(normalized, selectedImage);
                return;
            }
            if (addingText)
            {
                e.Handled = true;
                InsertTextAt(normalized);
                return;
            }
            if (insertingNote)
            {
                e.Handled = true;
                await PlaceNote(normalized, source);
                return;
            }
            if (placingForm)
            {
                e.Handled = true;
                BeginFormBox(normalized);
                return;
            }
            // Only a double click with no tool armed picks page content; single clicks without a
            // tool end here with no effect.
            if (e.ClickCount == 2)
            {
                e.Handled = true;
                // Any pending imageClick is cancelled before the text lookup starts.
                imageClick?.Cancel();
                paragraphPoint = normalized;
                // The page is captured before the await so the lookup and the later staleness
                // check refer to the page that was clicked.
                int page = PageIndex;
                PdfEngine.TextTarget target = null;
                try
                {
                    target = await Task.Run(() => PdfEngine.PickText(source.Path, page, normalized, true));
                }
                catch (Exception ex)
                {
                    // A lookup failure is shown in the status bar and stops the double click
                    // without editing.
                    Status.Text = ex.Message;
                    return;
                }
                // State may have changed during the lookup: another operation, a different
                // document or page, no preview image, a draft or an active page tool all discard
                // the result, so an edit is not applied to a page the user has left.
                if (operation != null || Current?.Path != source.Path ||
                    PageIndex != page || image == null || DraftInProgress ||
                    PageToolActive) return;
                // A text object under the point is edited; otherwise the same point is tried as an
                // image pick.
                if (target != null)
                    await EditTextObject(target, source.Path, page);
                else
                    await PickPageImage(normalized, source.Path, page);
            }
        }

        /// <summary>
        /// Lets the user pick files in a chosen order and builds a new tab from them; a cancelled
        /// picker or order dialog yields null and nothing happens.
        /// </summary>
        async void CreateFromFiles(object sender, RoutedEventArgs e)
        {
            if (!license.CanEdit || operation != null) return;
            string[] files = PickImportFiles(
                "Scegli i file da convertire in PDF",
                true);
            if (files == null) return;
            await CreateImportedPdf(files, "Nuovo documento");
        }

        /// <summary>
        /// Creates an empty PDF in a new tab; passing a name makes Edit call Start instead of
        /// Commit, and page 0 is the initial page.
        /// </summary>
        async void CreateBlankPdf(object sender, RoutedEventArgs e)
        {
            if (!license.CanEdit || operation != null || DraftInProgress) return;
            await Edit(UiText.Get("PDF vuoto creato."), 0,
                PdfEngine.CreateBlank, "Nuovo documento");
        }

        /// <summary>
        /// Entry point for files handed over from the shell. Only fully qualified paths that exist
        /// are kept, deduplicated case-insensitively; if none remain or any one is unsupported, the
        /// whole set is rejected with one message rather than partly imported.
        /// </summary>
        internal async Task ImportFromExplorer(string[] selected)
        {
            if (operation != null || DraftInProgress || !license.CanEdit)
            {
                Status.Text = UiText.Get("La conversione non è disponibile in questo momento.");
                return;
            }
            string[] files = selected
                .Where(path => Path.IsPathFullyQualified(path) && File.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (files.Length == 0 || files.Any(path => !FileImport.Supports(path)))
            {
                MessageBox.Show(this, UiText.Get("Seleziona uno o più file PDF, immagini o documenti Office compatibili."),
                    "RG-PdfPro", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A single file names the tab after itself; several files use a generic name and first
            // pass through the order dialog, whose cancel aborts the import.
            string name = files.Length == 1
                ? Path.GetFileNameWithoutExtension(files[0])
                : "Documento combinato";
            if (files.Length > 1)
            {
                var order = new SourceOrderWindow(this, files);
                if (order.ShowDialog() != true) return;
                files = order.Sources;
            }
            // The previous tab is kept to detect whether the import opened a new one: only when
            // the active tab changed and carries the expected name is it saved, so a cancelled or
            // failed import does not trigger a save.
            var beforeImport = activeTab;
            await CreateImportedPdf(files, name);
            if (!ReferenceEquals(activeTab, beforeImport) &&
                activeTab?.Name == name)
                await SaveDocument(true);
        }

        async Task CreateImportedPdf(string[] files, string name)
        {
            // Passwords are gathered before the background work starts; null means the user or an
            // error stopped the import.
            var passwords = await CheckCombinationInUi(files, null, null);
            if (passwords == null) return;
            // Page 0 and a name make this open a new tab; cancellable lets the user stop a long
            // conversion, and the password map is handed to the converter for protected sources.
            await Edit(UiText.Get("PDF creato dai file selezionati."), 0,
                (output, cancellation) => FileImport.CreatePdf(files, output,
                    cancellation, passwords),
                name, cancellable: true);
        }

        /// <summary>
        /// With mixed set, allows several PDF, image and Office files; otherwise one PDF. A single
        /// selection is returned as is, while several go through the order dialog, whose result
        /// order is the merge order; null means cancelled.
        /// </summary>
        string[] PickImportFiles(string title, bool mixed)
        {
            var dialog = new OpenFileDialog
            {
                Title = title,
                Filter = mixed
                    ? "File supportati|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.docx;*.xlsx;*.pptx;*.doc;*.xls;*.ppt|Documenti PDF|*.pdf|Immagini|*.png;*.jpg;*.jpeg;*.bmp|Documenti Office|*.docx;*.xlsx;*.pptx;*.doc;*.xls;*.ppt"
                    : "Documenti PDF (*.pdf)|*.pdf",
                Multiselect = mixed
            };
            if (dialog.ShowDialog(this) != true) return null;
            if (dialog.FileNames.Length == 1) return dialog.FileNames;
            var order = new SourceOrderWindow(this, dialog.FileNames);
            return order.ShowDialog() == true ? order.Sources : null;
        }

        /// <summary>
        /// Runs OCR on the current page only, writing a new work file, and applies it as a change
        /// to the current document. Skipped when the page already has OCR.
        /// </summary>
        async void Ocr(object sender, RoutedEventArgs e)
        {
            if (!CanEdit || operation != null || DraftInProgress ||
                Current is not Revision source || CurrentPageHasOcr) return;
            // Captured so the conversion and the messages use the page that was active when OCR
            // started.
            int page = PageIndex;
            await Run(UiText.Get("Preparazione OCR…"), async cancellation =>
            {
                string path = work.NewPath(".pdf");
                try
                {
                    PdfEngine.Info info = await Task.Run(() =>
                    {
                        // ConvertScans returning zero means nothing on that page was converted;
                        // this becomes an error instead of an unchanged revision.
                        if (PdfEngine.ConvertScans(source.Path, path, [page], null, cancellation) == 0)
                            throw new InvalidOperationException(UiText.Get("Nessun contenuto scansionato da convertire nelle pagine scelte."));
                        cancellation.ThrowIfCancellationRequested();
                        return PdfEngine.Inspect(path);
                    }, cancellation);
                    cancellation.ThrowIfCancellationRequested();
                    var revision = new Revision(path, info, page);
                    // PageText chooses the message by Count; page is zero-based, so the first page
                    // is reported as 1.
                    var optimized = PageText(Count, UiText.Format($"OCR applicato: pagina {page + 1}."),
                        UiText.Get("OCR applicato alla pagina corrente, ottimizzato per lo streaming."));
                    ApplyAdvancedChange(source, revision, optimized);
                }
                catch
                {
                    // The partial output is removed on any failure, including cancellation, and
                    // the exception is rethrown for Run to report.
                    TryDelete(path);
                    throw;
                }
            }, true);
        }

        /// <summary>
        /// Exports one page as PNG; the page index comes from the menu item's Tag and must lie
        /// within the document. Protected must be exactly false, so a document with no Info is
        /// refused as well.
        /// </summary>
        async void ExportImage(object sender, RoutedEventArgs e)
        {
            if (!license.CanEdit || operation != null || DraftInProgress ||
                Current is not Revision source || source.Info?.Protected != false ||
                sender is not MenuItem { Tag: int page } || page < 0 || page >= source.Info.Pages) return;
            // Destination returns null when the user cancels the save dialog.
            string target = Destination(
                "Immagine PNG (*.png)|*.png", PngFileName(documentName, page));
            if (target == null) return;
            // ExportAdvanced supplies the staging target, so the PNG is written to stage.Target
            // rather than straight to the chosen path.
            await ExportAdvanced(target, UiText.Get("Esportazione pagina PNG…"),
                stage => WritePng(source.Path, stage.Target, page), false);
        }

        /// <summary>
        /// Exports every page to one chosen folder, one PNG per page named by PngFileName; existing
        /// files are counted first so the user confirms overwriting once for all of them.
        /// </summary>
        async void ExportAllImages(object sender, RoutedEventArgs e)
        {
            if (!license.CanEdit || operation != null || DraftInProgress ||
                Current is not Revision source ||
                source.Info?.Protected != false) return;
            var picker = new OpenFolderDialog
            {
                Title = PageText(source.Info.Pages, "Scegli la cartella per il PNG",
                    "Scegli la cartella per le pagine PNG")
            };
            if (picker.ShowDialog(this) != true) return;
            string[] targets = Enumerable.Range(0, source.Info.Pages)
                .Select(page => Path.Combine(picker.FolderName, PngFileName(documentName, page))).ToArray();
            // If any target already exists, confirmation is required: three existing files give
            // the plural prompt with 3, and cancelling stops before any rendering.
            int matches = targets.Count(File.Exists);
            string prompt = matches == 1
                ? UiText.Get("Sostituire il file PNG con lo stesso nome?")
                : UiText.Format($"Sostituire i {matches} file PNG con lo stesso nome?");
            if (matches > 0 && MessageBox.Show(this, prompt,
                    UiText.Get("Esporta in PNG"), MessageBoxButton.OKCancel,
                    MessageBoxImage.Question) != MessageBoxResult.OK) return;

            await Run(UiText.Get("Esportazione in PNG…"), async cancellation =>
            {
                // Overwrite is passed as true only when existing files were found and the user
                // accepted; rendering runs on a worker thread.
                await Task.Run(() => ExportPngPages(source.Path, targets, matches > 0, cancellation), cancellation);
                Status.Text = targets.Length == 1
                    ? UiText.Get("Esportazione completata · 1 pagina PNG")
                    : UiText.Format($"Esportazione completata · {targets.Length} pagine PNG");
            }, true);
        }

        /// <summary>
        /// Page numbers in names are one-based: page 0 of "report" gives report_pag1.png.
        /// </summary>
        internal static string PngFileName(string name, int page) => $"{name}_pag{page + 1}.png";

        /// <summary>
        /// Renders every page to temporary PNGs first and copies them only afterwards, so a failure
        /// or cancellation during rendering leaves the destination folder untouched. The number of
        /// targets sets how many pages are rendered, one per index from 0, and the work folder is
        /// disposed when the method ends.
        /// </summary>
        internal static void ExportPngPages(
            string source, string[] targets, bool overwrite, CancellationToken cancellation)
        {
            using var work = new WorkFolder();
            var rendered = new string[targets.Length];
            for (int page = 0; page < targets.Length; page++)
            {
                cancellation.ThrowIfCancellationRequested();
                rendered[page] = work.NewPath(".png");
                WritePng(source, rendered[page], page);
            }
            // Last cancellation point: once copying starts it runs to the end.
            cancellation.ThrowIfCancellationRequested();
            for (int page = 0; page < targets.Length; page++)
            {
                // When overwriting was approved, each file is replaced through WriteAtomically
                // using a temporary copy; otherwise File.Copy without overwrite throws if a file
                // with that name has appeared in the meantime.
                if (overwrite)
                    WriteAtomically(targets[page], temporary =>
                        File.Copy(rendered[page], temporary, true));
                else File.Copy(rendered[page], targets[page]);
            }
        }

        /// <summary>
        /// Renders the page with no password and encodes the bitmap as PNG; the fixed render
        /// arguments give single-page and all-page exports the same output.
        /// </summary>
        static void WritePng(string source, string target, int page)
        {
            ImageFiles.Write(PdfEngine.Render(source, null, page, 2.5, 4200, "").Bitmap,
                new PngBitmapEncoder(), target);
        }

        /// <summary>
        /// Structured documents with XML use their own print path. Otherwise the preview dialog
        /// returns either a print-to-PDF job or a printer job; PDF output may not target the path
        /// of any open document, and printer jobs are submitted inside Run so they can be
        /// cancelled.
        /// </summary>
        async void Print(object sender, RoutedEventArgs e)
        {
            if (activeTab?.Structured?.Xml != null && PrintButton.IsEnabled)
            {
                PrintStructured();
                return;
            }
            if (Current is not Revision source || !PrintButton.IsEnabled || PageIndex < 0) return;
            string name = documentName + ".pdf", secret = password;
            var dialog = new PrintPreviewWindow(this, source.Path, secret, name,
                Count, PageIndex, SelectedPages(),
                (license.CanEdit || activeTab?.Structured?.Envelope != null) &&
                    !source.Info.Protected);
            if (dialog.ShowDialog() != true) return;
            if (dialog.PdfJob is PrintPdfJob pdf)
            {
                // Compared case-insensitively, since two spellings of the same Windows path name
                // one file.
                if (documents.Any(tab => string.Equals(
                        tab.Path, pdf.Destination, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show(this, UiText.Get("Scegli un nome diverso da quello di un documento aperto."),
                        UiText.Get("Stampa in PDF"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                await ExportAdvanced(pdf.Destination, UiText.Get("Preparazione della stampa in PDF…"), stage =>
                    PdfEngine.WritePrintedPdf(
                        source.Path, secret, stage.Target, pdf, stage.Token), false);
                return;
            }
            if (dialog.Job is not WindowsPrinting.Job printing) return;
            await Run(UiText.Get("Invio alla stampante…"), async cancellation =>
            {
                await WindowsPrinting.Submit(source.Path, secret, name, printing, cancellation);
                Status.Text = printing.Pages.Length == 1
                    ? UiText.Format($"Stampa inviata · 1 pagina · {printing.Printer}")
                    : UiText.Format($"Stampa inviata · {printing.Pages.Length} pagine · {printing.Printer}");
            }, true);
        }

        /// <summary>
        /// Adapter for actions that ignore cancellation; it forwards to the full overload with
        /// cancellable left false.
        /// </summary>
        Task Edit(string message, int page, Action<string> action, string name = null, int[] selection = null)
        {
            return Edit(message, page,
                (path, _) => action(path), name, selection);
        }
        /// <summary>
        /// Shared edit pipeline: the action writes a new PDF to a fresh work path on a worker
        /// thread, the result is inspected, and a Revision starting at page is either committed to
        /// the current tab when name is null or opened as a new tab called name. Without edit
        /// rights it returns a completed task and does nothing.
        /// </summary>
        Task Edit(string message, int page, Action<string, CancellationToken> action,
            string name = null, int[] selection = null, bool cancellable = false)
        {
            if (!license.CanEdit) return Task.CompletedTask;
            return Run(UiText.Get("Elaborazione PDF…"), async cancellation =>
            {
                string path = work.NewPath(".pdf");
                try
                {
                    // Inspect runs in the same background task, so a file the action failed to
                    // produce fails here, before any revision is created.
                    PdfEngine.Info info = await Task.Run(() => { action(path, cancellation); return PdfEngine.Inspect(path); }, cancellation);
                    // A cancel arriving after the work finished still discards the result.
                    cancellation.ThrowIfCancellationRequested();
                    var revision = new Revision(path, info, page, selection);
                    if (name == null) Commit(revision);
                    else Start(revision, name);
                    Status.Text = message;
                }
                catch
                {
                    TryDelete(path);
                    throw;
                }
            }, cancellable);
        }

        /// <summary>
        /// On load, licence refresh and version maintenance start first; the update check runs
        /// silently and only when an update channel is configured.
        /// </summary>
        async void OnWorkspaceLoaded(object sender, RoutedEventArgs e)
        {
            StartLicenseRefresh(sender, e);
            StartVersionHistory();
            if (StudioUpdates.IsConfigured)
                await CheckForUpdateAsync(interactive: false);
        }

        async void CheckForUpdates(object sender, RoutedEventArgs e)
            => await CheckForUpdateAsync(interactive: true);

        /// <summary>
        /// Checks for a newer release and shows or hides the banner; interactive controls whether
        /// status messages appear and whether the offer opens at once. The checkingForUpdates flag
        /// blocks overlapping checks and is cleared in finally; network, IO, data, JSON and
        /// cancellation errors are caught, with a message only for interactive checks.
        /// </summary>
        async Task CheckForUpdateAsync(bool interactive)
        {
            if (checkingForUpdates || closed) return;
            if (!StudioUpdates.IsConfigured)
            {
                if (interactive)
                    Status.Text = UiText.Get("Il canale degli aggiornamenti non è configurato per questa installazione.");
                return;
            }
            checkingForUpdates = true;
            if (interactive) Status.Text = UiText.Get("Ricerca aggiornamenti…");
            try
            {
                availableUpdate = await StudioUpdates.CheckAsync(updateLifetime.Token);
                // The window may have closed while the check was awaited; no UI is touched then.
                if (closed) return;
                UpdateBanner.Visibility = availableUpdate == null
                    ? Visibility.Collapsed : Visibility.Visible;
                if (availableUpdate == null)
                {
                    if (interactive)
                        Status.Text = UiText.Get("RG-PdfPro è aggiornato.");
                    return;
                }
                UpdateBannerLabel.Text = UiText.Format($"RG-PdfPro {availableUpdate.Version.ToString(3)} è disponibile.");
            }
            catch (Exception failure) when (
                failure is System.Net.Http.HttpRequestException ||
                failure is IOException ||
                failure is InvalidDataException ||
                failure is System.Text.Json.JsonException ||
                failure is OperationCanceledException)
            {
                if (interactive && !closed)
                    Status.Text = UiText.Get("Impossibile controllare gli aggiornamenti. Riprova più tardi.");
                return;
            }
            finally
            {
                checkingForUpdates = false;
            }
            // The offer is made after finally has cleared the flag, so a later check is not
            // blocked while the dialog is open.
            if (interactive && !closed && availableUpdate != null)
                await OfferUpdateAsync(availableUpdate);
        }

        void DismissUpdate(object sender, RoutedEventArgs e)
            => UpdateBanner.Visibility = Visibility.Collapsed;

        async void ShowUpdate(object sender, RoutedEventArgs e)
        {
            if (availableUpdate != null) await OfferUpdateAsync(availableUpdate);
        }

        /// <summary>
        /// Confirms, downloads and launches a setup. A change of major version needs the licence to
        /// allow it when a receipt exists. After the download the user may save open documents,
        /// then the setup is started through the shell and the window closes.
        /// </summary>
        async Task OfferUpdateAsync(StudioUpdate update)
        {
            if (closed || operation != null || DraftInProgress) return;
            var message = new StudioDialog(this,
                UiText.Format($"Aggiorna a RG-PdfPro {update.Version.ToString(3)}"),
                UiText.Get("Dopo il download potrai salvare i documenti aperti prima di avviare il setup."),
                details: string.IsNullOrWhiteSpace(update.Notes) ? null : update.Notes,
                primary: "Scarica e aggiorna", cancel: "Annulla");
            if (message.ShowDialog() != true || closed || operation != null || DraftInProgress) return;
            string setup = null;
            bool launched = false;
            try
            {
                await Run(UiText.Get("Scaricamento e verifica dell’aggiornamento…"), async cancellation =>
                {
                    if (update.Version.Major != StudioUpdates.CurrentVersion.Major &&
                        license.Receipt != null &&
                        !await license.CanMoveToVersionAsync(
                            update.Version.Major, cancellation))
                        throw new InvalidOperationException(
                            UiText.Get("La licenza attiva non include questa versione di RG-PdfPro."));
                    setup = await StudioUpdates.DownloadAsync(update, cancellation);
                    Status.Text = UiText.Get("Aggiornamento verificato.");
                }, true);
                // setup stays null if Run failed or was cancelled; declining the document
                // confirmation also leaves the download unused.
                if (setup == null || closed || !await ConfirmDocuments()) return;
                using Process process = Process.Start(new ProcessStartInfo(setup)
                {
                    UseShellExecute = true
                }) ?? throw new InvalidOperationException(UiText.Get("Impossibile avviare il setup."));
                launched = true;
                // Marks closing as confirmed before Close, since ConfirmDocuments has already been
                // answered above.
                closingConfirmed = true;
                Close();
            }
            catch (Exception failure) when (failure is System.ComponentModel.Win32Exception ||
                failure is IOException || failure is InvalidOperationException)
            {
                if (!closed)
                    Status.Text = failure.Message;
            }
            finally
            {
                // A downloaded setup that was not launched, whatever the reason, is discarded.
                if (!launched && setup != null)
                    StudioUpdates.Discard(setup);
            }
        }

        /// <summary>
        /// Creates an hourly timer only once, so repeated calls have no effect, and runs one
        /// maintenance pass immediately.
        /// </summary>
        void StartVersionHistory()
        {
            if (versionMaintenance != null) return;
            versionMaintenance = new DispatcherTimer
            {
                Interval = TimeSpan.FromHours(1)
            };
            versionMaintenance.Tick += (_, _) => MaintainVersions();
            versionMaintenance.Start();
            MaintainVersions();
        }

        /// <summary>
        /// Runs version-history maintenance on a worker thread; the maintainingVersions flag skips
        /// a tick that arrives while a pass is still running. Results refresh the notice, and
        /// incomplete cleanup is reported only when no operation is running.
        /// </summary>
        async Task MaintainVersions()
        {
            if (maintainingVersions || closed) return;
            maintainingVersions = true;
            try
            {
                var result = await Task.Run(versionHistory.Maintain);
                if (closed) return;
                UpdateVersionNotice(result.Options);
                if (result.Summary.CleanupIncomplete && operation == null)
                    Status.Text = UiText.Get("Alcune copie scadute sono ancora presenti. La pulizia verrà ritentata.");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                if (!closed && operation == null)
                    Status.Text = UiText.Get("Impossibile accedere alla cronologia delle versioni.");
            }
            finally
            {
                maintainingVersions = false;
            }
        }

        /// <summary>
        /// The notice is visible only when history is enabled and its notice has not been seen.
        /// </summary>
        void UpdateVersionNotice(DocumentVersions.Options options)
            => VersionNotice.Visibility =
                options.Enabled && !options.NoticeSeen
                    ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The dismissal is saved in the background before the notice is hidden, so if saving
        /// throws, the notice stays visible.
        /// </summary>
        async void DismissVersionNotice(object sender, RoutedEventArgs e)
        {
            await Run(UiText.Get("Salvataggio delle impostazioni…"), async _ =>
            {
                await Task.Run(versionHistory.DismissNotice);
                VersionNotice.Visibility = Visibility.Collapsed;
                Status.Text = UiText.Get("Cronologia versioni attiva");
            });
        }

        async void ManageVersionHistory(object sender, RoutedEventArgs e)
            => await EditVersionSettings(this);
    }
}
