/*
 * Shows two PDFs side by side one page at a time. Each page is rendered on a worker thread, and
 * when both documents have that page, a pixel diff is painted over the second one. The toolbar
 * buttons, the checkbox and the Loaded event all call Select, which bumps a generation counter so
 * that only the most recent request updates the images. Diff works only on copied pixel arrays, so
 * it runs inside the worker task and hands back a frozen bitmap with the fraction of changed
 * pixels.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

internal sealed class ComparisonWindow : Window
{
    readonly string original, other;
    /// <summary>
    /// pageCount is the larger of the two counts, so navigation covers the longer document and the
    /// shorter one simply has no page at the higher indices.
    /// </summary>
    readonly int pageCount, originalCount, otherCount;
    readonly Image left = new() { Stretch = Stretch.None };
    readonly Image right = new() { Stretch = Stretch.None };
    readonly TextBlock position = new() { Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock result = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    readonly Button previous = new() { Content = "‹ Indietro" }, next = new() { Content = "Avanti ›" };
    readonly CheckBox changes = new() { Content = UiText.Get("Mostra differenze"), IsChecked = true, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// index is the zero-based page on screen; generation is bumped by every Select call, and each
    /// call keeps its own value as a token to recognise whether it is still the latest request.
    /// </summary>
    int index, generation;
    /// <summary>
    /// Set by the Closed handler so that renders finishing after the window is gone don't touch its
    /// controls.
    /// </summary>
    bool closed;
    internal ComparisonWindow(Window owner, string original, string leftName, string other, int originalCount, int otherCount)
    {
        this.original = original;
        this.other = other;
        this.originalCount = originalCount;
        this.otherCount = otherCount;
        pageCount = Math.Max(originalCount, otherCount);
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Title = UiText.Get("Confronta documenti");
        Width = 1180;
        Height = 760;
        MinWidth = 640;
        MinHeight = 440;
        var root = new DockPanel { Background = (Brush)FindResource("Canvas") };
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12) };
        previous.Click += (_, _) => Select(Math.Max(0, index - 1));
        // Both buttons clamp the target to the range 0 to pageCount - 1, and Select also disables
        // them at the ends.
        next.Click += (_, _) => Select(Math.Min(pageCount - 1, index + 1));
        // Toggling re-runs Select on the same page because the choice between diff and plain page
        // is made inside the render task.
        changes.Checked += (_, _) => Select(index);
        changes.Unchecked += (_, _) => Select(index);
        foreach (FrameworkElement item in new FrameworkElement[] { previous, position, next, changes, result }) toolbar.Children.Add(item);
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);
        var grid = new Grid { Margin = new Thickness(12, 0, 12, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var leftPanel = Column(leftName, left);
        var rightPanel = Column(Path.GetFileName(other), right);
        grid.Children.Add(leftPanel);
        Grid.SetColumn(rightPanel, 2);
        grid.Children.Add(rightPanel);
        root.Children.Add(grid);
        Content = root;
        // The first page is rendered once the window has loaded, not in the constructor.
        Loaded += (_, _) => Select(0);
        Closed += (_, _) => closed = true;
    }
    static DockPanel Column(string name, Image view)
    {
        var panel = new DockPanel { Background = Brushes.White };
        var title = new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = FontWeights.SemiBold, Margin = new Thickness(12) };
        DockPanel.SetDock(title, Dock.Top);
        panel.Children.Add(title);
        panel.Children.Add(new ScrollViewer
        {
            Content = view,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brushes.Gainsboro
        });
        return panel;
    }
    async void Select(int page)
    {
        int token = ++generation;
        index = page;
        position.Text = UiText.Format($"Pagina {index + 1} di {pageCount}");
        previous.IsEnabled = index > 0;
        next.IsEnabled = index + 1 < pageCount;
        // The checkbox is read here on the UI thread and captured by the worker lambda, since a
        // WPF control can't be read from the Task.Run thread.
        bool show = changes.IsChecked == true;
        result.Text = UiText.Get("Confronto…");
        try
        {
            (BitmapSource a, BitmapSource b, string message) = await Task.Run(() =>
            {
                // A page index beyond a document's count yields null, which leaves that side's
                // image empty.
                var first = page < originalCount ? PdfEngine.Render(original, null, page, 0.78, 680, "").Bitmap : null;
                var second = page < otherCount ? PdfEngine.Render(other, null, page, 0.78, 680, "").Bitmap : null;
                if (first == null || second == null)
                    return (first, second, first == null ? "Pagina aggiunta" : "Pagina rimossa");
                (BitmapSource diff, double changed) = Diff(first, second);
                string message = changed == 0 ? "Nessuna differenza visiva" : $"Differenza visiva · {changed:P1} dei pixel";
                return (first, show ? diff : second, message);
            });
            // A newer Select call or a closed window makes this result stale, so it is dropped.
            if (closed || token != generation) return;
            left.Source = a;
            right.Source = b;
            result.Text = message;
        }
        catch (Exception error)
        {
            // Errors are only reported for the current request, matching the stale check above.
            if (!closed && token == generation) result.Text = error.Message;
        }
    }
    /// <summary>
    /// Compares two bitmaps over the union of their sizes. It returns a copy of the second image in
    /// which changed pixels are tinted, plus the share of changed pixels. Pixel buffers are sized
    /// at four bytes per pixel.
    /// </summary>
    internal static (BitmapSource, double) Diff(BitmapSource first, BitmapSource second)
    {
        int width1 = first.PixelWidth, height1 = first.PixelHeight, width2 = second.PixelWidth, height2 = second.PixelHeight;
        int width = Math.Max(width1, width2), height = Math.Max(height1, height2);
        var data1 = new byte[width1 * height1 * 4];
        var data2 = new byte[width2 * height2 * 4];
        first.CopyPixels(data1, width1 * 4, 0);
        second.CopyPixels(data2, width2 * 4, 0);
        var diff = new byte[width * height * 4];
        int changed = 0;
        for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            bool inFirst = x < width1 && y < height1, inSecond = x < width2 && y < height2;
            // Offsets are computed for every position but only read when inFirst or inSecond says
            // the pixel exists in that image.
            int i1 = (y * width1 + x) * 4, i2 = (y * width2 + x) * 4, o = (y * width + x) * 4;
            // A pixel present in only one image counts as changed by default.
            bool pixelChanged = inFirst != inSecond;
            for (int c = 0; c < 3; c++)
            {
                // Where the second image has no pixel, the output shows a light grey of 245 in
                // each of the three colour channels.
                byte fill = inSecond ? data2[i2 + c] : (byte)245;
                diff[o + c] = fill;
                // A pixel changes when any colour channel differs by more than 27, so 200 against
                // 228 counts but 200 against 227 does not.
                if (inFirst && inSecond && Math.Abs(data1[i1 + c] - fill) > 27) pixelChanged = true;
            }
            if (pixelChanged)
            {
                changed++;
                // In Bgr32 order this fades blue and green to a third plus an offset and sets red
                // to 238. A white pixel becomes 140, 129, 238, a red tint over a faded copy.
                diff[o] = (byte)(55 + diff[o] / 3);
                diff[o + 1] = (byte)(44 + diff[o + 1] / 3);
                diff[o + 2] = 238;
            }
        }
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, diff, width * 4);
        bitmap.Freeze();
        // The ratio uses the union area. For example, 960 changed pixels in a 120×80 result give
        // 0.1, shown as 10.0%.
        return (bitmap, (double)changed / (width * height));
    }
}
