/*
 * Handles three kinds of pointer work in the main window: marking text by dragging over character
 * boxes, placing and editing an image draft on the page preview, and dropping files or pressing
 * page tiles. For text markup, a press sets highlightAnchor to a glyph index, and the move and
 * release handlers work on text only while it is 0 or more; otherwise they pass the event to the
 * redaction handlers. Releasing the drag saves the collected areas through Edit and
 * ProfessionalPdf.Modify. The image draft keeps its box in draftBounds as fractions of the page
 * from 0 to 1. Every move, resize and rotation updates those fractions or draftImageAngle and then
 * calls UpdateImageGeometry, which turns them into pixels using the Sheet size.
 */
using Microsoft.Win32;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Linq;

namespace PdfStudioPro;

public partial class MainWindow
{
    // MARK: Highlight, underline and strikethrough text

    private void ShowHighlightColors(object sender, RoutedEventArgs e)
    {
        // The menu is built again on every click and opens below MarkButton, with one checkable
        // entry for each palette colour; an entry is checked when its colour equals
        // highlightColor.
        var menu = new ContextMenu
        {
            PlacementTarget = MarkButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };

        foreach (var (name, ink) in HighlightPalette)
        {
            var item = new MenuItem
            {
                Header = UiText.Get(name),
                IsCheckable = true,
                IsChecked = highlightColor == ink,
                Icon = new Rectangle
                {
                    Width = 13, Height = 13, Fill = new SolidColorBrush(ink),
                    RadiusX = 3, RadiusY = 3
                }
            };
            // The lambda captures this iteration's ink. Choosing an entry stores it before markup
            // starts, so MarkupColor(Highlight) uses it both for the preview and for the saved
            // annotation.
            item.Click += async (_, _) =>
            {
                highlightColor = ink;
                await StartTextMarkup(CydeVan.TextMarkupType.Highlight);
            };
            menu.Items.Add(item);
        }

        // Assigning the menu replaces whatever menu MarkButton had before, then opens it at once.
        MarkButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    private async void UnderlineText(object sender, RoutedEventArgs e) =>
        await StartTextMarkup(CydeVan.TextMarkupType.Underline);

    private async void StrikeText(object sender, RoutedEventArgs e) =>
        await StartTextMarkup(CydeVan.TextMarkupType.StrikeOut);

    private async Task StartTextMarkup(CydeVan.TextMarkupType type)
    {
        // Returns silently when pages can't be edited, nothing is rendered or no document is open;
        // source is captured here so the task keeps the document it started with.
        if (!PagesEditable || image is null || Current is not { } source) return;
        ResetPlacement();
        // The page index is copied before the await, so the task works on the page shown when it
        // started.
        var page = PageIndex;
        // Run shows the status text while the task runs; the argument Run passes to the lambda is
        // discarded here.
        await Run(UiText.Get("Lettura del testo…"), _ => BeginInteractiveMarkupAsync(source, page, type));
    }

    private void StartTextHighlight(MouseButtonEventArgs e)
    {
        // With nearest false, a press outside the preview, or farther than the 12-pixel tolerance
        // from every glyph, gives -1 and starts no text drag.
        highlightAnchor = GlyphAt(e.GetPosition(Preview), nearest: false);
        // The press is marked handled even when no glyph was hit, so it does not reach other
        // handlers.
        e.Handled = true;
        if (highlightAnchor < 0) return;
        // Capturing the mouse keeps move and release events arriving after the pointer leaves the
        // preview. The first update highlights from the anchor to itself.
        Preview.CaptureMouse();
        UpdateTextHighlight(highlightAnchor);
    }

    private void DragOnPage(object sender, MouseEventArgs e)
    {
        if (highlightAnchor >= 0)
        {
            // During a drag, nearest is true, so any pointer position snaps to the closest glyph
            // and the selection does not drop out while glyphs exist.
            UpdateTextHighlight(GlyphAt(e.GetPosition(Preview), nearest: true));
            return;
        }
        DragRedaction(sender, e);
    }

    private async void EndPageDrag(object sender, MouseButtonEventArgs e)
    {
        if (highlightAnchor < 0)
        {
            EndRedaction(sender, e);
            return;
        }
        // The release point is applied first. Areas and type are then copied to locals before
        // ResetPlacement, so the commit uses this drag's values whatever that reset clears.
        e.Handled = true;
        UpdateTextHighlight(GlyphAt(e.GetPosition(Preview), nearest: true));
        var areas = highlightAreas;
        var type = markupType;
        ResetPlacement();
        // An empty selection or a closed document saves nothing.
        if (areas.Length == 0 || Current is not { } source) return;
        var page = PageIndex;
        var ink = MarkupColor(type);
        await Edit(UiText.Get(type == CydeVan.TextMarkupType.Underline ? "Testo sottolineato."
            : type == CydeVan.TextMarkupType.StrikeOut ? "Testo barrato." : "Testo evidenziato."),
            page: page,
            action: output => ProfessionalPdf.Modify(source.Path, output, document =>
            {
                // page + 1 is passed because PageIndex starts at 0 while this page lookup starts
                // at 1.
                var target = document.GetPage(page + 1);
                // Each normalized area is converted to page coordinates, and all of them go into
                // one markup call; only the RGB channels of the colour are passed.
                target.AddTextMarkup(type, areas.Select(rect => ProfessionalPdf.Position(target, rect)),
                    CydeVan.Graphics.PdfColor.FromRgb(ink.R, ink.G, ink.B));
            }));
    }

    private void PreviewCaptureLost(object sender, MouseEventArgs e)
    {
        // The -1 check leaves capture losses from other drags, such as redaction, alone. A text
        // drag that loses capture is discarded without saving.
        if (highlightAnchor < 0) return;
        highlightAnchor = -1;
        highlightAreas = [];
        TextHighlightLayer.Children.Clear();
    }

    private void ResetTextHighlight()
    {
        // Unlike PreviewCaptureLost, this also drops the cached glyphs and tolerates a null layer.
        textGlyphs = null;
        highlightAnchor = -1;
        highlightAreas = [];
        TextHighlightLayer?.Children.Clear();
    }

    /// <summary>Nearest character box. The vertical distance counts eight times more, so
    /// dragging across the page follows the line being read, never characters above or
    /// below it.</summary>
    private int GlyphAt(Point position, bool nearest) =>
        GlyphAt(textGlyphs ?? [], position, nearest);
    /// <summary>
    /// The distance is measured in preview pixels from the point to the nearest edge of each box
    /// and is 0 inside it. Example: 10 px to the right and 3 px below gives 100 + 8·9 = 172, which
    /// is over the 144 limit when nearest is false.
    /// </summary>
    private int GlyphAt(PdfEngine.TextGlyph[] glyphs, Point position, bool nearest, double tolerance = 12)
    {
        // A preview with no size yields -1 in both modes; a point outside the preview is rejected
        // only when nearest is false.
        if (Preview.ActualWidth <= 0 || Preview.ActualHeight <= 0 ||
            !nearest && !new Rect(Preview.RenderSize).Contains(position))
            return -1;
        var best = -1;
        // The limit shrinks to the best distance found so far. Because the comparison is strict,
        // ties keep the earlier glyph.
        var limit = nearest ? double.PositiveInfinity : tolerance * tolerance;
        var point = ClampPoint(position);
        for (var i = 0; i < glyphs.Length; i++)
        {
            var rect = glyphs[i].Bounds;
            var dx = Math.Max(0, Math.Max(rect.Left * Preview.ActualWidth - point.X,
                point.X - rect.Right * Preview.ActualWidth));
            var dy = Math.Max(0, Math.Max(rect.Top * Preview.ActualHeight - point.Y,
                point.Y - rect.Bottom * Preview.ActualHeight));
            var distance = dx * dx + 8 * dy * dy;
            if (distance >= limit) continue;
            limit = distance;
            best = i;
        }
        return best;
    }

    private void UpdateTextHighlight(int end)
    {
        // A -1 end or missing glyphs keeps the previous highlight as it is.
        if (end < 0 || textGlyphs is not { } glyphs) return;
        // Areas are recomputed from the fixed anchor on every move, so dragging back shrinks the
        // selection.
        highlightAreas = PdfEngine.HighlightAreas(glyphs, highlightAnchor, end);
        DrawTextHighlight();
    }

    private void DrawTextHighlight()
    {
        TextHighlightLayer.Children.Clear();
        var color = MarkupColor(markupType);
        var marker = markupType == CydeVan.TextMarkupType.Highlight;
        foreach (var area in highlightAreas)
        {
            // A highlight fills the whole area at alpha 108. Underline and strikeout draw a bar 8%
            // of the line height at alpha 230, and never thinner than 1.5 px: a 20 px line gives
            // 1.6 px, a 15 px line gives 1.5 px.
            var pageRect = new Rectangle
            {
                Width = area.Width * Sheet.Width,
                Height = marker ? area.Height * Sheet.Height
                    : Math.Max(1.5, area.Height * Sheet.Height * 0.08),
                Fill = new SolidColorBrush(Color.FromArgb(marker ? (byte)108 : (byte)230,
                    color.R, color.G, color.B))
            };
            Canvas.SetLeft(pageRect, area.Left * Sheet.Width);
            // An underline sits 10% of the line height above the bottom, and a strikeout sits 52%
            // down from the top.
            var top = markupType switch
            {
                CydeVan.TextMarkupType.Underline => area.Bottom - area.Height * 0.1,
                CydeVan.TextMarkupType.StrikeOut => area.Top + area.Height * 0.52,
                _ => area.Top
            };
            Canvas.SetTop(pageRect, top * Sheet.Height);
            TextHighlightLayer.Children.Add(pageRect);
        }
    }

    /// <summary>
    /// Underline and strikeout use fixed colours; only highlight follows the palette choice.
    /// </summary>
    private Color MarkupColor(CydeVan.TextMarkupType type) => type switch
    {
        CydeVan.TextMarkupType.Underline => Color.FromRgb(0x08, 0x79, 0x6E),
        CydeVan.TextMarkupType.StrikeOut => Color.FromRgb(0xB3, 0x34, 0x30),
        _ => highlightColor
    };

    // MARK: Image insertion and resizing

    private bool ImageDraftOpen => ImageBox is { Visibility: Visibility.Visible };

    /// <summary>
    /// The image is loaded now but placed on the next page click, which is signalled by
    /// pendingImage and the cross cursor.
    /// </summary>
    private async void InsertImage(object sender, RoutedEventArgs e)
    {
        if (image is null || !CanEdit) return;
        var pixels = await ChooseImage();
        if (pixels is null) return;
        pendingImage = pixels;
        Preview.Cursor = System.Windows.Input.Cursors.Cross;
        Status.Text = UiText.Get("Fai clic nella pagina per inserire l’immagine.");
    }

    private async void ReplaceDraftImage(object sender, RoutedEventArgs e)
    {
        var pixels = await ChooseImage();
        // The draft may have closed while the dialog and loading ran, so the replacement is
        // applied only if it is still open. Fill stretches stamps and stretched drafts to the box,
        // while Uniform keeps the aspect ratio.
        if (pixels is null || !ImageDraftOpen) return;
        draftImageReplacement = pixels;
        ImageGhost.Stretch = registeringStamp || stretchDraftImage ? Stretch.Fill : Stretch.Uniform;
        ImageGhost.Source = pixels;
    }

    private async Task<System.Windows.Media.Imaging.BitmapSource?> ChooseImage()
    {
        var file = new OpenFileDialog
        {
            Filter = "Immagini (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
        };
        // A cancelled dialog returns null, and loaded stays null if the task never assigns it.
        if (file.ShowDialog(this) != true) return null;
        System.Windows.Media.Imaging.BitmapSource? loaded = null;
        await Run(UiText.Get("Lettura dell’immagine…"), async _ => loaded = await LoadImageFileAsync(file));
        return loaded;
    }

    private void BeginImageInsertion(Point point, System.Windows.Media.Imaging.BitmapSource pixels)
    {
        var source = image!;
        // The pending stamp and shape values are read before ResetPlacement, which runs next.
        var stamp = pendingStamp;
        var shape = pendingLineShape;
        var drawnShape = pendingShape;
        ResetPlacement();
        editingLineShape = shape;
        stretchDraftImage = stamp is not null || drawnShape;
        // By default the width is 34% of the page. A stamp keeps its own size, divided by the
        // page's pixel size.
        var width = stamp is null ? 0.34 : stamp.Width / source.Width;
        // The height keeps the picture's aspect ratio on the page, clamped to 3–45%. Example: a
        // 600×800 page and a 400×200 image give 0.34·600/800·200/400 = 0.1275.
        var height = stamp is null
            ? Math.Clamp(width * source.Width / source.Height * pixels.PixelHeight / pixels.PixelWidth, 0.03, 0.45)
            : stamp.Height / source.Height;
        // If either side exceeds the page, both shrink by the same factor; a stamp 1.2 pages wide
        // is scaled by 1/1.2.
        var fit = 1 / Math.Max(1, Math.Max(width, height));
        width *= fit;
        height *= fit;
        // The click becomes the top-left corner, clamped so the whole box stays on the page.
        draftBounds = new Rect(Math.Clamp(point.X, 0, 1 - width), Math.Clamp(point.Y, 0, 1 - height), width, height);
        // The current preview bitmap is kept so CloseImageDraft can restore it.
        imageBeforeDraft = Preview.Source as System.Windows.Media.Imaging.BitmapSource;
        imageTarget = null;
        draftImageAngle = stamp?.Angle ?? 0;
        draftImageReplacement = pixels;
        ImageGhost.Stretch = stretchDraftImage ? Stretch.Fill : Stretch.Uniform;
        ImageGhost.Source = pixels;
        ShowImageDraft(false);
        // These titles override the generic one that ShowImageDraft just set.
        if (stamp is not null) ImageDraftTitle.Text = UiText.Get("Inserisci timbro");
        else if (drawnShape) ImageDraftTitle.Text = UiText.Get("Inserisci forma");
        UpdateControls();
    }

    private void ShowImageDraft(bool editing)
    {
        // Remove is offered only when an existing image is being edited.
        RemoveImageButton.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        ImageDraftTitle.Text = editing
            ? UiText.Get("Modifica immagine")
            : UiText.Get("Inserisci immagine");
        ApplyImageButton.Content = UiText.Get("Applica");
        ImageFormat.Visibility = ImageRotationOverlay.Visibility = ImageBox.Visibility = Visibility.Visible;
        UpdateImageGeometry();
        Status.Text = UiText.Get("Sposta, ridimensiona o ruota l’immagine. Fai clic fuori per confermare.");
    }

    private async void EditContextImage(object sender, RoutedEventArgs e)
    {
        // No image edit starts while an operation runs or another draft is open.
        if (!CanEdit || operation is not null || DraftInProgress || image is null ||
            Current is not { } source) return;
        await PickPageImage(paragraphPoint, source.Path, PageIndex);
    }

    private async Task PickPageImage(Point point, string source, int page)
    {
        if (image is not { } current) return;
        // An unfrozen bitmap is replaced by a frozen copy, because WPF lets only frozen bitmaps be
        // read outside their own thread.
        var existing = current.Bitmap.IsFrozen ? current.Bitmap
            : (System.Windows.Media.Imaging.BitmapSource)current.Bitmap.GetAsFrozen();
        // The topmost image under the point opens as an image draft; a line shape keeps its kind.
        await Run(UiText.Get("Lettura dell’immagine…"), cancellation =>
            BeginImageEditAsync(source, page, point, existing, cancellation));
    }

    private async Task EditRecognizedTable(RecognizedTable layout, string id, string source, int page)
    {
        // The table is applied only if the same document and page are still shown.
        if (!CanEdit || operation is not null || DraftInProgress ||
            Current?.Path != source || PageIndex != page)
            return;
        var dialog = new RecognizedTableWindow(this, layout);
        // CanEdit is checked again because state can change while the modal dialog is open.
        if (dialog.ShowDialog() != true || dialog.Result is not { } changed || !CanEdit)
            return;
        await Edit(UiText.Get("Tabella applicata."), page: page,
            action: output => PdfEngine.PutTable(source, output, page, changed, id));
    }

    private void UpdateImageGeometry()
    {
        // Nothing is laid out while the draft is hidden or the sheet has no finite positive size.
        if (!ImageDraftOpen || !double.IsFinite(Sheet.Width) || !double.IsFinite(Sheet.Height)
            || Sheet.Width <= 0 || Sheet.Height <= 0)
            return;
        ImageBox.Width = draftBounds.Width * Sheet.Width;
        ImageBox.Height = draftBounds.Height * Sheet.Height;
        Canvas.SetLeft(ImageBox, draftBounds.X * Sheet.Width);
        Canvas.SetTop(ImageBox, draftBounds.Y * Sheet.Height);
        ImageBoxRotation.Angle = draftImageAngle;
        var size = new Size(Sheet.Width, Sheet.Height);
        ImageRotationOverlay.Width = size.Width;
        ImageRotationOverlay.Height = size.Height;
        var frame = new ImageFrame(draftBounds, draftImageAngle);
        var radius = ImageRotationHandle.Width / 2;
        // The top-middle of the rotated frame is found in pixels, and the handle goes 23 px beyond
        // it along the rotated upward direction. It is then clamped so it stays inside the sheet;
        // Math.Max covers sheets narrower than the handle.
        var top = frame.Map(new Point(0.5, 0), size);
        var gap = ImageFrame.Rotate(new Vector(0, -23), draftImageAngle);
        var handleX = Math.Clamp(top.X * size.Width + gap.X, radius, Math.Max(radius, size.Width - radius));
        var handleY = Math.Clamp(top.Y * size.Height + gap.Y, radius, Math.Max(radius, size.Height - radius));
        ImageRotationStem.X1 = top.X * size.Width;
        ImageRotationStem.Y1 = top.Y * size.Height;
        ImageRotationStem.X2 = handleX;
        ImageRotationStem.Y2 = handleY;
        Canvas.SetLeft(ImageRotationHandle, handleX - radius);
        Canvas.SetTop(ImageRotationHandle, handleY - radius);
        PositionLineEndpoints(frame, size);
    }

    /// <summary>
    /// Bounds and pointer are recorded at drag start, and each delta is measured from this origin
    /// rather than added up step by step.
    /// </summary>
    private void StartImageDrag(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) =>
        imageDrag = (draftBounds, Mouse.GetPosition(DraftLayer));

    private void MoveImageDraft(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (imageDrag is not (var origin, var start)) return;
        var delta = Mouse.GetPosition(DraftLayer) - start;
        draftBounds = origin;
        // Math.Max(0, …) keeps the clamp valid when the box is wider than the page.
        draftBounds.X = Math.Clamp(draftBounds.X + delta.X / Sheet.Width, 0,
            Math.Max(0, 1 - draftBounds.Width));
        draftBounds.Y = Math.Clamp(draftBounds.Y + delta.Y / Sheet.Height, 0,
            Math.Max(0, 1 - draftBounds.Height));
        UpdateImageGeometry();
    }

    private void ResizeImageDraft(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (imageDrag is not (var origin, var start)) return;
        // The thumb's Tag names the edges it moves with the letters L, R, T and B; a missing Tag
        // acts as bottom-right.
        var corner = (sender as System.Windows.Controls.Primitives.Thumb)?.Tag as string ?? "BR";
        var size = new Size(Sheet.Width, Sheet.Height);
        // Pointer motion is rotated back by the draft angle, so edges move along the image's own
        // axes.
        var motion = ImageFrame.Rotate(Mouse.GetPosition(DraftLayer) - start, -draftImageAngle);
        var oldWidth = origin.Width * size.Width;
        var oldHeight = origin.Height * size.Height;
        // The minimum size is 3% of the sheet width and 2.5% of its height, never more than the
        // original. The maximum is the full sheet, or the original if that is larger.
        var minWidth = Math.Min(oldWidth, size.Width * .03);
        var minHeight = Math.Min(oldHeight, size.Height * .025);
        var maxWidth = Math.Max(oldWidth, size.Width);
        var maxHeight = Math.Max(oldHeight, size.Height);
        // An unrotated box keeps its edges on the page; a rotated box is only limited in size.
        var minLeft = draftImageAngle == 0 ? Math.Min(0, -origin.X * size.Width) : oldWidth - maxWidth;
        var maxRight = draftImageAngle == 0 ? Math.Max(oldWidth, (1 - origin.X) * size.Width) : maxWidth;
        var minTop = draftImageAngle == 0 ? Math.Min(0, -origin.Y * size.Height) : oldHeight - maxHeight;
        var maxBottom = draftImageAngle == 0 ? Math.Max(oldHeight, (1 - origin.Y) * size.Height) : maxHeight;
        // Edge positions are in the unrotated pixel frame, relative to the original top-left
        // corner; edges that no handle moves stay put.
        var left = corner.Contains('L') ? Math.Clamp(motion.X, minLeft, oldWidth - minWidth) : 0;
        var right = corner.Contains('R') ? Math.Clamp(oldWidth + motion.X, minWidth, maxRight) : oldWidth;
        var top = corner.Contains('T') ? Math.Clamp(motion.Y, minTop, oldHeight - minHeight) : 0;
        var bottom = corner.Contains('B') ? Math.Clamp(oldHeight + motion.Y, minHeight, maxBottom) : oldHeight;
        // The shift of the centre is rotated back to page axes, so the opposite edge stays fixed
        // on screen. Example: at 0°, dragging BR by 30 px shifts the centre by 15 px, and X stays
        // at origin.X.
        var local = ImageFrame.Rotate(new Vector((left + right - oldWidth) / 2,
            (top + bottom - oldHeight) / 2), draftImageAngle);
        var area = new Rect(origin.X + origin.Width / 2 + (local.X - (right - left) / 2) / size.Width,
            origin.Y + origin.Height / 2 + (local.Y - (bottom - top) / 2) / size.Height,
            (right - left) / size.Width, (bottom - top) / size.Height);
        // Only an unrotated box is clamped back onto the page.
        if (draftImageAngle == 0)
        {
            area.X = Math.Clamp(area.X, 0, Math.Max(0, 1 - area.Width));
            area.Y = Math.Clamp(area.Y, 0, Math.Max(0, 1 - area.Height));
        }
        draftBounds = area;
        UpdateImageGeometry();
    }

    private double? PointerImageAngle()
    {
        var point = Mouse.GetPosition(DraftLayer);
        var dx = point.X - (draftBounds.X + draftBounds.Width / 2) * Sheet.Width;
        var dy = point.Y - (draftBounds.Y + draftBounds.Height / 2) * Sheet.Height;
        // Within 4 px of the centre (16 squared) the angle is unstable, so null is returned.
        return dx * dx + dy * dy >= 16
            ? Math.Atan2(dy, dx) * 180 / Math.PI
            : null;
    }

    private void StartImageRotation(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        // If the pointer starts too close to the centre, imageTurn stays null and this drag does
        // not rotate.
        if (PointerImageAngle() is { } pointer)
            imageTurn = (pointer, draftImageAngle);
    }

    private void RotateImageDraft(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (imageTurn is not (var start, var angle) || PointerImageAngle() is not { } pointer) return;
        // The rotation is relative: the start angle plus the pointer's change in angle. With Shift
        // held it snaps to 15° steps, so 37 becomes 30.
        var target = angle + pointer - start;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) target = Math.Round(target / 15) * 15;
        draftImageAngle = ImageFrame.NormalizeAngle(target);
        UpdateImageGeometry();
        Status.Text = UiText.Format($"Rotazione · {draftImageAngle:0.#}°");
    }

    /// <summary>A cancelled drag restores the angle the rotation started from.</summary>
    private void FinishImageRotation(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        if (e.Canceled && imageTurn is (_, var angle))
        {
            draftImageAngle = angle;
            UpdateImageGeometry();
        }
        imageTurn = null;
    }

    private void CloseImageDraft()
    {
        // Calling this with no draft open does nothing.
        if (!ImageDraftOpen) return;
        ImageFormat.Visibility = ImageRotationOverlay.Visibility = ImageBox.Visibility = Visibility.Collapsed;
        ImageGhost.Source = null;
        Preview.Source = imageBeforeDraft;
        imageBeforeDraft = null;
        imageTarget = null;
        draftImageReplacement = null;
        imageTurn = null;
        imageDrag = null;
        registeringStamp = false;
        editingLineShape = stretchDraftImage = false;
    }

    private void CancelImage(object sender, RoutedEventArgs e)
    {
        CloseImageDraft();
        UpdateControls();
        Status.Text = UiText.Get("Modifica dell'immagine annullata.");
    }

    private async void ApplyImage(object sender, RoutedEventArgs e)
    {
        // Registering a stamp stores it instead of writing to the document.
        if (registeringStamp) await RememberStamp();
        else await SaveImageChange(false);
    }

    private async void RemoveImage(object sender, RoutedEventArgs e)
    {
        var question = UiText.Get("Rimuovere l'immagine dalla copia di lavoro?");
        if (MessageBox.Show(this, question, UiText.Get("Elimina immagine"),
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            await SaveImageChange(true);
    }

    // MARK: Drag and drop

    private void DocumentDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // Only a single supported file is accepted, and only while no operation or draft is
        // active. The event is marked handled so these effects are kept.
        e.Effects = operation is null && !DraftInProgress &&
            e.Data.GetData(DataFormats.FileDrop) is string[] { Length: 1 } paths
            && SupportsDocument(paths[0]) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void DocumentDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // The drop is marked handled even when it is then rejected.
        e.Handled = true;
        if (operation is not null || DraftInProgress ||
            e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: 1 } paths ||
            !SupportsDocument(paths[0])) return;
        await OpenFileAsync(paths[0]);
    }

    private void PageDragStart(object sender, MouseButtonEventArgs e)
    {
        pendingSingle = null;
        tileDragStart = null;
        // Only plain presses on a tile count, not presses with modifier keys or on buttons inside
        // the tile.
        if (Keyboard.Modifiers is not ModifierKeys.None ||
            e.OriginalSource is not DependencyObject original ||
            FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(original) is not null ||
            TileContainer(original) is not { Content: PageTile tile } container) return;

        if (PagesEditable) tileDragStart = e.GetPosition(Pages);
        // With several pages selected, a plain click would otherwise reduce the selection.
        // Keep it until release so the same gesture can still start dragging it.
        if (!container.IsSelected || Pages.SelectedItems.Count <= 1) return;
        pendingSingle = tile;
        Pages.Focus();
        e.Handled = true;
    }

    private void PageDragEnd(object sender, MouseButtonEventArgs e)
    {
        tileDragStart = null;
        if (pendingSingle is not { } tile) return;
        pendingSingle = null;
        // Releasing over the same tile collapses the selection that the press deferred; a release
        // elsewhere keeps the full selection.
        if (TileContainer(e.OriginalSource as DependencyObject)?.Content == tile)
            SelectOnly(tile, ViewPosition.Top);
        e.Handled = true;
    }
}
