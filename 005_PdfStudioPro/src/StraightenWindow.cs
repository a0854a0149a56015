using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PdfStudioPro;

/// <summary>
/// Chooses the straightening of a page on its preview: the angle, and whether the sheet grows or
/// the content shrinks to keep the rotated edges.
/// </summary>
internal sealed class StraightenWindow : Window
{
    private readonly BitmapSource source;
    /// <summary>
    /// Limited to ±15°. Snapping to 0.1 ticks puts button clicks and drags on tenths of a degree.
    /// </summary>
    private readonly Slider angle = new() { Minimum = -15, Maximum = 15, SmallChange = 0.1, LargeChange = 1, TickFrequency = 0.1, IsSnapToTickEnabled = true, MinWidth = 260, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock value = new() { MinWidth = 56, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
    private readonly CheckBox expand = new() { Content = UiText.Get("Allarga il foglio invece di ridurre il contenuto"), Margin = new Thickness(0, 8, 0, 8) };
    private readonly Grid sheet = new() { Background = Brushes.White, ClipToBounds = true };
    private readonly Image page;
    private readonly Canvas guides = new() { IsHitTestVisible = false };

    /// <summary>The angle is kept to tenths of a degree, the slider's step.</summary>
    internal Straightening Adjustment => new(Math.Round(angle.Value, 1), expand.IsChecked == true);

    internal StraightenWindow(Window owner, BitmapSource source, string label, Straightening adjustment = default)
    {
        this.source = source;
        Owner = owner;
        Title = UiText.Get("Raddrizza");
        Width = 760;
        Height = 720;
        MinWidth = 480;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(18) };
        var top = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        top.Children.Add(new TextBlock { Text = label, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        top.Children.Add(new TextBlock { Text = UiText.Get("Ruota finché le righe del documento sono parallele alla griglia."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var bottom = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var left = new Button { Content = "−0,1°", MinWidth = 52 };
        var right = new Button { Content = "+0,1°", MinWidth = 52, Margin = new Thickness(6, 0, 0, 0) };
        var reset = new Button { Content = UiText.Get("Azzera") };
        row.Children.Add(new TextBlock { Text = UiText.Get("Angolo"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        row.Children.Add(angle);
        row.Children.Add(value);
        row.Children.Add(left);
        row.Children.Add(right);
        row.Children.Add(new Border { Width = 6 });
        row.Children.Add(reset);
        bottom.Children.Add(row);
        bottom.Children.Add(expand);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        var apply = new Button { Content = UiText.Get("Raddrizza"), MinWidth = 95, IsDefault = true, Style = (Style)FindResource("PrimaryButton") };
        actions.Children.Add(new Button { Content = UiText.Get("Annulla"), IsCancel = true, Margin = new Thickness(0, 0, 6, 0) });
        actions.Children.Add(apply);
        bottom.Children.Add(actions);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        // The page keeps its pixel size inside the sheet; the Viewbox fits both to the window.
        page = new Image
        {
            Source = source,
            Width = source.PixelWidth,
            Height = source.PixelHeight,
            Stretch = Stretch.Fill,
            RenderTransformOrigin = new Point(0.5, 0.5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        sheet.Children.Add(page);
        sheet.Children.Add(guides);
        root.Children.Add(new Border
        {
            Background = Brushes.Gainsboro,
            Padding = new Thickness(12),
            Child = new Viewbox { Stretch = Stretch.Uniform, Child = sheet }
        });
        Content = root;

        // The initial values are set before the handlers are attached, so Update runs only once,
        // at the end, after the page exists.
        angle.Value = adjustment.Angle;
        expand.IsChecked = adjustment.Expand;
        angle.ValueChanged += (_, _) => Update();
        expand.Checked += (_, _) => Update();
        expand.Unchecked += (_, _) => Update();
        // Going through the slider means its range and tick snapping also apply to button clicks.
        left.Click += (_, _) => angle.Value -= 0.1;
        right.Click += (_, _) => angle.Value += 0.1;
        reset.Click += (_, _) => angle.Value = 0;
        apply.Click += (_, _) => DialogResult = true;
        Update();
    }

    /// <summary>Shows the page as the engine will place it: rotated about its centre, then scaled
    /// to the sheet that Fit gives.</summary>
    private void Update()
    {
        var adjustment = Adjustment;
        // Fit gives the sheet size and the scale the engine will use for these pixel dimensions.
        var (width, height, scale) = adjustment.Fit(source.PixelWidth, source.PixelHeight);
        // The page is centred in the sheet and the sheet clips, so rotated corners that fall
        // outside are cut off as they would be on the page.
        sheet.Width = width;
        sheet.Height = height;
        var transform = new TransformGroup();
        // Scale and then rotate, both about the page centre set by RenderTransformOrigin.
        transform.Children.Add(new ScaleTransform(scale, scale));
        transform.Children.Add(new RotateTransform(adjustment.Angle));
        page.RenderTransform = transform;
        value.Text = $"{adjustment.Angle:0.0}°";

        // A fixed grid of ten cells each way, drawn over the sheet and not rotated with the page.
        guides.Children.Clear();
        var ink = new SolidColorBrush(Color.FromArgb(150, 8, 121, 110));
        double thickness = Math.Max(width, height) / 700;
        // Steps 1 to 9 draw only the inner lines; the sheet's edges close the ten cells.
        for (int step = 1; step < 10; step++)
        {
            guides.Children.Add(new Line { X1 = width * step / 10, Y1 = 0, X2 = width * step / 10, Y2 = height, Stroke = ink, StrokeThickness = thickness });
            guides.Children.Add(new Line { X1 = 0, Y1 = height * step / 10, X2 = width, Y2 = height * step / 10, Stroke = ink, StrokeThickness = thickness });
        }
    }
}
