/*
 * Handles the editor window's document tabs and the commands that open, export, sign, protect and
 * clean PDFs. The live view state sits in window fields such as history, version, zoom, filePath
 * and password. CaptureDocument copies those fields into the active DocumentTab, and
 * RestoreDocument loads them back, so a capture must run before activeTab changes. Commands that
 * change the document hand a writer to Edit, which produces a new working copy. Commands that
 * produce a separate file pick a path with Destination and hand the writer to ExportAdvanced.
 * Longer work runs in Run with a cancellation token, and most handlers return early while an
 * operation or a draft is active.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using CydeVan;
using Microsoft.Web.WebView2.Core;
using Drawing = System.Drawing;

using System.IO.Pipes;

namespace PdfStudioPro
{
    public partial class MainWindow : Window
    {
        private void BrowserIntegration(object sender, RoutedEventArgs e)
        {
            string source = Path.Combine(AppContext.BaseDirectory, "BrowserExtension");
            // The extension folder is looked up next to the executable; if it is missing, only an
            // information message is shown.
            if (!Directory.Exists(source)) { MessageBox.Show(this, UiText.Get("La cartella dell’estensione è inclusa nell’installer di RG-PdfPro."), UiText.Get("Estensione per il browser"), MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var dialog = new StudioDialog(this, UiText.Get("Estensione per il browser"), UiText.Get("In Chrome o Edge, apri la pagina Estensioni, attiva la modalità sviluppatore e scegli Carica estensione non pacchettizzata. Seleziona la cartella BrowserExtension."), null, false, new[] { "Apri cartella dell’estensione" }, null, -1, null, null, null, null, "Annulla");
            // Values[0] holds the chosen option string, so a cancel or any other choice leaves
            // without opening anything.
            if (dialog.ShowDialog() != true || dialog.Values[0] != "Apri cartella dell’estensione") return;
            // UseShellExecute lets the shell open the directory path as a folder instead of trying
            // to run it; a Win32Exception from that call is shown as a warning.
            try { Process.Start(new ProcessStartInfo(source) { UseShellExecute = true }); }
            catch (Win32Exception error) { MessageBox.Show(this, error.Message, UiText.Get("Estensione per il browser"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private async void Compare(object sender, RoutedEventArgs e)
        {
            // The pattern on Info also rejects a null Info, so comparing needs an inspected,
            // unprotected current document, an edit licence and no running operation or draft.
            if (!license.CanEdit || operation != null || DraftInProgress || Current is not { } source || source.Info is not { Protected: false }) return;
            var dialog = new OpenFileDialog { Filter = "Documenti PDF (*.pdf)|*.pdf", Title = UiText.Get("Apri la seconda versione") };
            if (dialog.ShowDialog(this) != true) return;
            await Run(UiText.Get("Caricamento confronto…"), async _ =>
            {
                // The second file is copied into a private work path, and the finally block
                // deletes that copy on success, failure or cancellation alike.
                var second = work.NewPath(".pdf");
                try
                {
                    // The copy and the inspection both run off the UI thread, and the resulting
                    // page count is passed to the comparison window.
                    var info = await Task.Run(() => { File.Copy(dialog.FileName, second); return PdfEngine.Inspect(second); });
                    if (info.Protected) throw new InvalidOperationException(UiText.Get("La seconda versione è protetta. Apri una copia autorizzata senza cifratura."));
                    var comparison = new ComparisonWindow(this, source.Path, documentName + ".pdf", second, source.Info.Pages, info.Pages);
                    comparison.Title = UiText.Format($"Confronta documenti · {Path.GetFileName(dialog.FileName)}");
                    // ShowDialog blocks until the comparison window closes, so the temporary copy
                    // is not deleted while the window still reads it.
                    comparison.ShowDialog();
                    Status.Text = UiText.Get("Confronto chiuso.");
                }
                finally { TryDelete(second); }
            }, false);
        }

        private async void ExportOffice(object sender, RoutedEventArgs e)
        {
            if (!license.CanEdit || operation != null || DraftInProgress) return;
            if (Current is not { Info.Protected: false } source) return;
            // The file extension comes from the button's Tag. For example, a Tag of "docx" gives
            // the filter "*.docx" and the suggested name documentName + ".docx".
            if (sender is not Button { Tag: string extension }) return;
            var output = Destination("Documento Office (*." + extension + ")|*." + extension, documentName + "." + extension);
            if (output != null) await ExportAdvanced(output, UiText.Get("Conversione Office…"), path => OfficeExports.Write(source.Path, path.Target, extension, path.Token), true);
        }

        private void ExtractExcelTable(object sender, RoutedEventArgs e)
        {
            if (!ExcelTableButton.IsEnabled || Current is not { } source) return;
            // The page index is read before the area selection starts, so scrolling during the
            // drag does not change which page is scanned.
            var selectedPage = PageIndex;
            BeginArea(UiText.Get("Trascina un rettangolo intorno alla tabella. Esc annulla."), async area =>
            {
                // The table is declared outside Run so the result survives the awaited call and
                // can be previewed afterwards.
                OfficeExports.ExportTable? table = null;
                await Run(UiText.Get("Riconoscimento della tabella…"), async cancellation =>
                {
                    table = await Task.Run(() => OfficeExports.FindExcelTable(source.Path, selectedPage, area, cancellation), cancellation);
                    if (table == null) Status.Text = UiText.Get("Nessuna tabella riconosciuta nell’area selezionata.");
                }, true);
                // The area callback runs after awaits, so it stops if recognition found nothing or
                // if the user switched to another document meanwhile.
                if (table == null || Current != source) return;
                var rows = table.Preview();
                // An empty preview, with no rows or an empty first row, ends the command without a
                // message.
                if (rows.Length == 0 || rows[0].Length == 0) return;
                var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserSortColumns = false, ItemsSource = rows, MaxHeight = 270, MinHeight = 95, HeadersVisibility = DataGridHeadersVisibility.Column };
                // The first row sets the column count. Each column binds to "[i]", an index into
                // that row's array, and gets a 1-based header from ColumnName.
                for (var column = 0; column < rows[0].Length; column++)
                    grid.Columns.Add(new DataGridTextColumn { Header = OfficeExports.ColumnName(column + 1), Binding = new Binding("[" + column + "]"), MinWidth = 62, MaxWidth = 260 });
                var dialog = new StudioDialog(this, "Anteprima tabella", "Controlla le celle riconosciute prima di esportare.", null, false, null, null, -1, null, "Esporta in Excel", null, null, "Annulla", grid);
                if (dialog.ShowDialog() != true) return;
                var output = Destination("Cartella di lavoro Excel (*.xlsx)|*.xlsx", documentName + "_tabella.xlsx");
                if (output != null) await ExportAdvanced(output, UiText.Get("Esportazione della tabella…"), path => OfficeExports.WriteExcelTable(path.Target, table), true);
            });
        }

        private static TextBlock MenuIcon(string glyph) => new()
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 15,
            Foreground = new SolidColorBrush(Color.FromRgb(8, 121, 110)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        /// <summary>
        /// MenuIcon builds a fresh TextBlock on every call, so items that share a glyph still get
        /// separate elements. A WPF element can have only one parent.
        /// </summary>
        private void AddContextIcons()
        {
            foreach (var (item, icon) in new[]
            {
                (SaveAsMenu, "\uE792"), (VersionHistoryMenu, "\uE81C"), (CopyPagesMenu, "\uE8C8"), (PastePagesMenu, "\uE77F"),
                (ExtractPagesMenu, "\uE74E"), (StraightenPagesMenu, "\uE7AD"), (PngPageMenu, "\uEB9F"), (SplitPageMenu, "\uE8C6"),
                (DeletePagesMenu, "\uE74D"), (ReadCopyMenu, "\uE8C8"), (ReadEditMenu, "\uE70F"), (CopyImageMenu, "\uE8C8"),
                (SaveImageMenu, "\uE74E"), (EditImageMenu, "\uEB9F"), (EditParagraphMenu, "\uE70F"), (MoveTextMenu, "\uE7C2"),
                (AddLinkMenu, "\uE71B"), (RemoveHighlightMenu, "\uE75C")
            }) item.Icon = MenuIcon(icon);
        }

        private void CaptureDocument()
        {
            // Without an active tab there is nothing to store. Without a current document, the tab
            // is only refreshed and keeps its earlier values.
            if (activeTab is not { } tab) return;
            if (Current == null)
            {
                tab.Refresh(true);
                return;
            }
            tab.History = history;
            tab.Version = version;
            tab.Zoom = zoom;
            // While a scroll restore is still pending, the viewport still shows old offsets.
            // Reading them then would overwrite the position the tab is about to return to.
            if (!restoreTabScroll.HasValue)
            {
                tab.Horizontal = Viewport.HorizontalOffset;
                tab.Vertical = Viewport.VerticalOffset;
            }
            tab.Name = documentName;
            tab.Saved = saved;
            tab.Path = filePath;
            tab.Fingerprint = fileFingerprint;
            tab.Password = password;
            // The tab being stored is refreshed with true, while RestoreDocument refreshes the tab
            // it leaves with false.
            tab.Refresh(true);
        }

        private void SelectDocument(object sender, RoutedEventArgs e)
        {
            // Tab buttons carry their DocumentTab in Tag; clicks are ignored during an operation
            // or a draft.
            if (sender is Button { Tag: DocumentTab tab } && operation == null && !DraftInProgress) RestoreDocument(tab);
        }

        private void RestoreDocument(DocumentTab tab)
        {
            if (activeTab == tab) return;
            // The outgoing tab is captured before activeTab changes; otherwise its edits, zoom and
            // scroll position would be lost.
            CaptureDocument();
            activeTab?.Refresh(false);
            activeTab = tab;
            history = tab.History;
            filePath = tab.Path;
            fileFingerprint = tab.Fingerprint;
            documentName = tab.Name;
            saved = tab.Saved;
            password = tab.Password;
            zoom = tab.Zoom;
            // The scroll position is held as pending instead of applied now, because the pages are
            // not laid out until the revision is shown.
            restoreTabScroll = new Point(tab.Horizontal, tab.Vertical);
            ResetPlacement();
            // A negative Version means the tab holds no revision. ClearPdfView then keeps tab.Path
            // but resets the fingerprint, saved state and password that were just loaded.
            if (tab.Version >= 0) ShowRevision(tab.Version, true, true);
            else ClearPdfView();
            PresentStructuredTab();
        }

        private void RestoreDocumentScroll()
        {
            // The pending position is applied once and then cleared, which also lets
            // CaptureDocument read live offsets again.
            if (restoreTabScroll is not { } position) return;
            restoreTabScroll = null;
            // Layout is forced first so the viewport has measured the new content before the
            // offsets are applied.
            Viewport.UpdateLayout();
            Viewport.ScrollToHorizontalOffset(position.X);
            Viewport.ScrollToVerticalOffset(position.Y);
        }

        /// <summary>
        /// Any visible owned window, such as an open dialog, also counts as busy, alongside a
        /// running operation or a draft.
        /// </summary>
        internal bool WorkspaceBusy => operation != null || DraftInProgress || OwnedWindows.Cast<Window>().Any(window => window.IsVisible);

        private bool SelectOpenDocument(string fullPath)
        {
            // Capturing first keeps the active tab's stored path current before the
            // case-insensitive search; false means no open tab has that path.
            CaptureDocument();
            if (documents.FirstOrDefault(tab => string.Equals(tab.Path, fullPath, StringComparison.OrdinalIgnoreCase)) is not { } target) return false;
            RestoreDocument(target);
            return true;
        }

        /// <summary>
        /// The active tab is excluded, so saving over the active tab's own file is not reported as
        /// a conflict.
        /// </summary>
        private bool DestinationOpenInAnotherTab(string path) => documents.Any(tab => tab != activeTab && string.Equals(tab.Path, path, StringComparison.OrdinalIgnoreCase));

        private async void CloseDocument(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: DocumentTab target } || operation != null || DraftInProgress) return;
            CaptureDocument();
            // ConfirmReplace works on the active document, so a dirty tab is brought forward
            // first. A refusal leaves that tab open and active.
            if (target.Dirty)
            {
                RestoreDocument(target);
                if (!await ConfirmReplace()) return;
            }
            var index = documents.IndexOf(target);
            documents.Remove(target);
            // Every revision file in the tab's history is deleted once the tab has left the list.
            foreach (var revision in target.History) TryDelete(revision.Path);
            // Closing a clean background tab leaves the visible document untouched. A dirty target
            // was made active above, so it continues here.
            if (activeTab != target) return;
            // activeTab is cleared first so RestoreDocument neither skips as "already active" nor
            // captures into the removed tab.
            activeTab = null;
            // The tab that moved into the closed slot is selected, or else the last one. For
            // example, closing index 2 of three tabs selects Math.Min(2, 1) = 1.
            if (documents.Count > 0) RestoreDocument(documents[Math.Min(index, documents.Count - 1)]);
            else
            {
                ClearPdfView();
                PresentStructuredTab();
                Status.Text = UiText.Get("Documento chiuso.");
            }
        }

        private void ClearPdfView()
        {
            // renderVersion is bumped and the thumbnail request is cancelled before the view state
            // is reset.
            renderVersion++;
            thumbnailRequest?.Cancel();
            // A value of -1 in both version and activePage marks that no revision or page is
            // shown.
            version = activePage = -1;
            history = new List<Revision>();
            image = null;
            Preview.Source = null;
            tiles = Array.Empty<PageTile>();
            Pages.ItemsSource = null;
            // The path is taken from the active tab, or set to null when none exists, while
            // fingerprint, saved state and password are dropped.
            filePath = activeTab?.Path;
            fileFingerprint = saved = password = null;
            query = "";
            results = Array.Empty<int>();
            SearchStrip.Visibility = Visibility.Collapsed;
            SearchBox.Clear();
            ResetPlacement();
            UpdateControls();
        }

        /// <summary>
        /// Returns true only when every pending change has been confirmed. An open widget entry is
        /// applied first, then a draft is confirmed and closed.
        /// </summary>
        private async Task<bool> ConfirmDocuments()
        {
            if (WidgetEntryOpen && !await ApplyWidgetEntry()) return false;
            if (DraftInProgress)
            {
                if (!await ConfirmReplace()) return false;
                CloseTextDraft();
                CloseImageDraft();
                CloseFormDraft();
            }
            CaptureDocument();
            // The dirty tabs are snapshotted before the loop, because RestoreDocument captures
            // state and changes the active tab as it goes. The first refusal stops the loop with
            // that tab active.
            foreach (var tab in documents.Where(tab => tab.Dirty).ToArray())
            {
                RestoreDocument(tab);
                if (!await ConfirmReplace()) return false;
            }
            return true;
        }

        private async void FormData(object sender, RoutedEventArgs e)
        {
            var source = Current!;
            var options = new[] { "Esporta XFDF", "Esporta FDF", "Importa XFDF o FDF" };
            var choice = new StudioDialog(this, UiText.Get("Dati del modulo"), UiText.Get("Importa valori nei campi esistenti o salvali in un file separato."), null, false, options);
            if (choice.ShowDialog() != true) return;
            // Importing changes the working copy through Edit. Either export choice writes a
            // separate file instead.
            if (choice.Values[0] == options[2])
            {
                var file = new OpenFileDialog { Filter = "Dati di modulo (*.xfdf;*.fdf)|*.xfdf;*.fdf" };
                if (file.ShowDialog(this) != true) return;
                await Edit(UiText.Get("Dati del modulo importati."), PageIndex, path => ImportFormData(source.Path, file.FileName, path));
                return;
            }
            // The first option selects XFDF; the second selects FDF.
            var xfdf = choice.Values[0] == options[0];
            var extension = xfdf ? "xfdf" : "fdf";
            var output = Destination("Dati del modulo (*." + extension + ")|*." + extension, documentName + "." + extension);
            if (output != null) await ExportAdvanced(output, UiText.Get("Esportazione dati del modulo…"), result =>
            {
                // The document is opened in a using block so it is disposed once the export has
                // been written.
                using var document = CydeVan.PdfDocument.Open(source.Path);
                var form = document.GetForm() ?? throw new InvalidOperationException(UiText.Get("Il PDF non contiene moduli AcroForm."));
                // XFDF is written as text and FDF as raw bytes, matching what the form returns for
                // each.
                if (xfdf) File.WriteAllText(result.Target, form.ExportXfdf());
                else File.WriteAllBytes(result.Target, form.ExportFdf());
            }, false);
        }

        internal static void ImportFormData(string source, string values, string output)
        {
            // The data file must be at most 8 MB (8 × 1024 × 1024 = 8,388,608 bytes). This is
            // checked before anything is read.
            if (new FileInfo(values).Length > 8L * 1024 * 1024)
                throw new IOException(UiText.Get("Il file dati supera 8 MB."));
            ProfessionalPdf.Modify(source, output, document =>
            {
                var form = document.GetForm() ?? throw new InvalidOperationException(UiText.Get("Il PDF non contiene moduli AcroForm."));
                // Only a case-insensitive ".xfdf" extension is read as text; any other extension
                // is read as FDF bytes.
                var result = Path.GetExtension(values).Equals(".xfdf", StringComparison.OrdinalIgnoreCase)
                    ? form.ImportXfdf(File.ReadAllText(values))
                    : form.ImportFdf(File.ReadAllBytes(values));
                // Any import error aborts the change, and only the first error is reported.
                if (result.Errors.Count > 0) throw new IOException("Importazione incompleta. " + result.Errors[0]);
                // An import that set no matching field is also treated as a failure.
                if (result.FieldsSet == 0) throw new InvalidOperationException(UiText.Get("Nessun campo corrispondente è stato aggiornato."));
            });
        }

        /// <summary>
        /// Form recognition is offered only for an editable document whose inspected Info reports
        /// no AcroForm; a null Info gives false.
        /// </summary>
        private bool CanRecognizeForm => CanEdit && Current?.Info is { AcroForm: false };

        private void UpdateFormRecognitionControls()
        {
            // The banner shows only while the current file is the one recorded in
            // recognizedFormSource.
            var visible = CanRecognizeForm && Current?.Path == recognizedFormSource;
            RecognizedFormBanner.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            RecognizedFormTitle.Text = UiText.Get("Modulo rilevato");
            RecognizedFormNotice.Content = UiText.Get("Rendi compilabile");
            // The banner button and the toolbar button share one enabled state, which is off
            // during an operation or a draft.
            RecognizedFormNotice.IsEnabled = RecognizeFormButton.IsEnabled = CanRecognizeForm && operation == null && !DraftInProgress;
        }

        private async void PrepareRecognizedForm(object sender, RoutedEventArgs e)
        {
            if (!CanRecognizeForm || operation != null || DraftInProgress || Current is not { } source) return;
            var page = PageIndex;
            await Run(UiText.Get("Riconoscimento modulo…"), async cancellation =>
            {
                // Each attempt writes to a fresh work path; the catch below deletes it on any
                // failure, including cancellation, and rethrows.
                string path = work.NewPath(".pdf");
                try
                {
                    var progress = new Progress<string>(message => Status.Text = message);
                    var (count, info) = await Task.Run(() =>
                    {
                        int prepared = FormPreparation.Prepare(source.Path, path, progress, cancellation);
                        // No field means no output file and nothing to inspect.
                        return (prepared, prepared == 0 ? null : PdfEngine.Inspect(path));
                    }, cancellation);
                    // A cancel that arrives after detection finishes is honoured here, before the
                    // user is asked.
                    cancellation.ThrowIfCancellationRequested();
                    // A null info means zero fields were prepared, so the document stays
                    // unchanged.
                    if (info is null)
                        throw new InvalidOperationException(UiText.Get("Non ho riconosciuto caselle di compilazione affidabili. Il documento non è stato modificato."));
                    var answer = MessageBox.Show(this, UiText.Format($"Sono stati riconosciuti {count} campi compilabili. Aggiungerli alla copia di lavoro?"), UiText.Get("Moduli compilabili"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                    // If the user declines, the prepared file is deleted and the method returns
                    // normally, so the catch block does not run.
                    if (answer != MessageBoxResult.Yes) { TryDelete(path); Status.Text = UiText.Get("Riconoscimento completato. Il documento non è stato modificato."); return; }
                    // The prepared file becomes a new revision kept on the page and selection from
                    // when the command started.
                    Commit(new Revision(path, info, page, source.Selection));
                    Status.Text = UiText.Format($"Aggiunti {count} campi modulo alla copia di lavoro.");
                }
                catch { TryDelete(path); throw; }
            }, true);
        }

        private async void FlattenForm(object sender, RoutedEventArgs e)
        {
            var source = Current!;
            // Flattening changes the working copy only after the user confirms; a document without
            // a form throws inside Modify.
            if (MessageBox.Show(this, UiText.Get("Trasformare i campi del modulo in contenuto fisso della pagina?"), UiText.Get("Appiattisci modulo"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await Edit(UiText.Get("Modulo appiattito."), PageIndex, output => ProfessionalPdf.Modify(source.Path, output, document =>
            {
                (document.GetForm() ?? throw new InvalidOperationException(UiText.Get("Il PDF non contiene moduli AcroForm."))).Flatten();
            }));
        }

        private async void SignPdf(object sender, RoutedEventArgs e)
        {
            var source = Current!;
            // The page is captured before the dialogs, so the visible signature goes on the page
            // that was current at the start.
            var page = PageIndex;
            var file = new OpenFileDialog { Filter = "Certificato PKCS#12 (*.pfx;*.p12)|*.pfx;*.p12" };
            if (file.ShowDialog(this) != true) return;
            // Values[0] is the reason and Values[1] the existing field name; an empty name means a
            // new visible signature.
            var details = new StudioDialog(this, UiText.Get("Firma PAdES"), UiText.Get("Lascia vuoto il campo firma per aggiungere una firma visibile alla pagina corrente."), new[] { ("Motivo", ""), ("Nome campo firma esistente (facoltativo)", "") });
            if (details.ShowDialog() != true) return;
            var pin = new StudioDialog(this, UiText.Get("Password certificato"), "", new[] { ("Password PFX", "") }, true);
            if (pin.ShowDialog() != true) return;
            var output = Destination("Documento PDF (*.pdf)|*.pdf", documentName + "-firmato.pdf");
            // Signing writes a separate output file and leaves the working copy as it is.
            if (output != null) await ExportAdvanced(output, UiText.Get("Firma digitale…"), result => ProfessionalPdf.Sign(source.Path, result.Target, file.FileName, pin.Values[0], page, details.Values[0], details.Values[1]), false);
        }

        private async void VerifyPdf(object sender, RoutedEventArgs e)
        {
            // A structured tab that carries an envelope is verified through the envelope instead
            // of the PDF signatures.
            if (activeTab?.Structured is { Envelope: not null } structured)
            {
                ShowEnvelopeVerification(structured);
                return;
            }
            var source = Current!;
            await Run(UiText.Get("Verifica firme…"), async cancellation =>
            {
                // The stored password is passed so that encrypted documents can be opened for
                // verification.
                var result = await Task.Run(() => ProfessionalPdf.Verify(source.Path, password), cancellation);
                var valid = result.AllValid;
                // Only the first signature's CMS data is inspected for the signer message. An
                // empty array is passed when there are no signatures or that data is null.
                var certificate = await TrustedSignatureStore.InspectAsync(result.Signatures.Count > 0 ? result.Signatures[0].Cms ?? [] : Array.Empty<byte>(), cancellation);
                cancellation.ThrowIfCancellationRequested();
                // Three outcomes are reported: no signatures, all valid, or a failure. A failure
                // shows the first error when one exists, and a generic message otherwise.
                Status.Text = result.Signatures.Count == 0 ? UiText.Get("Questo documento non contiene firme digitali.")
                    : valid ? UiText.Format($"{result.Signatures.Count} firme verificate. Revisioni firmate: {result.Revisions}.{certificate.SignerMessage}")
                    : (result.FirstError == null
                        ? UiText.Format($"Almeno una firma non ha superato la verifica. Revisioni firmate: {result.Revisions}.{certificate.SignerMessage}")
                        : UiText.Format($"{result.FirstError} Revisioni firmate: {result.Revisions}.{certificate.SignerMessage}"));
            }, false);
        }

        private async void ProtectPdf(object sender, RoutedEventArgs e)
        {
            var source = Current!;
            var passwords = new StudioDialog(this, UiText.Get("Cifra PDF con AES-256"), UiText.Get("Conserva la password proprietario per rimuovere la protezione."),
                new[] { ("Password di apertura (almeno 6 caratteri)", ""), ("Password proprietario (almeno 8 caratteri)", "") }, true,
                new[] { "Consenti stampa e copia", "Limita stampa, copia e modifica" }, null, -1, values => ProfessionalPdf.PasswordRule(values[0], values[1]));
            if (passwords.ShowDialog() != true) return;
            var info = passwords.Values;
            var output = Destination("Documento PDF (*.pdf)|*.pdf", documentName + "-protetto.pdf");
            if (output != null) await ExportAdvanced(output, UiText.Get("Cifratura…"), result =>
            {
                // info[2] holds the chosen option, and only the "Consenti…" option allows printing
                // and copying.
                ProfessionalPdf.Encrypt(source.Path, result.Target, info[0], info[1], info[2].StartsWith("Consenti"));
            }, false);
        }

        private async void UnlockPdf(object sender, RoutedEventArgs e)
        {
            var source = Current!;
            var dialog = new StudioDialog(this, UiText.Get("Rimuovi protezione"), UiText.Get("Inserisci la password del proprietario."), new[] { ("Password proprietario", "") }, true);
            if (dialog.ShowDialog() != true) return;
            var secret = dialog.Values[0];
            // Decryption produces a new working-copy revision with the owner password; it is not a
            // separate export.
            await Edit(UiText.Get("Protezione rimossa dalla copia di lavoro."), PageIndex, output => ProfessionalPdf.Decrypt(source.Path, output, secret));
        }

        private async void RedactText(object sender, RoutedEventArgs e)
        {
            var source = Current!;
            var dialog = new StudioDialog(this, UiText.Get("Rimuovi testo"), UiText.Get("Rimuove le corrispondenze dal contenuto di pagina. Verifica separatamente allegati, dati dei moduli e metadati."), new[] { ("Testo da rimuovere", "") });
            // Empty or whitespace-only text is rejected before any edit starts.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Values[0])) return;
            var value = dialog.Values[0];
            await Edit(UiText.Get("Testo rimosso. Controlla la copia prima di distribuirla."), PageIndex, output => ProfessionalPdf.RedactText(source.Path, output, value));
        }

        private async void Sanitize(object sender, RoutedEventArgs e)
        {
            var source = Current!;
            var dialog = new StudioDialog(this, UiText.Get("Rimuovi metadati"), UiText.Get("Elimina i metadati del documento e, a scelta, gli allegati."), null, false, new[] { "Metadati del documento", "Metadati e allegati del documento" });
            if (dialog.ShowDialog() != true) return;
            // An ordinal match on "allegati" is true only for the second option, which also
            // removes attachments.
            var attachments = dialog.Values[0].Contains("allegati", StringComparison.Ordinal);
            await Edit(UiText.Get("Metadati rimossi dalla copia di lavoro."), PageIndex, output => ProfessionalPdf.Sanitize(source.Path, output, attachments));
        }
    }
}
