/*
 * Keeps the main window's workspace in step with the open document, the page selection, the zoom
 * level and any long-running operation. UpdateControls recomputes every enabled state, label and
 * visibility from the shared fields operation, history, version, zoom and the license. Selection
 * handlers record the page and selection in the current history entry, and they re-render only
 * when the active page changes. Run lets one cancellable operation at a time own the `operation`
 * token source, which Cancel and OnClosing signal. Closing asks about unsaved work first and
 * releases the window's timers and resources only after the window has closed.
 */
using System.Buffers;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Collections.Concurrent;
using CydeVan;
using System.IO.Compression;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Printing;
using Image = System.Windows.Controls.Image;
using ComboBox = System.Windows.Controls.ComboBox;
using DataColumn = System.Data.DataColumn;
using DataGrid = System.Windows.Controls.DataGrid;
using DataTable = System.Data.DataTable;
using DateTimeOffset = System.DateTimeOffset;
using ListBox = System.Windows.Controls.ListBox;
using Path = System.IO.Path;
using Task = System.Threading.Tasks.Task;
using Clipboard = System.Windows.Clipboard;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using ProgressBar = System.Windows.Controls.ProgressBar;
using ToolTip = System.Windows.Controls.ToolTip;
using ColorConverter = System.Windows.Media.ColorConverter;
using InkCanvas = System.Windows.Controls.InkCanvas;
using Color = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;
using RectangleGeometry = System.Windows.Media.RectangleGeometry;
using UserControl = System.Windows.Controls.UserControl;

namespace PdfStudioPro;

public partial class MainWindow
{
    private void UpdateControls()
    {
        // Idle means no Run operation is active and no draft is being edited; most commands below
        // require it.
        bool idle = operation is null && !DraftInProgress;
        DraftFormat.IsEnabled = operation is null;
        DraftBox.IsEnabled = operation is null;
        if (widgetEntry is not null) widgetEntry.Editor.IsEnabled = operation is null;
        ImageBox.IsEnabled = ImageFormat.IsEnabled = FormDraftBox.IsEnabled = FormDraftFormat.IsEnabled = operation is null;
        bool hasPages = Current is not null;
        // A tab can be open without rendered pages when it holds structured content, so open and
        // hasPages differ for such tabs.
        bool open = hasPages || activeTab?.Structured is not null;
        bool documentPages = activeTab?.Structured is null;
        bool structured = activeTab?.Structured is not null;
        bool canCreateDocument = hasPages && idle;
        OpenButton.IsEnabled = idle;
        FileOpenButton.IsEnabled = idle;
        FileRecentButton.IsEnabled = idle;
        LicenseButton.IsEnabled = idle;
        CheckForUpdatesButton.IsEnabled = idle;
        UpdateReviewButton.IsEnabled = idle;
        VersionHistoryButton.IsEnabled = VersionHistoryMenu.IsEnabled = canCreateDocument && documentPages && filePath != null;
        VersionSettingsButton.IsEnabled = idle;
        VersionNoticeSettings.IsEnabled = VersionNoticeDismiss.IsEnabled = idle;
        OcrSettingsButton.IsEnabled = idle;
        UpdateFormRecognitionControls();
        var canEdit = license.CanEdit;
        WelcomeCreateButton.IsEnabled = idle && canEdit;
        BlankPdfButton.IsEnabled = ImageButton.IsEnabled = MergeButton.IsEnabled =
            ScanButton.IsEnabled = idle && canEdit;
        UpdateLicensePresentation(idle, open);
        SearchBox.IsEnabled = SearchButton.IsEnabled = Pages.IsEnabled = canCreateDocument;
        // The |= lets search also work on a structured tab that carries XML, even though no page
        // list exists there.
        SearchButton.IsEnabled |= idle && activeTab?.Structured?.Xml is not null;
        // Structured tabs cannot be saved from here. An open widget entry also allows saving, and
        // a changed document needs an edit-capable license to save.
        SaveButton.IsEnabled = SaveMore.IsEnabled = !structured &&
            (canCreateDocument || WidgetEntryOpen && operation is null) && (!Changed || canEdit);
        // Undo and redo move the version index through history, so they are enabled only while a
        // lower or higher entry exists.
        UndoButton.IsEnabled = canCreateDocument && canEdit && version > 0;
        RedoButton.IsEnabled = canCreateDocument && canEdit && version + 1 < history.Count;
        NextMatch.IsEnabled = canCreateDocument && results.Length > 0;
        FitButton.IsEnabled = canCreateDocument;
        ZoomIn.IsEnabled = canCreateDocument && zoom < 300;
        // Expanded (-1) and fit (0) modes keep zoom-out enabled because Zoom first turns them into
        // a percentage, and 25 is the smallest percentage.
        ZoomOut.IsEnabled = canCreateDocument && (zoom <= 0 || zoom > 25);
        // The zoom field uses -1 for the expanded width mode, 0 for fit-to-viewport, and a
        // positive value for a percentage.
        ZoomLabel.Text = zoom == -1 ? UiText.Get("Espansa") : zoom == 0 ? UiText.Get("Adattata") :
            UiText.Format($"{zoom}%");
        FitButton.Content = UiText.Get(zoom == 0 ? "Espandi" : "Adatta");
        CommandHelp.SetHint(FitButton, UiText.Get(zoom == 0 ? "Espandi al 75% del riquadro" : "Adatta pagina"));
        var selectedPages = hasPages ? SelectedPages() : [];
        StraightenLabel.Text = PageText(selectedPages.Length, "Raddrizza pagina", "Raddrizza pagine");
        InsertPagesLabel.Text = UiText.Get("Inserisci…");
        ReplacePagesLabel.Text = PageText(selectedPages.Length, "Sostituisci pagina selezionata", "Sostituisci pagine selezionate");
        ExtractPagesLabel.Text = PageText(selectedPages.Length, "Estrai pagina selezionata", "Estrai pagine selezionate");
        NumberLabel.Text = PageText(Count, "Numera pagina", "Numera pagine");
        PngAllLabel.Text = PageText(Count, "Esporta pagina in PNG", "Esporta in PNG");
        string rotateLeft = PageText(selectedPages.Length, "Ruota pagina a sinistra", "Ruota pagine a sinistra");
        string rotateRight = PageText(selectedPages.Length, "Ruota pagina a destra", "Ruota pagine a destra");
        CommandHelp.SetHint(RotateLeftButton, rotateLeft);
        CommandHelp.SetHint(RotateRightButton, rotateRight);
        AutomationProperties.SetName(RotateLeftButton, rotateLeft);
        AutomationProperties.SetName(RotateRightButton, rotateRight);
        UpdateWatermarkLabel();
        bool editDocument = canCreateDocument && CanEdit;
        PageToneButton.IsEnabled = RestoreDocumentButton.IsEnabled = editDocument;
        DocumentTabs.IsEnabled = idle;
        DocumentTabs.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        NoDocumentTitle.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        RotateLeftButton.IsEnabled = RotateRightButton.IsEnabled =
            ExtractButton.IsEnabled = InsertPagesButton.IsEnabled = StraightenButton.IsEnabled =
                editDocument && selectedPages.Length > 0;
        SetValue(CanInsertPagesProperty, editDocument);
        ReplacePagesButton.IsEnabled = editDocument && IsRange(selectedPages);
        // Splitting needs at least one selected page after the first, because index 0 cannot start
        // a new part.
        SplitButton.IsEnabled = editDocument && selectedPages.Any(i => i > 0);
        StampButton.IsEnabled = NoteButton.IsEnabled = editDocument;
        OcrButton.IsEnabled = editDocument && !CurrentPageHasOcr;
        bool printable = canCreateDocument && Current is { Info.Protected: false };
        PrintButton.IsEnabled = printable || idle && CanPrintStructured;
        MailPdfButton.IsEnabled = canCreateDocument && !structured;
        ListNotesButton.IsEnabled = canCreateDocument;
        UnderlineButton.IsEnabled = StrikeButton.IsEnabled = ReviewStampButton.IsEnabled =
            ShapeButton.IsEnabled = HeaderFooterButton.IsEnabled = editDocument;
        InfoButton.IsEnabled = VerifyButton.IsEnabled = BookmarkButton.IsEnabled = canCreateDocument;
        VerifyButton.IsEnabled |= idle && activeTab?.Structured?.Envelope is not null;
        PngAllButton.IsEnabled = CompareButton.IsEnabled = WordButton.IsEnabled =
            ExcelButton.IsEnabled = ExcelTableButton.IsEnabled =
            PowerPointButton.IsEnabled = printable && canEdit;
        // Unlock is offered only for a protected PDF that has no signatures.
        UnlockButton.IsEnabled = !structured && canCreateDocument && canEdit && Current is { Info: { Protected: true, Signatures: 0 } };
        CropButton.IsEnabled = CompactButton.IsEnabled = AccessibleButton.IsEnabled = PdfAButton.IsEnabled =
            WatermarkButton.IsEnabled = NumberButton.IsEnabled = InsertImageButton.IsEnabled =
                MarkButton.IsEnabled = FormCreateButton.IsEnabled =
                    FormFlattenButton.IsEnabled = ProtectButton.IsEnabled = editDocument;
        Welcome.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        Viewport.Visibility = hasPages ? Visibility.Visible : Visibility.Collapsed;
        UpdateStructuredNotice(idle);
        CaptureDocument();
        // With several pages selected, the label shows both the selection count and the 1-based
        // active page.
        PageCountLabel.Text = !hasPages ? "" : selectedPages.Length > 1 ?
            UiText.Format($"{selectedPages.Length} selezionate · Pagina {PageIndex + 1} di {Count}") :
            UiText.Format($"Pagina {PageIndex + 1} di {Count}");
    }

    private void SelectPage(object sender, SelectionChangedEventArgs e)
    {
        // changingSelection is set while SelectOnly changes the list itself, so this handler
        // ignores those events and avoids a second render.
        if (!ReferenceEquals(sender, Pages) || changingSelection || Current is null) return;
        var previous = SelectedPages();
        // Tile numbers are 1-based. Without added items (a deselection), the first remaining
        // selected page is used when the active page was dropped, otherwise the active page is
        // kept.
        int page = e.AddedItems.Cast<PageTile>().LastOrDefault()?.Number - 1 ??
            (previous.Length > 0 && !previous.Contains(activePage) ? previous[0] : activePage);
        ShowPageSelection(page, previous, ViewPosition.Top);
    }

    private void ShowPageSelection(int page, int[] selection, ViewPosition position)
    {
        var revision = Current;
        if (revision is null) return;
        bool changed = activePage != page;
        activePage = page;
        // The page and selection are written into the current history entry, so undo and redo
        // return to them.
        history[version] = revision with { Page = page, Selection = selection };
        UpdateControls();
        // Controls always refresh, but rendering and thumbnail loading run only when the active
        // page actually changed.
        if (!changed) return;
        ResetPlacement();
        pendingViewPosition = position;
        _ = RenderAsync();
        LoadThumbnailsAsync();
    }

    private void SelectOnly(PageTile tile, ViewPosition position = ViewPosition.Top)
    {
        changingSelection = true;
        try
        {
            Pages.UnselectAll();
            Pages.SelectedItem = tile;
            Pages.ScrollIntoView(tile);
        }
        finally { changingSelection = false; }
        // Unlike the page list, ShowPageSelection works with 0-based indexes.
        int index = tile.Number - 1;
        ShowPageSelection(index, [index], position);
    }

    private void SizePreview()
    {
        PdfEngine.PageImage? page = image;
        if (page is null || Viewport.ActualWidth <= 0) return;
        // Fit scale leaves a 68 by 54 pixel margin, with each side kept at 1 or more. For a
        // 400×300 page in an 868×654 viewport it is min(800/400, 600/300) = 2.
        double fit = Math.Min(Math.Max(1, Viewport.ActualWidth - 68) / page.Width,
            Math.Max(1, Viewport.ActualHeight - 54) / page.Height);
        // A percentage is divided by 75, so 75% draws the page at its image size. Expanded mode
        // fills 75% of the viewport width, and fit mode never scales above 2.
        double actual = zoom == -1 ? Math.Max(1, Viewport.ActualWidth * .75) / page.Width :
            zoom == 0 ? Math.Min(2, fit) : zoom / 75.0;
        Sheet.Width = page.Width * actual;
        Sheet.Height = page.Height * actual;
        UpdateDraftGeometry();
        UpdateImageGeometry();
        UpdateFormDraftGeometry();
        PositionWidgetEntry();
        PositionPageHotspots();
        DrawTextHighlight();
        DrawReadingSelection();
        // While a drag is in progress the match highlights are left as they are.
        if (dragStart.HasValue) return;
        Highlights.Children.Clear();
        foreach (var rect in page.Matches)
        {
            // Match rectangles are fractions of the page, so they are scaled by the sheet's size
            // in pixels.
            var box = new Rectangle { Width = rect.Width * Sheet.Width, Height = rect.Height * Sheet.Height,
                Fill = new SolidColorBrush(Color.FromArgb(112, 255, 212, 40)) };
            Canvas.SetLeft(box, rect.X * Sheet.Width);
            Canvas.SetTop(box, rect.Y * Sheet.Height);
            Highlights.Children.Add(box);
        }
    }
    private void ViewportResized(object sender, SizeChangedEventArgs e)
    {
        SizePreview();
        // A pending scroll target is applied at Loaded priority, after layout has taken the new
        // size.
        if (pendingViewPosition is not null) Dispatcher.InvokeAsync(PositionViewport, System.Windows.Threading.DispatcherPriority.Loaded);
    }
    private void Zoom(object sender, RoutedEventArgs e)
    {
        int direction = ((Button)sender).Tag is "1" ? 1 : -1;
        // In fit or expanded mode the shown scale is rounded to the nearest 25% step first. A
        // scale of 1.2 gives 1.2*3 = 3.6, which rounds to 4, so 100, and zooming in then gives
        // 125.
        int current = zoom <= 0 ? image is not null ?
            Math.Clamp((int)Math.Round(Sheet.Width / image.Width * 3) * 25, 25, 300) : 100 : zoom;
        zoom = Math.Clamp(current + 25 * direction, 25, 300);
        UpdateControls();
        SizePreview();
        CenterViewport();
    }
    private void Fit(object sender, RoutedEventArgs e)
    {
        // Fit toggles between fit-to-viewport and expanded. Any percentage also switches to fit.
        zoom = zoom == 0 ? -1 : 0;
        UpdateControls();
        SizePreview();
        pendingViewPosition = ViewPosition.Top;
        PositionViewport();
    }
    private async void Search(object sender, RoutedEventArgs e)
    {
        if (Current is not { } revision) return;
        string term = SearchBox.Text.Trim();
        await Run(UiText.Get("Ricerca…"), async cancellation =>
        {
            // An empty term clears the results without searching. The page search runs off the UI
            // thread and honours the operation's cancel token.
            results = term.Length == 0 ? [] : await Task.Run(() =>
                PdfEngine.FindPages(revision.Path, password, term, cancellation), cancellation);
            query = term;
            // Jumping to another page renders through ShowPageSelection. If the first match is
            // already shown, the page is re-rendered directly.
            if (results.Length > 0 && PageIndex != results[0]) SelectOnly(tiles[results[0]]);
            else await RenderAsync();
            Status.Text = term.Length == 0 ? UiText.Get("Ricerca cancellata.") : results.Length == 0 ? UiText.Get("Nessuna corrispondenza nel testo del PDF.") :
                UiText.Format($"Risultati in {results.Length} pagine · «{term}»");
        }, true);
    }
    private void SearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Search(sender, e);
    }
    private void JumpMatch(object sender, RoutedEventArgs e)
    {
        if (results.Length == 0) return;
        // Picks the first result after the current page in results order and wraps to the first
        // result when none follows.
        SelectOnly(tiles[results.FirstOrDefault(index => index > PageIndex, results[0])]);
    }
    private void Undo(object sender, RoutedEventArgs e)
    {
        // These guards repeat the button conditions because the commands can be reached without
        // the buttons.
        if (!license.CanEdit || version <= 0) return;
        ShowRevision(version - 1, false, true);
        Status.Text = UiText.Get("Modifica annullata.");
    }
    private void Redo(object sender, RoutedEventArgs e)
    {
        if (!license.CanEdit || version + 1 >= history.Count) return;
        ShowRevision(version + 1, false, true);
        Status.Text = UiText.Get("Modifica ripristinata.");
    }
    private async Task Run(string message, Func<CancellationToken, Task> action, bool allowCancel = false)
    {
        // Only one operation runs at a time; a call made while another is active returns without
        // running its action.
        if (operation is not null) return;
        var cancellation = new CancellationTokenSource();
        try
        {
            // operation is set before UpdateControls so the refresh disables the commands that
            // require idle.
            operation = cancellation;
            ResetPlacement();
            UpdateControls();
            Status.Text = message;
            CancelButton.Visibility = allowCancel ? Visibility.Visible : Visibility.Collapsed;
            try
            {
                await action(cancellation.Token);
            }
            catch (OperationCanceledException) { Status.Text = UiText.Get("Operazione annullata."); }
            catch (Exception exception)
            {
                // Static-initialization failures are reported with their inner cause's message
                // instead of the wrapper's message.
                Status.Text = exception is TypeInitializationException { InnerException: { } cause } ? cause.Message : exception.Message;
                MessageBox.Show(this, Status.Text, "RG-PdfPro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // operation is cleared here, before the outer finally disposes the token source,
                // so Cancel never reaches a disposed source.
                operation = null;
                CancelButton.Visibility = Visibility.Collapsed;
                UpdateControls();
            }
        }
        finally
        {
            cancellation.Dispose();
        }
    }
    private string? Destination(string filter, string name)
    {
        var dialog = new SaveFileDialog { Filter = filter, FileName = name,
            AddExtension = true, OverwritePrompt = true };
        // Returns null when the user cancels the dialog.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }
    private static void WriteAtomically(string target, Action<string> write)
    {
        // The temporary file is created in the target's directory, so the move that replaces the
        // target stays within one volume.
        string temporary = Path.Combine(Path.GetDirectoryName(target)!, $".rg-{Guid.NewGuid():N}.tmp");
        try
        {
            write(temporary);
            File.Move(temporary, target, true);
        }
        finally { TryDelete(temporary); }
    }

    private static void TryDelete(string path)
    {
        // Only I/O and access errors are swallowed; any other exception still reaches the caller.
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private async Task<bool> ConfirmReplace()
    {
        // A draft in progress takes precedence: the user only confirms discarding it and is not
        // asked about saving.
        if (DraftInProgress)
            return MessageBox.Show(this, UiText.Get("Scartare le modifiche in corso?"),
                UiText.Get("Modifica in corso"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        if (!Changed) return true;
        var prompt = new StudioDialog(this, UiText.Get("Modifiche non salvate"), UiText.Format($"Come vuoi procedere con «{documentName}.pdf»?"),
            options: ["Salva", "Scarta le modifiche"], cancel: "Annulla");
        if (prompt.ShowDialog() != true) return false;
        // Choosing Save and then failing to save leaves the document in place, exactly as
        // cancelling the dialog does.
        if (prompt.Values[0] == "Salva" && !await SaveDocument(false)) return false;
        return true;
    }
    private void Cancel(object sender, RoutedEventArgs e) => operation?.Cancel();
    private async void OnClosing(object sender, CancelEventArgs e)
    {
        // The second pass, started below after confirmation, skips the checks through
        // closingConfirmed.
        if (closingConfirmed || operation is null && !Changed && !DraftInProgress &&
            !documents.Any(tab => tab.Dirty)) return;
        // Because the handler is async void, the close must be cancelled before the first await,
        // or the window would close while the prompt is open.
        e.Cancel = true;
        // A running operation is only cancelled and the window stays open, so the user has to
        // close it again.
        if (operation is not null) { operation.Cancel(); return; }
        if (!await ConfirmDocuments()) return;
        closingConfirmed = true;
        // Close is queued on the dispatcher so it runs after this Closing handler has returned.
        Dispatcher.InvokeAsync(Close);
    }
    private void OnClosed(object sender, EventArgs e)
    {
        // closed marks the window as gone. Update, thumbnail and license work are cancelled or
        // stopped, and the shared disposable resources are released.
        closed = true;
        updateLifetime.Cancel();
        updateLifetime.Dispose();
        thumbnailRequest?.Cancel();
        DisposeInvoiceBrowser();
        work.Dispose();
        licenseRefresh?.Stop();
        licenseUiTimer?.Stop();
        versionMaintenance?.Stop();
        license.Dispose();
    }
}
