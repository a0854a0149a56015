/*
 * Lets the four corners of a scanned sheet's outline be adjusted before the page is restored. The
 * image and a transparent canvas of the same pixel size share a Viewbox, so a canvas point divided
 * by the image size is a normalized corner. Dragging a handle, both preset buttons and the first
 * display all go through Place, which stores Correction and redraws outline, handles and status;
 * Restaura closes the dialog only when the corners pass the validity check.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PdfStudioPro;

/// <summary>
/// Shows the sheet outline found on a scanned page and lets its four corners be moved before the
/// page is restored.
/// </summary>
internal sealed class RestoreScanWindow : Window
{
    /// <summary>
    /// Kept so the automatic-detection button can bring back the detected outline and tilt after
    /// corners were moved.
    /// </summary>
    private readonly ScanCorrection automatic;
    private readonly Canvas overlay;
    private readonly Polygon outline;
    private readonly Ellipse[] handles = new Ellipse[4];
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    private readonly double radius;
    /// <summary>
    /// Index of the corner being dragged, -1 when none; a handle follows the mouse only while it
    /// holds the drag.
    /// </summary>
    private int dragging = -1;

    /// <summary>
    /// The detected correction until a corner is moved; then the corners as placed, without tilt,
    /// since the corners already straighten the page.
    /// </summary>
    internal ScanCorrection Correction { get; private set; }

    internal RestoreScanWindow(Window owner, BitmapSource image, ScanCorrection automatic, int pageNo)
    {
        this.automatic = automatic;
        Correction = automatic;
        Owner = owner;
        Title = UiText.Get("Restaura pagina");
        Width = 760;
        Height = 760;
        MinWidth = 480;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(18) };
        var top = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        top.Children.Add(new TextBlock { Text = UiText.Format($"Restaura la pagina {pageNo}"), FontSize = 20, FontWeight = FontWeights.SemiBold });
        top.Children.Add(new TextBlock { Text = UiText.Get("Trascina gli angoli sul contorno del foglio. Il resto viene ritagliato, raddrizzato e schiarito."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        top.Children.Add(status);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var detected = new Button { Content = UiText.Get("Rilevamento automatico"), Margin = new Thickness(0, 0, 6, 0) };
        var whole = new Button { Content = UiText.Get("Foglio intero") };
        var choices = new StackPanel { Orientation = Orientation.Horizontal };
        choices.Children.Add(detected);
        choices.Children.Add(whole);
        var apply = new Button { Content = UiText.Get("Restaura"), MinWidth = 95, IsDefault = true, Style = (Style)FindResource("PrimaryButton") };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(new Button { Content = UiText.Get("Annulla"), IsCancel = true, Margin = new Thickness(0, 0, 6, 0) });
        actions.Children.Add(apply);
        DockPanel.SetDock(choices, Dock.Left);
        bottom.Children.Add(choices);
        bottom.Children.Add(actions);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        // The overlay has the image's pixel size, so a point on it divided by that size is the
        // normalized position the restoration uses.
        overlay = new Canvas { Width = image.PixelWidth, Height = image.PixelHeight, Background = Brushes.Transparent };
        // Handles scale with the image, so they keep a similar size after the Viewbox shrinks it:
        // a 3500×2480 image gives a 50-pixel radius, a 100-pixel handle and a stroke of about
        // 16.7.
        radius = Math.Max(image.PixelWidth, image.PixelHeight) / 70.0;
        var accent = (Brush)FindResource("Accent");
        outline = new Polygon { Stroke = accent, StrokeThickness = radius / 3, Fill = new SolidColorBrush(Color.FromArgb(40, 8, 121, 110)), IsHitTestVisible = false };
        overlay.Children.Add(outline);
        for (int i = 0; i < 4; i++)
        {
            int corner = i;
            var handle = new Ellipse { Width = radius * 2, Height = radius * 2, Fill = Brushes.White, Stroke = accent, StrokeThickness = radius / 3, Cursor = Cursors.SizeAll };
            // Capturing the mouse keeps MouseMove coming to this handle while the pointer runs
            // past its edge or off the canvas; marking the event handled stops it reaching the
            // elements below.
            handle.MouseLeftButtonDown += (_, e) => { dragging = corner; handle.CaptureMouse(); e.Handled = true; };
            // GetPosition on the overlay undoes the Viewbox scaling, so the point is in image
            // pixels.
            handle.MouseMove += (_, e) => { if (dragging == corner) MoveCorner(corner, e.GetPosition(overlay)); };
            handle.MouseLeftButtonUp += (_, _) => { dragging = -1; handle.ReleaseMouseCapture(); };
            handles[i] = handle;
            overlay.Children.Add(handle);
        }
        var view = new Grid();
        view.Children.Add(new Image { Source = image, Width = image.PixelWidth, Height = image.PixelHeight, Stretch = Stretch.Fill });
        view.Children.Add(overlay);
        root.Children.Add(new Border
        {
            Background = Brushes.Gainsboro,
            Padding = new Thickness(12),
            Child = new Viewbox { Stretch = Stretch.Uniform, Child = view }
        });
        Content = root;

        detected.Click += (_, _) => Place(this.automatic);
        whole.Click += (_, _) => Place(new ScanCorrection(ScanCorners.Full, 0));
        apply.Click += (_, _) =>
        {
            // The same check the restoration makes, so a crossed outline is fixed here rather
            // than failing later.
            if (Correction.Corners is { IsValid: false })
            {
                status.Text = UiText.Get("Sistema i quattro angoli seguendo il contorno del foglio.");
                return;
            }
            DialogResult = true;
        };
        // The first Place draws the detected outline; until it runs, the polygon and handles have
        // no positions.
        Place(automatic);
    }

    private void MoveCorner(int corner, Point position)
    {
        // Dividing by the overlay size gives a fraction of the image, clamped so a corner dragged
        // outside stays on the edge: on a 2000-pixel-wide overlay, X 2100 gives 1.05, kept at 1,
        // and X -30 gives 0.
        var point = new Point(Math.Clamp(position.X / overlay.Width, 0, 1), Math.Clamp(position.Y / overlay.Height, 0, 1));
        // Tilt is set to 0 because the moved corners straighten the page; a correction without an
        // outline starts from the full sheet.
        Place(new ScanCorrection((Correction.Corners ?? ScanCorners.Full).Move(corner, point), 0));
    }

    /// <summary>
    /// Every change of corners passes here, so Correction, outline, handles and status agree. With
    /// no outline, a tilt of at least 0.2° either way is announced; a smaller one means the page is
    /// only brightened.
    /// </summary>
    private void Place(ScanCorrection correction)
    {
        Correction = correction;
        var corners = correction.Corners ?? ScanCorners.Full;
        outline.Points.Clear();
        for (int i = 0; i < 4; i++)
        {
            // Normalized corners back to overlay pixels: X 0.25 on a 2000-pixel overlay lands at
            // 500.
            var point = new Point(corners[i].X * overlay.Width, corners[i].Y * overlay.Height);
            outline.Points.Add(point);
            Canvas.SetLeft(handles[i], point.X - radius);
            Canvas.SetTop(handles[i], point.Y - radius);
        }
        // Without an outline only the tilt of the text lines can be corrected.
        status.Text = correction.Corners is null && Math.Abs(correction.Tilt) >= 0.2
            ? UiText.Format($"Contorno non trovato: sarà corretta l’inclinazione di {correction.Tilt:0.0}°.")
            : correction.Corners is null
                ? UiText.Get("Contorno non trovato: la pagina sarà solo schiarita, salvo spostare gli angoli.")
                : "";
    }
}
