using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PdfStudioPro;

/// <summary>The page list's menu and drag reordering, the page view's menu, cropping and the accessible export.</summary>
public partial class MainWindow
{
    private const string PageDragFormat = "PdfStudioPro.Pages";
    private int[]? draggedPages;
    private PageDropMarker? pageDropMarker;

    private void SelectContextPage(object sender, MouseButtonEventArgs e)
    {
        // A right click outside the selection selects that page alone; inside it, the selection
        // stays so the menu acts on all of it.
        if (TileContainer(e.OriginalSource as DependencyObject) is { Content: PageTile tile, IsSelected: false })
            SelectOnly(tile);
    }

    private void PageContextOpening(object sender, ContextMenuEventArgs e)
    {
        if (Current is not { } source || SelectedPages() is not { Length: > 0 } pages) { e.Handled = true; return; }
        // The single-page commands act on the page under the pointer, or on the shown page when
        // the menu opens from the keyboard.
        int page = TileContainer(e.OriginalSource as DependencyObject)?.Content is PageTile tile ? tile.Number - 1 : PageIndex;
        PageContextTitle.Header = pages.Length == 1 ? UiText.Format($"Pagina {pages[0] + 1}") : UiText.Format($"{pages.Length} pagine selezionate");
        PngPageMenu.Tag = SplitPageMenu.Tag = RestorePageMenu.Tag = page;
        CopyPagesMenu.IsEnabled = ExtractPagesMenu.IsEnabled = StraightenPagesMenu.IsEnabled =
            SplitPageMenu.IsEnabled = RestorePageMenu.IsEnabled = PagesEditable;
        PastePagesMenu.IsEnabled = PagesEditable && copiedPages is not null;
        DeletePagesMenu.IsEnabled = PagesEditable && pages.Length < Count;
        PngPageMenu.IsEnabled = license.CanEdit && operation is null && !DraftInProgress && source.Info.Protected == false;
    }

    private void PageDragMove(object sender, MouseEventArgs e)
    {
        if (tileDragStart is not { } start || e.LeftButton != MouseButtonState.Pressed) { tileDragStart = null; return; }
        var travel = e.GetPosition(Pages) - start;
        if (Math.Abs(travel.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(travel.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        tileDragStart = null;
        if (!PagesEditable || SelectedPages() is not { Length: > 0 } pages) return;
        // The drag carries the whole selection; the release that ends it must not reduce it.
        pendingSingle = null;
        draggedPages = pages;
        try { DragDrop.DoDragDrop(Pages, new DataObject(PageDragFormat, pages), DragDropEffects.Move); }
        finally { draggedPages = null; HidePageDropMarker(); }
        e.Handled = true;
    }

    /// <summary>
    /// The gap before the first tile whose vertical midpoint lies below the point, and that tile's
    /// top in list coordinates; past every tile, the gap after the last one measured. Tiles
    /// without a generated container are skipped.
    /// </summary>
    private (int Gap, double Y) PageInsertion(Point point)
    {
        double last = 0;
        for (int index = 0; index < tiles.Length; index++)
        {
            if (Pages.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement item || !item.IsVisible) continue;
            double top = item.TranslatePoint(new Point(), Pages).Y;
            if (point.Y < top + item.ActualHeight / 2) return (index, top);
            last = top + item.ActualHeight;
        }
        return (tiles.Length, last);
    }

    private void PageDragOver(object sender, DragEventArgs e)
    {
        if (draggedPages is null || !e.Data.GetDataPresent(PageDragFormat)) return;
        var point = e.GetPosition(Pages);
        // Near the top or bottom edge the list scrolls, so far pages can be reached while dragging.
        if (FindDescendant<ScrollViewer>(Pages) is { } scroller)
        {
            if (point.Y < 24) scroller.LineUp();
            else if (point.Y > Pages.ActualHeight - 24) scroller.LineDown();
        }
        if (pageDropMarker is null && AdornerLayer.GetAdornerLayer(Pages) is { } layer)
            layer.Add(pageDropMarker = new PageDropMarker(Pages) { IsHitTestVisible = false });
        if (pageDropMarker is not null)
        {
            pageDropMarker.Y = Math.Clamp(PageInsertion(point).Y, 1, Math.Max(1, Pages.ActualHeight - 1));
            pageDropMarker.InvalidateVisual();
        }
        e.Effects = PagesEditable ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void PageDragLeave(object sender, DragEventArgs e)
    {
        // DragLeave also fires when the pointer crosses onto a child element; the marker goes only
        // when the pointer has really left the list.
        if (!new Rect(Pages.RenderSize).Contains(e.GetPosition(Pages))) HidePageDropMarker();
    }

    private async void PageDrop(object sender, DragEventArgs e)
    {
        if (draggedPages is not { } pages || !e.Data.GetDataPresent(PageDragFormat)) return;
        e.Handled = true;
        int gap = PageInsertion(e.GetPosition(Pages)).Gap;
        HidePageDropMarker();
        if (!PagesEditable || Current is not { } current) return;
        int destination = PdfEngine.DestinationAfterRemoval(pages, gap, Count);
        // A block of pages dropped back into its own place changes nothing.
        if (IsRange(pages) && destination == pages[0]) return;
        await Edit(PageText(pages.Length, "Pagina spostata.", "Pagine spostate."), destination,
            output => PdfEngine.MovePages(current.Path, output, pages, gap),
            selection: [.. Enumerable.Range(destination, pages.Length)]);
    }

    private void HidePageDropMarker()
    {
        if (pageDropMarker is null) return;
        AdornerLayer.GetAdornerLayer(Pages)?.Remove(pageDropMarker);
        pageDropMarker = null;
    }

    private static T? FindDescendant<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            if (VisualTreeHelper.GetChild(parent, index) is var child && (child as T ?? FindDescendant<T>(child)) is { } found)
                return found;
        return null;
    }

    private void PreviewContextOpening(object sender, ContextMenuEventArgs e)
    {
        if (Current is null || image is null || Preview.ActualWidth <= 0 || Preview.ActualHeight <= 0) { e.Handled = true; return; }
        // The menu's targets lie under the pointer, or at the page's centre when it opens from
        // the keyboard; positions are fractions of the page.
        var point = e.CursorLeft >= 0 ? Mouse.GetPosition(Preview) : new Point(Preview.ActualWidth / 2, Preview.ActualHeight / 2);
        var normalized = new Point(point.X / Preview.ActualWidth, point.Y / Preview.ActualHeight);
        paragraphPoint = normalized;
        contextImage = readingImages.LastOrDefault(target => target.Bounds.Contains(normalized));
        contextHighlight = pageHighlights?.FirstOrDefault(target => target.Areas.Any(area => area.Contains(normalized)));
        bool edit = PagesEditable && !PageToolActive, text = GlyphAt(readingGlyphs, point, false) >= 0;
        static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;
        ReadCopyMenu.Visibility = Shown(HasReadingSelection);
        ReadEditMenu.Visibility = AddLinkMenu.Visibility = Shown(HasReadingSelection && edit);
        CopyImageMenu.Visibility = SaveImageMenu.Visibility = Shown(contextImage is not null && license.CanEdit && operation is null);
        EditImageMenu.Visibility = Shown(contextImage is not null && edit);
        EditParagraphMenu.Visibility = MoveTextMenu.Visibility = Shown(text && edit && !HasReadingSelection);
        RemoveHighlightMenu.Visibility = Shown(contextHighlight is not null && edit);
        // With nothing to offer at that point, no empty menu opens.
        if (Preview.ContextMenu.Items.OfType<MenuItem>().All(item => item.Visibility != Visibility.Visible)) e.Handled = true;
    }

    private void CropPage(object sender, RoutedEventArgs e)
    {
        if (!PagesEditable || Current is not { } source) return;
        int page = PageIndex;
        BeginArea(UiText.Get("Trascina il rettangolo da mantenere nella pagina. Esc annulla."), area =>
            Edit(UiText.Get("Pagina ritagliata."), page, output => PdfEngine.CropPage(source.Path, output, page, area),
                selection: source.Selection));
    }

    private async void ExportAccessible(object sender, RoutedEventArgs e)
    {
        if (!license.CanEdit || operation is not null || DraftInProgress || Current is not { Info.Protected: false } source) return;
        (string Name, string Tag)[] languages = [("Italiano", "it-IT"), ("English", "en-US"), ("Deutsch", "de-DE"), ("Français", "fr-FR"), ("Español", "es-ES")];
        var dialog = new StudioDialog(this, "Crea PDF di solo testo accessibile",
            "Il PDF conterrà solo il testo, in paragrafi strutturati. Scegli la lingua del documento; le pagine scansionate vengono lette con l’OCR.",
            options: languages.Select(language => language.Name).ToArray(), optionIndex: 0, cancel: "Annulla");
        if (dialog.ShowDialog() != true || Current != source) return;
        string tag = languages.First(language => language.Name == dialog.Values[^1]).Tag, title = documentName;
        string? secret = password;
        var destination = Destination("Documento PDF (*.pdf)|*.pdf", documentName + "-accessibile.pdf");
        if (destination is not null) await ExportAdvanced(destination, UiText.Get("Creazione del PDF accessibile…"),
            stage => AccessiblePdf.Write(source.Path, secret, stage.Target, title, tag, stage.Token), true);
    }
}
