/*
 * Lists the archived versions of one PDF, previews the selected version page by page, and lets the
 * user delete versions, edit history settings, or pick one version to save as a copy or restore.
 * Changing the selection or clicking a page button starts PreviewSelected. It copies the version
 * to a temporary file on a worker thread and renders one page, and the render counter discards
 * results from superseded requests. The busy flag is raised while settings or deletion are
 * awaited; it disables the controls and blocks closing. Export and restore set Selected and
 * Restore, then close the dialog with DialogResult true so the caller can read them.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

sealed class VersionHistoryWindow : Window
{
    /// <summary>
    /// Storage queried for the listing, copying and deletion of versions; every call is keyed by
    /// document.
    /// </summary>
    readonly DocumentVersions history;
    /// <summary>
    /// The document path is shown in the heading and passed to every history call; the password is
    /// passed to PdfEngine for each preview.
    /// </summary>
    readonly string document, password;
    /// <summary>
    /// Extended selection allows several versions to be deleted together, while preview, export and
    /// restore need exactly one (see Current).
    /// </summary>
    readonly ListBox list = new() { SelectionMode = SelectionMode.Extended };
    readonly Image preview = new() { Stretch = Stretch.Uniform };
    readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 7, 0, 0) };
    readonly TextBlock pageLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 10, 0) };
    readonly Button previous = new() { Content = "‹", MinWidth = 34 };
    readonly Button next = new() { Content = "›", MinWidth = 34 };
    readonly Button export = Action("Salva una copia"), restore = Action("Ripristina"),
                 delete = Action("Elimina selezionate"), deleteAll = Action("Elimina tutte le copie"),
                 settings = Action("Impostazioni cronologia"), close = Action("Annulla");
    /// <summary>
    /// Snapshot of the versions shown; it is replaced after a settings change or a deletion, and
    /// Fill then rebuilds the list.
    /// </summary>
    DocumentVersions.Entry[] entries;
    /// <summary>
    /// closed lets preview results that arrive after the window has gone be dropped.
    /// </summary>
    bool busy, closed;
    /// <summary>
    /// page is the zero-based requested page, and pages is the count from the last successful
    /// render (0 keeps the page buttons disabled). render is bumped on each preview request.
    /// </summary>
    int page, pages, render;

    internal DocumentVersions.Entry Selected { get; private set; }
    internal bool Restore { get; private set; }

    internal VersionHistoryWindow(Window owner, DocumentVersions history, string document, string password, DocumentVersions.Entry[] entries,
        Func<Window, Task<bool>> editSettings)
    {
        this.history = history;
        this.document = document;
        this.password = password;
        this.entries = entries;
        Owner = owner;
        Title = UiText.Get("Cronologia versioni");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // Follows the owner size less 26 px, clamped: an owner 1000 wide gives min(840, max(520,
        // 974)) = 840, and one 400 wide gives 520.
        Width = Math.Min(840, Math.Max(520, owner.ActualWidth - 26));
        Height = Math.Min(675, Math.Max(415, owner.ActualHeight - 26));
        MinWidth = 480; MinHeight = 370;

        DockPanel panel = new() { Margin = new(16), LastChildFill = true };
        Content = panel;
        StackPanel heading = new() { Margin = new(0, 0, 0, 10) };
        DockPanel.SetDock(heading, Dock.Top);
        panel.Children.Add(heading);
        heading.Children.Add(new TextBlock { Text = Title, FontSize = 23, FontWeight = FontWeights.SemiBold });
        heading.Children.Add(new TextBlock {
            Text = System.IO.Path.GetFileName(document), TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = document, Foreground = Brushes.DimGray
        });
        WrapPanel commands = new() { HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 7, 0, 0) };
        DockPanel.SetDock(commands, Dock.Bottom);
        panel.Children.Add(commands);
        // In the right-aligned WrapPanel, this order fixes the left-to-right order of the buttons.
        foreach (Button command in new[] { delete, deleteAll, export, restore, settings, close })
            commands.Children.Add(command);
        // Replaces the text label with a glyph, so the tooltip and automation name below carry the
        // label.
        settings.Content = new TextBlock {
            Text = "\uE713", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 17,
            Foreground = new SolidColorBrush(Color.FromRgb(8, 121, 110))
        };
        settings.ToolTip = UiText.Get("Impostazioni cronologia");
        System.Windows.Automation.AutomationProperties.SetName(settings, UiText.Get("Impostazioni cronologia"));
        restore.Style = (Style)owner.FindResource("PrimaryButton");
        close.IsCancel = true;
        // Docked at the bottom after the commands, so the message sits just above them.
        DockPanel.SetDock(message, Dock.Bottom);
        panel.Children.Add(message);
        System.Windows.Automation.AutomationProperties.SetLiveSetting(message, System.Windows.Automation.AutomationLiveSetting.Polite);

        Grid content = new();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new(215), MinWidth = 165 });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        // Added last so LastChildFill gives the grid all remaining space.
        panel.Children.Add(content);
        System.Windows.Automation.AutomationProperties.SetName(list, UiText.Get("Versioni archiviate"));
        content.Children.Add(list);
        // This local shadows the preview field, so the Image is reached as this.preview.
        DockPanel preview = new() { Margin = new(12, 0, 0, 0), Background = (Brush)owner.FindResource("Canvas") };
        Grid.SetColumn(preview, 1);
        content.Children.Add(preview);
        StackPanel pageBar = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(4) };
        DockPanel.SetDock(pageBar, Dock.Bottom);
        // Added before the image so the page bar docks at the bottom and the image fills the rest.
        preview.Children.Add(pageBar);
        pageBar.Children.Add(previous); pageBar.Children.Add(pageLabel); pageBar.Children.Add(next);
        System.Windows.Automation.AutomationProperties.SetName(previous, UiText.Get("Pagina precedente"));
        System.Windows.Automation.AutomationProperties.SetName(next, UiText.Get("Pagina successiva"));
        System.Windows.Automation.AutomationProperties.SetName(this.preview, UiText.Get("Anteprima della versione"));
        this.preview.Margin = new(8);
        preview.Children.Add(this.preview);

        // Resetting pages keeps the page buttons disabled until the new version's page count is
        // known, and the preview starts from page one.
        list.SelectionChanged += (_, _) => { page = pages = 0; _ = PreviewSelected(); };
        // page may briefly leave the valid range; PreviewSelected clamps it after rendering.
        previous.Click += (_, _) => { page--; _ = PreviewSelected(); };
        next.Click += (_, _) => { page++; _ = PreviewSelected(); };
        export.Click += (_, _) => SelectAction(false);
        restore.Click += (_, _) => SelectAction(true);
        delete.Click += async (_, _) => await DeleteEntries(false);
        deleteAll.Click += async (_, _) => await DeleteEntries(true);
        // The list is reloaded off the UI thread only when the settings editor reports true.
        settings.Click += async (_, _) => {
            busy = true; RefreshControls();
            try
            {
                if (await editSettings(this))
                {
                    this.entries = await Task.Run(() => history.List(document));
                    Fill();
                }
            }
            catch (Exception caught) when (caught is IOException or UnauthorizedAccessException) { message.Text = UiText.Get("Impossibile accedere alla cronologia delle versioni."); }
            finally { busy = false; RefreshControls(); }
        };
        // Closing is refused while an awaited operation is in progress, so it cannot finish on a
        // closed window.
        Closing += (_, e) => e.Cancel = busy;
        Closed += (_, _) => closed = true;
        Fill();
    }

    static Button Action(string label) => new() { Content = UiText.Get(label), Margin = new(4, 4, 0, 0) };
    /// <summary>
    /// Null unless exactly one item is selected; the entry comes from the Tag that Fill sets.
    /// </summary>
    DocumentVersions.Entry? Current => list.SelectedItems.Count == 1 ? (list.SelectedItem as ListBoxItem)?.Tag as DocumentVersions.Entry : null;

    /// <summary>
    /// Uses the current culture; 500 bytes shows "0 KB", and 3,000,000 bytes is 2.86 MB, shown as
    /// "2.9 MB".
    /// </summary>
    internal static string SizeText(long bytes) => bytes < 1048576
        ? (bytes / 1024d).ToString("N0") + " KB" : (bytes / 1048576d).ToString("N1") + " MB";

    void Fill()
    {
        list.Items.Clear();
        foreach (var entry in entries)
        {
            StackPanel stack = new();
            stack.Children.Add(new TextBlock { Text = entry.SavedAt.ToLocalTime().ToString("g"), FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock { Text = SizeText(entry.Size), Foreground = Brushes.DimGray });
            list.Items.Add(new ListBoxItem { Tag = entry, Content = stack, Padding = new(7, 5, 6, 6) });
        }
        // Selecting the first item raises SelectionChanged, which starts its preview.
        list.SelectedIndex = entries.Length == 0 ? -1 : 0;
        RefreshControls();
        if (entries.Length == 0) message.Text = UiText.Get("Non ci sono ancora versioni archiviate per questo PDF.");
    }

    void RefreshControls()
    {
        export.IsEnabled = restore.IsEnabled = !busy && Current is not null;
        delete.IsEnabled = !busy && list.SelectedItems.Count > 0;
        deleteAll.IsEnabled = !busy && entries.Length != 0;
        // Page navigation needs a known page count from a completed render.
        previous.IsEnabled = !busy && Current is not null && pages > 0 && page > 0;
        next.IsEnabled = !busy && Current is not null && pages > 0 && page + 1 < pages;
        list.IsEnabled = close.IsEnabled = settings.IsEnabled = !busy;
    }

    async Task PreviewSelected()
    {
        // token identifies this request; requested freezes the page so later clicks don't change
        // what this call renders.
        int token = ++render, requested = page;
        preview.Source = null;
        pageLabel.Text = "";
        RefreshControls();
        var entry = Current;
        if (entry is null)
        {
            message.Text = UiText.Get(entries.Length == 0 ? "Non ci sono ancora versioni archiviate per questo PDF." : "Seleziona una sola versione per vederne l’anteprima.");
            return;
        }
        message.Text = UiText.Get("Caricamento anteprima…");
        try
        {
            // Rapid clicks or selection changes are coalesced: only a request not superseded
            // within 80 ms goes on to render.
            await Task.Delay(80);
            if (closed || token != render) return;
            (BitmapSource bitmap, int count) = await Task.Run(() => {
                using WorkFolder work = new();
                string temp = work.NewPath(".pdf");
                history.Copy(document, entry, temp);
                var info = PdfEngine.Inspect(temp, password);
                // The page is clamped to the version's count, so a request for index 7 on a 5-page
                // version renders index 4.
                return (PdfEngine.Render(temp, password, Math.Clamp(requested, 0, info.Pages - 1), 1.4, 1350).Bitmap, info.Pages);
            });
            // The result is dropped if the window closed or a newer request started meanwhile.
            if (closed || token != render) return;
            preview.Source = bitmap;
            // page is re-clamped to the rendered page, and the label is one-based: index 4 of 5
            // shows "5 / 5".
            pages = count; page = Math.Clamp(requested, 0, count - 1); pageLabel.Text = $"{page + 1} / {count}"; message.Text = "";
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            if (!closed && token == render)
            {
                // Clearing pages disables page navigation after a failed render.
                pages = 0;
                message.Text = caught is PdfPasswordException
                    ? UiText.Get("L’anteprima richiede la password di questa versione. Usa Salva una copia per aprirla separatamente.")
                    : UiText.Get("Impossibile caricare l’anteprima della versione.");
            }
        }
        finally
        {
            // Only the latest request on a live window touches the controls.
            if (!closed && token == render) RefreshControls();
        }
    }

    void SelectAction(bool restoreFile)
    {
        // Ignored while busy or unless exactly one version is selected.
        if (Current is not { } entry || busy) return;
        Selected = entry;
        Restore = restoreFile;
        // Setting DialogResult closes the dialog, and the caller then reads Selected and Restore.
        DialogResult = true;
    }

    async Task DeleteEntries(bool all)
    {
        if (busy) return;
        // Delete-all takes the whole snapshot; otherwise the entries are collected from the Tags
        // of the selected items.
        var selected = all ? entries : list.SelectedItems.OfType<ListBoxItem>().Select(item => item.Tag).OfType<DocumentVersions.Entry>().ToArray();
        if (selected.Length == 0) return;
        string question = selected.Length == 1 ? UiText.Get("Eliminare definitivamente questa copia archiviata?")
            : UiText.Format($"Eliminare definitivamente {selected.Length} copie archiviate?");
        // No is the default button, so pressing Enter does not delete anything.
        if (MessageBox.Show(this, question, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        busy = true; RefreshControls();
        try
        {
            (int failed, entries) = await Task.Run(() => (history.Delete(document, selected), history.List(document)));
            Fill();
            if (failed > 0) MessageBox.Show(this, UiText.Get("Alcune copie non sono state eliminate. Riprova."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        {
            // On failure entries is left unchanged, so the list still shows the previous snapshot.
            message.Text = UiText.Get("Impossibile eliminare le copie selezionate.");
        }
        finally { busy = false; RefreshControls(); }
    }
}
