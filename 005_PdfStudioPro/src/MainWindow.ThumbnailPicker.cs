/*
 * Shows a modal window with one tile per page of a PDF file and returns the chosen pages as sorted
 * zero-based indices once the window closes with a positive result. Thumbnails are rendered only
 * when needed: when a tile's image element loads, the eight-page group around it is rendered on a
 * background task, and each item then raises a change notification so its binding shows the image.
 * A shared set of page numbers stops any page from being requested twice. Closing the window
 * cancels a shared token, so renders still in flight stop updating items.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

/// <summary>Modal visual picker for opening/importing PDFPro pages; invalid thumbnails are
/// omitted while shared cancellation stops background finishers.</summary>
internal sealed class ThumbnailPicker : Window
{
    readonly ListBox tiles;
    readonly string source;
    readonly Item[] items;
    readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Holds the one-based numbers of pages already requested; Add returning false is what rejects
    /// a repeat request.
    /// </summary>
    readonly HashSet<int> loading = [];
    /// <summary>
    /// Turns one-based numbers into sorted zero-based indices, so the order of Ctrl or Shift clicks
    /// does not matter: selecting pages 5 and then 2 gives [1, 4].
    /// </summary>
    internal int[] Selection => tiles.SelectedItems.Cast<Item>().Select(item => item.Number - 1).Order().ToArray();
    internal ThumbnailPicker(Window owner, string source, int pages)
    {
        this.source = source;
        items = Enumerable.Range(1, pages).Select(index => new Item(index)).ToArray();
        Owner = owner;
        Title = UiText.Get(pages == 1 ? "Importa pagina" : "Scegli le pagine da importare");
        Width = 510; Height = 640; MinHeight = 330; MinWidth = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DockPanel root = new() { Margin = new Thickness(16) };
        TextBlock instruction = new() { Text = UiText.Get(pages == 1
            ? "Seleziona la miniatura."
            : "Seleziona le miniature con Ctrl o Maiusc."), Margin = new Thickness(0,0,0,12), TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(instruction, Dock.Top);
        root.Children.Add(instruction);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,10,0,0) };
        Button confirm = new() { Content = UiText.Get("Usa pagina selezionata"), IsDefault = true,
            IsEnabled = false, Style = (Style)FindResource("PrimaryButton") };
        Button selectAll = new() { Content = UiText.Get("Seleziona tutte"), Margin = new Thickness(0,0,6,0) };
        if (pages > 1) buttons.Children.Add(selectAll);
        buttons.Children.Add(new Button { Content = UiText.Get("Annulla"), IsCancel = true,
            Margin = new Thickness(0,0,6,0) });
        buttons.Children.Add(confirm);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        FrameworkElementFactory tile = new(typeof(StackPanel));
        tile.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        tile.SetValue(MarginProperty, new Thickness(6));
        FrameworkElementFactory image = new(typeof(Image));
        image.SetValue(WidthProperty, 80d); image.SetValue(HeightProperty, 94d);
        image.SetBinding(Image.SourceProperty, new Binding(nameof(Item.Image)));
        // Starting the render from Loaded on the template image means only tiles that the
        // virtualizing panel actually creates trigger rendering.
        image.AddHandler(LoadedEvent, new RoutedEventHandler(LoadThumbnail));
        FrameworkElementFactory label = new(typeof(TextBlock));
        label.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        label.SetValue(MarginProperty, new Thickness(10,0,0,0));
        label.SetBinding(TextBlock.TextProperty, new Binding(nameof(Item.Number)) { StringFormat = UiText.Get("Pagina {0}") });
        tile.AppendChild(image); tile.AppendChild(label);
        tiles = new() { ItemsSource = items, SelectionMode = SelectionMode.Extended,
            ItemTemplate = new DataTemplate { VisualTree = tile } };
        ScrollViewer.SetCanContentScroll(tiles, true); VirtualizingPanel.SetIsVirtualizing(tiles, true);
        // Confirm stays disabled while nothing is selected, and its label turns plural from two
        // selected tiles upward.
        tiles.SelectionChanged += (_, _) => { confirm.IsEnabled = tiles.SelectedItems.Count > 0;
            confirm.Content = UiText.Get(tiles.SelectedItems.Count <= 1
                ? "Usa pagina selezionata" : "Usa pagine selezionate"); };
        // Preselecting the only page raises SelectionChanged, which enables confirm at once.
        if (pages == 1) tiles.SelectedIndex = 0;
        selectAll.Click += (_, _) => tiles.SelectAll();
        confirm.Click += (_, _) => DialogResult = true;
        root.Children.Add(tiles); Content = root;
        Closed += (_, _) => cancellation.Cancel();
    }

    /// <summary>Renders the eight-page group containing a tile when the tile first loads.</summary>
    async void LoadThumbnail(object sender, RoutedEventArgs e)
    {
        // Skips tiles that already have an image or whose page another load has already claimed.
        if (sender is not FrameworkElement { DataContext: Item item }
            || item.Image != null || !loading.Add(item.Number)) return;
        try
        {
            // Finds the zero-based start of the tile's group: page 11 gives 10 / 8 * 8 = 8, so the
            // group is indices 8 to 15, and with 12 pages Math.Min cuts it to 8 to 11.
            int first = (item.Number - 1) / 8 * 8;
            int[] group = Enumerable.Range(first, Math.Min(8, items.Length - first))
                .Where(index => items[index].Image == null
                               && (index == item.Number - 1 || loading.Add(index + 1))).ToArray();
            CancellationToken token = cancellation.Token;
            BitmapSource[] thumbnails = await Task.Run(
                () => PdfEngine.RenderThumbnails(source, null, group, token), token);
            // Thumbnails line up with group by offset; a null entry leaves its item empty, and the
            // loop stops once the window has closed.
            for (int offset = 0; offset < group.Length && !token.IsCancellationRequested; offset++)
                if (thumbnails[offset] is { } image) items[group[offset]].SetImage(image);
        }
        catch (OperationCanceledException) { }
        catch (Exception failure) when (failure is InvalidOperationException or IOException) { }
    }

    /// <summary>Bindable thumbnail item.</summary>
    sealed class Item(int number) : INotifyPropertyChanged
    {
        /// <summary>
        /// Raising PropertyChanged after setting the image is what makes the tile's Image binding
        /// refresh.
        /// </summary>
        internal void SetImage(BitmapSource image) { Image = image; PropertyChanged?.Invoke(this,
            new PropertyChangedEventArgs(nameof(Image))); }
        public event PropertyChangedEventHandler? PropertyChanged;
        public int Number { get; } = number;
        public BitmapSource? Image { get; private set; }
    }
}
