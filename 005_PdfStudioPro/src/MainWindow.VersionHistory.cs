/*
 * Bridges window actions to the PDF engine and the version store for inline text editing,
 * signature checks, scan OCR, history settings and version restore. Each operation does its file
 * and engine work inside Task.Run, then returns to the UI thread to update the preview, dialogs,
 * status text and window fields. Operations that change the document do so through Commit with a
 * new Revision. Restore also resets the shared saved, fileFingerprint and password fields, so
 * later saves target the restored copy.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using CydeVan;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace PdfStudioPro;

public partial class MainWindow
{
    private async Task OpenTextEditorAsync(string source, int page, PdfEngine.TextTarget target, Point location, bool move, CancellationToken cancellation)
    {
        // Reads the editable band and renders the page without the band's paragraph objects, or
        // without its single index when no paragraph is set. A cell rectangle is passed only when
        // the text shares a table cell.
        var (flow, image) = await Task.Run(() =>
        {
            var band = PdfEngine.ReadEditableBand(source, page, target);
            Rect? cell = null;
            if (band.Style.SharedCellText) cell = band.Style.Cell;
            return (band, PdfEngine.RenderWithoutObjects(source, page, band.Style.Paragraph ?? [band.Style.Index], cell));
        }, cancellation);
        // The user may have switched document or page while the background work ran, so a stale
        // result is dropped rather than shown over the wrong page.
        if (Current?.Path != source || PageIndex != page) return;
        Preview.Source = image.Bitmap;
        BeginInlineEdit(flow.Column, flow, location);
        if (move) ToggleTextMove(this, new RoutedEventArgs());
    }
    private async Task<PdfEngine.TextTarget> PickTextAsync(Revision revision, int page, Point point, CancellationToken cancellation)
    {
        return await Task.Run(() => PdfEngine.PickText(revision.Path, page, point, true, null), cancellation);
    }
    private async Task VerifySignaturesAsync(Revision source, CancellationToken cancellation)
    {
        // Uses the window's current password field rather than anything stored on the revision.
        var report = await Task.Run(() => ProfessionalPdf.Verify(source.Path, password));
        new StudioDialog(this, UiText.Get("Verifica firme"), UiText.Get("Integrità della firma, revisione coperta e attendibilità nell'archivio certificati locale."), null, false, null, report.Text, -1, null, null, null, null, "Annulla", null, null).ShowDialog();
        Status.Text = UiText.Get("Verifica completata.");
    }
    private static bool LacksThumbnail(PageTile[] target, int index) => target[index].Thumbnail is null;
    private static BitmapSource[] RenderThumbnailBatch(Revision current, string secret, int[] wanted, CancellationTokenSource request) => PdfEngine.RenderThumbnails(current.Path, secret, wanted, request.Token);
    private async Task ConvertScansAsync(Revision source, int page, CancellationToken cancellation)
    {
        int[] selected = SelectedPages();
        // The "selected pages" choice is offered only when more than one page is selected, because
        // with a single selection it would match the current page.
        string[] choices = selected.Length > 1 ? ["Pagina corrente", "Pagine selezionate", "Intero documento"] : ["Pagina corrente", "Intero documento"];
        var dialog = new StudioDialog(this, "OCR delle scansioni", "PaddleOCR converte il contenuto scansionato in testo modificabile, immagini indipendenti e tabelle riconosciute. Rileva automaticamente la lingua.", null, false, choices, null, -1, null, null, null, null, "Annulla", null, null);
        if (dialog.ShowDialog() != true) { Status.Text = UiText.Get("OCR annullato."); return; }
        // Any other answer, including "Intero documento", falls through to every page index from 0
        // to Pages-1.
        int[] scope = dialog.Values[0] switch
        {
            "Pagina corrente" => [page],
            "Pagine selezionate" => selected,
            _ => Enumerable.Range(0, source.Info.Pages).ToArray()
        };
        var path = work.NewPath(".pdf");
        try
        {
            var progress = new Progress<string>(message => Status.Text = message);
            // A result of zero means no page in scope held scanned content, so nothing is
            // committed.
            if (await Task.Run(() => PdfEngine.ConvertScans(source.Path, path, scope, progress, cancellation), cancellation) == 0)
            {
                Status.Text = UiText.Get("Nessun contenuto scansionato da convertire nelle pagine scelte.");
                return;
            }
            var info = await Task.Run(() => PdfEngine.Inspect(path, null));
            Commit(new Revision(path, info, page, null), false, true);
            Status.Text = UiText.Get("OCR completato. Salva la copia per conservare il risultato.");
        }
        catch
        {
            TryDelete(path);
            throw;
        }
    }
    /// <summary>
    /// Returns Repair=true with null options and summary when the stored options are invalid. Any
    /// other exception from Maintain propagates to the caller.
    /// </summary>
    private async Task<(DocumentVersions.Options? Options, DocumentVersions.Summary? Summary, bool Repair)> ReadHistorySettingsAsync(CancellationToken cancellation)
    {
        (DocumentVersions.Options? Options, DocumentVersions.Summary? Summary, bool Repair) result = default;
        try
        {
            var (options, summary) = await Task.Run(() => versionHistory.Maintain());
            result = (options, summary, false);
        }
        catch (DocumentVersions.InvalidOptionsException) { result.Repair = true; }
        Status.Text = UiText.Get("Impostazioni cronologia");
        return result;
    }
    private static void ShowHistoryUnits(TextBlock units, RadioButton days)
    {
        units.Text = days.IsChecked == true ? UiText.Get("Da 1 a 3650 giorni") : UiText.Get("Da 1 a 999 versioni");
    }
    private static bool TryReadHistoryLimit(TextBox limit, RadioButton days, out int number)
    {
        // Text that parses as an integer still fails when DocumentVersions.ValidLimit rejects it
        // for the chosen unit (days or versions).
        if (int.TryParse(limit.Text, out number)) return DocumentVersions.ValidLimit(days.IsChecked == true, number);
        return false;
    }
    /// <summary>
    /// Follows a validator convention in which null means the input is acceptable and a string is
    /// the message to show.
    /// </summary>
    private static string? ValidateHistoryLimit(TextBox limit, RadioButton days) => TryReadHistoryLimit(limit, days, out _) ? null : "Inserisci un limite valido.";
    private async Task<string?> SaveHistorySettingsAsync(CheckBox enabled, RadioButton days, TextBox limit)
    {
        // The limit is checked again here, so an invalid value never reaches SetOptions.
        if (!TryReadHistoryLimit(limit, days, out var number)) return UiText.Get("Inserisci un limite valido.");
        var selected = new DocumentVersions.Options(enabled.IsChecked == true, days.IsChecked == true, number, true);
        try
        {
            var summary = await Task.Run(() => versionHistory.SetOptions(selected));
            UpdateVersionNotice(selected);
            Status.Text = UiText.Get(summary.CleanupIncomplete ? "Impostazioni salvate. Alcune copie scadute sono ancora presenti." : "Impostazioni della cronologia salvate.");
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return UiText.Get("Impossibile salvare le impostazioni della cronologia.");
        }
    }
    private async Task<DocumentVersions.Entry[]> ListVersionsAsync(string path, CancellationToken cancellation)
    {
        var entries = await Task.Run(() => versionHistory.List(path));
        Status.Text = UiText.Get("Cronologia versioni");
        return entries;
    }
    private async Task CopyVersionAsync(string path, DocumentVersions.Entry selected, string copy, CancellationToken cancellation)
    {
        await Task.Run(() => versionHistory.Copy(path, selected, copy));
    }
    /// <summary>
    /// Returns false only when the user cancels the password prompt. A second password failure
    /// throws.
    /// </summary>
    private async Task<bool> RestoreVersionAsync(string path, string copy, string? secret, string? expected, CancellationToken cancellation)
    {
        PdfEngine.Info info;
        try
        {
            info = await Task.Run(() => PdfEngine.Inspect(copy, secret));
        }
        catch (PdfPasswordException)
        {
            var dialog = new StudioDialog(this, "PDF protetto", "Inserisci la password di apertura.", [("Password", "")], true, null, null, -1, null, null, null, null, "Annulla", null, null);
            if (dialog.ShowDialog() != true) { Status.Text = UiText.Get("Ripristino annullato."); return false; }
            secret = dialog.Values[0];
            info = await Task.Run(() => PdfEngine.Inspect(copy, secret));
        }
        // The fingerprint is taken from the restored copy, and the copy is saved into the history
        // under the original path, checked against the expected value.
        var (fingerprint, stored) = await Task.Run(() => (DocumentVersions.HashFile(copy), versionHistory.Save(path, staging => File.Copy(copy, staging), expected, true)));
        saved = copy;
        fileFingerprint = fingerprint;
        // The password is kept only for protected files, so an unprotected restore clears any
        // earlier one.
        password = info.Protected ? secret : null;
        // Keeps the viewer near its current page, for example page index 7 on a 5-page copy
        // becomes 4.
        Commit(new Revision(copy, info, Math.Clamp(PageIndex, 0, info.Pages - 1), null), true, true);
        Status.Text = stored ? UiText.Get("Versione ripristinata.") : SavedVersionStatus(path, stored);
        return true;
    }
    /// <summary>
    /// Widgets count as the same field when their field names match exactly.
    /// </summary>
    private static bool SameField(ProfessionalPdf.Widget item, ProfessionalPdf.Widget widget) => item.Field.Name == widget.Field.Name;
}
