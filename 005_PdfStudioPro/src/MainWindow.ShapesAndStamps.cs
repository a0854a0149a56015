/*
 * Handles several editing and layout features of the main window: splitting scanned pages,
 * inserting vector review shapes, dragging the ends of a line shape, showing and hiding the
 * command sections and the action rail, the search strip, the save menu and the stamp menu. Shape
 * insertion only prepares state (pendingImage, pendingShape, pendingLineShape) that a later click
 * on the page consumes. Line dragging works on the shared draft fields draftBounds and
 * draftImageAngle. The command pane keeps its last width in commandWidth between CloseSection and
 * ShowSection, and the action rail animates toward railTarget. Resize handlers adjust the limits
 * that the pane and the rail then respect.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using static PdfStudioPro.PdfEngine;
using TextBox = System.Windows.Controls.TextBox;

namespace PdfStudioPro;

public partial class MainWindow
{
    private async void SplitPageClick(object sender, RoutedEventArgs e)
    {
        // Needs an editable document and a page index carried by the menu item's Tag; the document
        // is captured as source so later checks can tell whether it was replaced.
        if (!PagesEditable || Current is not { } source
            || sender is not MenuItem { Tag: int pageIndex }) return;

        BitmapSource bitmap = null; await Run(UiText.Get("Preparazione della divisione…"), async t =>
        {
            // The page is rendered off the UI thread at scale 1 with the limit 1000 only to show a
            // preview; the split itself works on the PDF and not on this bitmap.
            bitmap = await Task.Run(() => PdfEngine.Render(source.Path, null, pageIndex, 1d, 1000, "").Bitmap, t);
        }, false);
        // The render is awaited, so the user may have switched document or lost edit rights in the
        // meantime; in that case the split is dropped.
        if (bitmap is null || Current != source || !PagesEditable) return;

        var dialog = new Window
        {
            Owner = this, Title = UiText.Get("Dividi pagina"),
            Width = 600, Height = 580, MinWidth = 420, MinHeight = 390,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var layout = new DockPanel { Margin = new Thickness(18) };
        // The default seam follows the page shape: a landscape or square preview starts as a left
        // and right split, and a portrait one as top and bottom.
        var side = new RadioButton
        {
            Content = UiText.Get("Sinistra e destra"),
            IsChecked = bitmap.PixelWidth >= bitmap.PixelHeight
        };
        var stacked = new RadioButton
        {
            Content = UiText.Get("Alto e basso"),
            IsChecked = side.IsChecked != true,
            Margin = new Thickness(14, 0, 0, 0)
        };
        var choices = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 12)
        };
        choices.Children.Add(side);
        choices.Children.Add(stacked);
        DockPanel.SetDock(choices, Dock.Top);
        layout.Children.Add(choices);

        var buttons = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        buttons.Children.Add(new Button { Content = UiText.Get("Annulla"), IsCancel = true });
        bool all = false;
        // Two apply buttons share one handler shape; each closure captures its own entire value,
        // so `all` records which button closed the dialog with a true result.
        foreach (bool entire in new[] { false, true })
        {
            var apply = new Button
            {
                Content = entire ? UiText.Get("Applica a tutto il documento") : UiText.Get("Dividi questa pagina"),
                Margin = new Thickness(8, 0, 0, 0)
            };
            apply.Click += (_, _) => { all = entire; dialog.DialogResult = true; };
            buttons.Children.Add(apply);
        }
        DockPanel.SetDock(buttons, Dock.Bottom);
        layout.Children.Add(buttons);

        var picture = new System.Windows.Controls.Image { Source = bitmap };
        var seam = new Line
        {
            Stroke = System.Windows.Media.Brushes.Teal, StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            IsHitTestVisible = false
        };
        var view = new Grid();
        view.Children.Add(picture);
        view.Children.Add(seam);
        layout.Children.Add(view);

        // Draws the dashed seam across the middle of the preview grid, vertical for a left and
        // right split and horizontal otherwise; it runs again on resize and whenever either radio
        // button becomes checked, so the line matches both size and choice.
        void PlaceSeam()
        {
            bool vertical = side.IsChecked == true;
            seam.X1 = vertical ? view.ActualWidth / 2 : 0;
            seam.Y1 = vertical ? 0 : view.ActualHeight / 2;
            seam.X2 = vertical ? view.ActualWidth / 2 : view.ActualWidth;
            seam.Y2 = vertical ? view.ActualHeight : view.ActualHeight / 2;
        }
        view.SizeChanged += (_, _) => PlaceSeam();
        side.Checked += (_, _) => PlaceSeam();
        stacked.Checked += (_, _) => PlaceSeam();
        dialog.Content = layout;
        // The modal dialog blocks, and the document is checked again because the state may have
        // changed before it closed.
        if (dialog.ShowDialog() != true || Current != source || !PagesEditable) return;

        bool splitVertically = side.IsChecked == true;
        int[] indexes = all
            ? Enumerable.Range(0, source.Info.Pages).ToArray()
            : [pageIndex];
        // When every page is split, each earlier page becomes two, so the chosen page moves to
        // twice its index; for example index 3 becomes pages 6 and 7, and the pair [selected,
        // selected + 1] picks out both halves.
        int selected = all ? pageIndex * 2 : pageIndex;
        await Edit(PageText(indexes.Length, "Pagina divisa.", "Pagine divise."), selected,
            (path, t) => PdfEngine.SplitScanPages(source.Path, path, indexes, splitVertically, t),
            null, [selected, selected + 1], true);
    }

    private void InsertReviewShape(object sender, RoutedEventArgs e)
    {
        // The image check matters because placing a shape later relies on the page preview being
        // present.
        if (!PagesEditable || image is null) return;
        var ink = new SolidColorBrush(Color.FromRgb(8, 121, 110));
        // The picker is a light popup under ShapeButton; StaysOpen false makes it close when the
        // user clicks elsewhere.
        var popup = new Popup
        {
            PlacementTarget = ShapeButton,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Child = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = ink, BorderThickness = new Thickness(1),
                Child = new UniformGrid
                {
                    Columns = 4, Margin = new Thickness(5)
                }
            }
        };
        var panel = (UniformGrid)((Border)popup.Child).Child;
        // Each entry of CommonShapes gives a localized name, path markup for Geometry.Parse, and a
        // flag marking line shapes, which get end grips while being edited.
        foreach (var (name, geometryText, line) in CommonShapes)
        {
            var geometry = Geometry.Parse(geometryText);
            var path = new System.Windows.Shapes.Path
            {
                Data = geometry, Width = 32, Height = 22, Stretch = System.Windows.Media.Stretch.Uniform,
                Stroke = ink, StrokeThickness = 1.8
            };
            var label = UiText.Get(name);
            var button = new Button
            {
                Content = path, ToolTip = label, Margin = new Thickness(3),
                Width = 48, Height = 40
            };
            AutomationProperties.SetName(button, label);
            // Choosing a shape does not insert it: the popup closes, any earlier placement is
            // reset, and the rendered shape waits in pendingImage until the next click on the
            // page, signalled by the cross cursor.
            button.Click += (_, _) =>
            {
                popup.IsOpen = false;
                if (!PagesEditable) return;
                ResetPlacement();
                pendingImage = ShapeImage(geometry, ink, line);
                pendingShape = true;
                pendingLineShape = line;
                Preview.Cursor = Cursors.Cross;
                Status.Text = UiText.Get("Fai clic nella pagina per inserire la forma.");
            };
            panel.Children.Add(button);
        }
        popup.IsOpen = true;
    }

    /// <summary>
    /// Keeps the two line grips on the line's ends; frame.Map gives sheet-relative coordinates,
    /// which are scaled by size and offset by half a grip so each thumb is centred on its point.
    /// </summary>
    private void PositionLineEndpoints(ImageFrame frame, Size size)
    {
        void Place(Thumb thumb, Point point)
        {
            Canvas.SetLeft(thumb, point.X * size.Width - thumb.Width / 2);
            Canvas.SetTop(thumb, point.Y * size.Height - thumb.Height / 2);
        }
        LineStartGrip.Visibility = LineEndGrip.Visibility = editingLineShape
            ? Visibility.Visible : Visibility.Collapsed;
        if (!editingLineShape) return;
        // 0.09375 and 0.90625 are 60 and 580 pixels of the 640-pixel-wide bitmap ShapeImage draws,
        // taken at half height; they must match the same constants in StartLineEndpoint and the
        // 0.8125 gap used in MoveLineEndpoint.
        Place(LineStartGrip, frame.Map(new Point(0.09375, 0.5), size));
        Place(LineEndGrip, frame.Map(new Point(0.90625, 0.5), size));
    }

    private void StartLineEndpoint(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        var size = new Size(Sheet.Width, Sheet.Height);
        // The grip that is not dragged stays fixed: dragging the start grip pins the end point at
        // .90625, and dragging the end grip pins the start at .09375.
        double localX = ReferenceEquals(sender, LineStartGrip) ? .90625 : .09375;
        var point = new ImageFrame(draftBounds, draftImageAngle).Map(new Point(localX, .5), size);
        // Stored in sheet pixels so MoveLineEndpoint can compare it directly with the mouse
        // position on DraftLayer.
        fixedLineEndpoint = new Point(point.X * size.Width, point.Y * size.Height);
    }

    private void MoveLineEndpoint(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        // The dragged end follows the clamped pointer instead of the thumb's own delta, so it
        // never leaves the sheet.
        var movedEndpoint = ClampPoint(Mouse.GetPosition(DraftLayer));
        var start = ReferenceEquals(sender, LineStartGrip) ? movedEndpoint : fixedLineEndpoint;
        var end = ReferenceEquals(sender, LineEndGrip) ? movedEndpoint : fixedLineEndpoint;
        var delta = end - start;
        // Ends closer than 8 pixels are ignored, which keeps the angle from jumping and the width
        // from collapsing when the two ends nearly meet.
        if (delta.Length < 8) return;

        // The ends sit 0.8125 of the image width apart (0.90625 − 0.09375), so the image width is
        // their distance divided by 0.8125; for example ends 325 pixels apart on a 1000-pixel
        // sheet give a normalized width of 0.4.
        double width = delta.Length / .8125 / Sheet.Width;
        // The box is centred on the midpoint of the two ends, in sheet fractions, and keeps its
        // height; only its width and angle follow the drag.
        draftBounds = new Rect(
            (start.X + end.X) / (2 * Sheet.Width) - width / 2,
            (start.Y + end.Y) / (2 * Sheet.Height) - draftBounds.Height / 2,
            width, draftBounds.Height);
        // Atan2 gives the angle of the line from start to end, turned into degrees for
        // draftImageAngle.
        draftImageAngle = Math.Atan2(delta.Y, delta.X) * 180 / Math.PI;
        UpdateImageGeometry();
    }

    private static BitmapSource ShapeImage(Geometry geometry, Brush ink, bool line)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Shape geometry is drawn ten times larger; line shapes are also shifted 10 geometry
            // units (100 pixels after scaling) upward so they fall inside the shorter 200-pixel
            // bitmap.
            dc.PushTransform(new ScaleTransform(10, 10));
            if (line) dc.PushTransform(new TranslateTransform(0, -10));
            // The stroke has no fill and round caps and joins, so open paths such as lines end
            // cleanly.
            dc.DrawGeometry(null, new Pen(ink, 1.6)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, geometry);
            // The pops must mirror the pushes: the translate is popped only when it was pushed,
            // then the scale.
            if (line) dc.Pop();
            dc.Pop();
        }
        var bitmap = new RenderTargetBitmap(640, line ? 200 : 400, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap read-only, so it can be reused after the pointer click that
        // places it.
        bitmap.Freeze();
        return bitmap;
    }

    // Scegliendo la sezione già aperta la barra comandi si richiude, salvo che sia bloccata.
    private void SelectSection(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        // Read before StopPageAdjustment; when an adjustment was running, clicking the active
        // section only ends it and keeps the pane open instead of closing it.
        bool wasCropping = adjustmentSource is not null;
        StopPageAdjustment();
        if (!wasCropping && ReferenceEquals(activeSection, button))
        {
            if (PinActions.IsChecked != true) { CloseSection(sender, e); return; }
        }
        ShowSection(button, (string)button.Tag);
    }

    private void ShowSection(Button button, string section)
    {
        // Only one section button is highlighted: the old one returns to its style background
        // before the new one is coloured.
        if (activeSection is not null) activeSection.ClearValue(BackgroundProperty);
        activeSection = button;
        button.Background = new SolidColorBrush(Color.FromRgb(13, 126, 104));
        CommandTitle.Text = UiText.Get(section);
        // Command groups whose Tag equals the section name are shown; all others are collapsed.
        foreach (FrameworkElement group in CommandGroups.Children) group.Visibility =
            Equals(group.Tag, section) ? Visibility.Visible : Visibility.Collapsed;
        // The pane was closed, so it gets back the width saved by CloseSection and slides 10
        // pixels in while fading in over 150 ms; a pane that is already open just swaps its
        // groups.
        if (CommandPane.Visibility != Visibility.Visible)
        {
            CommandColumn.Width = commandWidth;
            var slide = new TranslateTransform(-10, 0);
            CommandPane.RenderTransform = slide;
            slide.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-10, 0, TimeSpan.FromMilliseconds(150)));
            CommandPane.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
        }
        CommandColumn.MinWidth = commandPaneMinWidth;
        CommandPane.Visibility = CommandSplitter.Visibility = Visibility.Visible;
        RefreshActionRail();
    }

    private void CloseSection(object sender, RoutedEventArgs e)
    {
        if (activeSection is null) return;
        StopPageAdjustment();
        activeSection.ClearValue(BackgroundProperty);
        activeSection = null;
        // The current width is saved so that ShowSection can reopen the pane at the size the user
        // left it.
        commandWidth = CommandColumn.Width;
        // MinWidth is reset before the width is set to zero, since a non-zero minimum would keep
        // the column from collapsing.
        CommandColumn.MinWidth = 0;
        CommandColumn.Width = new GridLength(0);
        CommandPane.Visibility = CommandSplitter.Visibility = Visibility.Collapsed;
        RefreshActionRail();
    }

    private void PinChanged(object sender, RoutedEventArgs e)
    {
        SetPinLabel();
        RefreshActionRail();
    }

    private void SetPinLabel()
    {
        // The hint describes what clicking will do: unlock when pinned, lock otherwise.
        string tip = UiText.Get(PinActions.IsChecked == true
            ? "Sblocca la barra Strumenti"
            : "Blocca aperta la barra Strumenti");
        CommandHelp.SetHint(PinActions, tip);
        AutomationProperties.SetName(PinActions, tip);
    }

    private void ActionRailEnter(object sender, MouseEventArgs e) => RefreshActionRail(true);
    private void ActionRailLeave(object sender, MouseEventArgs e) => RefreshActionRail(false);

    private void RefreshActionRail(bool? mouseOver = null)
    {
        // Guards against calls before the named elements exist, such as a toggle event raised
        // while the window is still loading.
        if (PinActions is null || RailLabels is null) return;
        // Enter and leave pass the pointer state explicitly; other callers fall back to
        // ActionRail.IsMouseOver. A pinned rail stays expanded in either case.
        bool expanded = PinActions.IsChecked == true || (mouseOver ?? ActionRail.IsMouseOver);
        double target = expanded ? expandedRailWidth : 60;
        // Repeated calls with the same target return early, so a running animation is not
        // restarted.
        if (target == railTarget) return;
        railTarget = target;
        double from = ActionRail.Width;
        // Labels appear before widening starts, and they are hidden only when a shrink finishes
        // and the target is still 60, so expanding again mid-animation keeps them.
        if (expanded) RailLabels.Visibility = Visibility.Visible;
        // The local width is set to the target first; the animation uses FillBehavior.Stop, so
        // when it ends the rail keeps that local value.
        ActionRail.Width = target;
        var expansion = new DoubleAnimation(from, target, TimeSpan.FromMilliseconds(150))
        { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop };
        expansion.Completed += (_, _) =>
        {
            if (railTarget == 60) RailLabels.Visibility = Visibility.Collapsed;
        };
        ActionRail.BeginAnimation(WidthProperty, expansion);
    }

    // Riorganizza i comandi degli strumenti di modifica quando la finestra viene ridotta.
    private void ToolbarResized(object sender, SizeChangedEventArgs e)
    {
        if (!e.WidthChanged || EditingCommands is null) return;
        // Below 990 pixels the editing commands move from column 1 of row 0 to a second row
        // spanning all three columns.
        bool narrow = e.NewSize.Width < 990;
        Grid.SetRow(EditingCommands, narrow ? 1 : 0);
        Grid.SetColumn(EditingCommands, narrow ? 0 : 1);
        Grid.SetColumnSpan(EditingCommands, narrow ? 3 : 1);
    }

    private void WorkspaceResized(object sender, SizeChangedEventArgs e)
    {
        if (!e.WidthChanged) return;
        double width = e.NewSize.Width;
        // Two width thresholds apply: below 660 pixels the rail, the expanded action rail, the
        // pane minimum and the document target all shrink, and from 660 up to 760 only the rail is
        // narrower.
        bool narrow = width < 660;
        expandedRailWidth = narrow ? 136 : ExpandedActionRailWidth;
        commandPaneMinWidth = narrow ? 154 : CommandPaneMinWidth;
        Rail.Width = narrow ? 116 : width < 760 ? 132 : 165;
        double documentTarget = narrow ? 145 : MinimumDocumentWidth;
        // The pane may take whatever width the rails, splitter and document target leave; for
        // example at width 600 that is 600 − 136 − 116 − 145, less the splitter, then clamped to
        // at least 154.
        double commandMaximum = width - expandedRailWidth - CommandSplitter.Width
            - Rail.Width - documentTarget;
        // A closed pane keeps a zero minimum so it stays collapsed.
        CommandColumn.MinWidth = activeSection is null ? 0 : commandPaneMinWidth;
        CommandColumn.MaxWidth = Math.Clamp(commandMaximum, commandPaneMinWidth, CommandPaneMaxWidth);
        RefreshActionRail();
    }

    private void OpenSearch(object sender, RoutedEventArgs e)
    {
        // Structured XML tabs use their own find; for other documents the strip opens only when a
        // document is open and no operation or draft is in progress.
        if (activeTab?.Structured?.Xml is not null) { FindInStructured(); return; }
        if (Current is null || operation is not null || DraftInProgress) return;
        SearchStrip.Visibility = Visibility.Visible; SearchBox.Focus(); SearchBox.SelectAll();
    }

    private void CloseSearch(object sender, RoutedEventArgs e)
    {
        // Closing clears the query and results and then renders again, so the search state and the
        // controls agree.
        SearchStrip.Visibility = Visibility.Collapsed; SearchBox.Clear(); query = ""; results = [];
        UpdateControls(); _ = RenderAsync();
    }

    private void OpenSaveMenu(object sender, RoutedEventArgs e)
    {
        // Opens the button's own context menu below it on a normal click, rather than waiting for
        // a right click.
        var menu = SaveMore.ContextMenu; menu.PlacementTarget = SaveMore; menu.Placement = PlacementMode.Bottom; menu.IsOpen = true;
    }

    private async void ShowStampMenu(object sender, RoutedEventArgs e)
    {
        if (!PagesEditable) return;
        // A new menu is built on each click, so stamps saved since the last opening are listed.
        var menu = new ContextMenu { PlacementTarget = ReviewStampButton, Placement = PlacementMode.Bottom };
        var load = new MenuItem { Header = UiText.Get("Registra timbro da immagine…"), Icon = MenuIcon("\uE710") };
        load.Click += async (_, _) =>
        {
            var bitmap = await ChooseImage();
            // The document or page may have changed while the picker was open.
            if (bitmap is null || !PagesEditable || image is null) return;
            // The chosen image goes through the normal image placement flow, and the registering
            // flag then makes the apply button store it as a stamp instead of placing it.
            BeginImageInsertion(new Point(0.32, 0.25), bitmap);
            registeringStamp = true;
            // Fill lets the ghost follow the box as the user resizes it, without keeping the
            // image's own proportions.
            ImageGhost.Stretch = Stretch.Fill;
            ImageDraftTitle.Text = UiText.Get("Registra timbro");
            ApplyImageButton.Content = UiText.Get("Memorizza timbro");
            Status.Text = UiText.Get("Regola dimensioni e rotazione, poi fai clic su Memorizza timbro.");
        };
        menu.Items.Add(load);
        var savedStamps = new MenuItem { Header = UiText.Get("Timbri di testo…"), Icon = CreateStampIcon() };
        savedStamps.Click += InsertReviewStamp;
        menu.Items.Add(savedStamps);
        StampMenuEntry[] stamps = [];
        // Personal stamps are read off the UI thread, and the menu opens only after the read, so
        // it shows the complete list.
        await Run(UiText.Get("Lettura dei timbri…"), async operation =>
        {
            stamps = await Task.Run(ReadPersonalStamps, operation);
        }, false);
        // Edit rights are checked again after the await; if they were lost, the menu is never
        // shown.
        if (!PagesEditable) return;
        // The separator appears only when at least one personal stamp exists.
        if (stamps.Length != 0) menu.Items.Add(new Separator());
        foreach (var entry in stamps)
        {
            var (stamp, preview) = entry;
            var item = new MenuItem { Header = CreateStampMenuHeader(stamp, preview) };
            AutomationProperties.SetName(item, stamp.Name);
            item.Click += (_, _) => InsertPersonalStamp(stamp);
            menu.Items.Add(item);
        }
        ReviewStampButton.ContextMenu = menu; menu.IsOpen = true;
    }

    private System.Windows.Shapes.Path CreateStampIcon() => new()
    {
        Style = (Style)FindResource("ReviewStampIcon"),
        Width = 16, Height = 16
    };

    // L'anteprima del timbro ne rispetta proporzioni e rotazione.
    private StackPanel CreateStampMenuHeader(PersonalStamp stamp, BitmapSource preview)
    {
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        UIElement stampMark = CreateStampIcon();
        if (preview is not null)
        {
            // The aspect ratio is kept between .001 and 1000 so extreme stamp sizes still give a
            // usable preview width.
            double aspect = Math.Clamp(stamp.Width / stamp.Height, .001, 1000);
            var scale = new Viewbox { Stretch = System.Windows.Media.Stretch.Uniform };
            stampMark = scale;
            var image = new System.Windows.Controls.Image
            {
                Source = preview,
                Width = 100 * aspect, Height = 100,
                Stretch = System.Windows.Media.Stretch.Fill,
                LayoutTransform = new System.Windows.Media.RotateTransform(stamp.Angle)
            };
            scale.Child = image;
        }
        // With padding and border, the frame leaves a 64 by 24 area: the 300 by 100 example scales
        // by 0.213 to about 64 by 21, and ClipToBounds cuts off anything larger.
        var previewBorder = new Border
        {
            Width = 72, Height = 32, Margin = new Thickness(0, 2, 8, 2), Padding = new Thickness(3),
            Background = System.Windows.Media.Brushes.White,
            BorderBrush = System.Windows.Media.Brushes.LightGray, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3), ClipToBounds = true, Child = stampMark
        };
        header.Children.Add(previewBorder);
        header.Children.Add(new TextBlock { Text = stamp.Name, VerticalAlignment = VerticalAlignment.Center });
        return header;
    }

    private static BitmapSource ReadStampPreview(byte[] png)
    {
        try
        {
            using var stream = new MemoryStream(png);
            var bitmap = new BitmapImage();
            bitmap.BeginInit(); bitmap.StreamSource = stream;
            // OnLoad decodes the data during EndInit, so the stream can be disposed when the
            // method returns, and DecodePixelWidth 144 keeps the decoded preview small.
            bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.DecodePixelWidth = 144;
            bitmap.EndInit(); bitmap.Freeze(); return bitmap;
        }
        catch (Exception e) when (e is FormatException or IOException or NotSupportedException) { return null; }
    }
}
