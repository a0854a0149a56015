/*
 * Drives the document-history features (retention settings dialog, version listing, export and
 * restore of a stored copy) and the mouse and wheel handling on the page preview. The preview
 * handlers share pointer state: BeginDocumentPan records panStart, panOffset, imagePress and
 * linkPress. DragDocumentPan turns a press into a pan once the system drag distance is exceeded.
 * EndDocumentPan then decides between ending a pan, following a link, queuing an image edit or
 * editing an XFA field. Long work runs through Run without cancellation, and entry points bail out
 * while an operation or draft is active.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using static PdfStudioPro.PdfEngine;
using System.IO.Compression;

namespace PdfStudioPro;

public partial class MainWindow
{
    /// <summary>
    /// True while a form widget entry is in progress; FinishDraftOnOutsideClick then routes outside
    /// clicks to completing that entry instead of saving a draft.
    /// </summary>
    private bool WidgetEntryOpen => widgetEntry is not null;

    /// <summary>
    /// Returns true only when the dialog is saved. It returns false when busy, when the history
    /// read did not finish, or when the window closed meanwhile. VersionHistoryWindow receives this
    /// method as its settings callback.
    /// </summary>
    private async Task<bool> EditVersionSettings(Window owner)
    {
        if (operation is not null || DraftInProgress) return false;
        // Starting values kept when the read yields no options: enabled, counting by versions,
        // limit 10.
        var options = new DocumentVersions.Options(true, false, 10, false);
        var summary = default(DocumentVersions.Summary);
        var available = false;
        var repair = false;
        // The history is read off the UI thread. Settings that cannot be read open the dialog in
        // repair mode, starting from the default values, so the user can save settings that
        // replace them.
        await Run(UiText.Get("Lettura della cronologia…"), async cancellation =>
        {
            var read = await ReadHistorySettingsAsync(cancellation);
            if (read.Options is { } current) options = current;
            summary = read.Summary ?? default;
            repair = read.Repair;
            available = true;
        }, allowCancel: false);
        // available is set only as the last step of the read lambda, so it stays false if that
        // work did not run to the end.
        if (!available || closed) return false;
        var panel = new StackPanel();
        var enabled = new CheckBox { Content = UiText.Get("Conserva una copia prima di sostituire un PDF"), IsChecked = options.Enabled, Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(enabled);
        var limit = new RadioButton { Content = UiText.Get("Numero di versioni per PDF"), IsChecked = !options.ByDays };
        var days = new RadioButton { Content = UiText.Get("Giorni di conservazione"), IsChecked = options.ByDays };
        var amount = new TextBox { Width = 85, MaxLength = 4, HorizontalAlignment = HorizontalAlignment.Left, Text = options.Limit.ToString(CultureInfo.CurrentCulture), Margin = new Thickness(0, 7, 0, 5) };
        AutomationProperties.SetName(amount, UiText.Get("Limite di conservazione"));
        var unit = new TextBlock { Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(limit);
        panel.Children.Add(days);
        panel.Children.Add(amount);
        panel.Children.Add(unit);
        // Switching mode replaces the amount with that mode's default (10 versions or 30 days),
        // since a count and a day span are not interchangeable.
        limit.Checked += (_, _) => { amount.Text = "10"; updateUnits(); };
        days.Checked += (_, _) => { amount.Text = "30"; updateUnits(); };
        updateUnits();
        panel.Children.Add(new TextBlock { Text = repair ? UiText.Get("Impostazioni precedenti illeggibili. Scegli e salva le impostazioni da usare.") : UiText.Format($"Spazio occupato dalle copie: {VersionHistoryWindow.SizeText(summary.Bytes)}."), Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = UiText.Get("Al salvataggio delle impostazioni, le copie fuori dal nuovo limite verranno eliminate automaticamente."), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
        // updateLimit is passed as the dialog's validator and applyLimit as its save action; a
        // dialog closed without a result counts as not saved.
        return new StudioDialog(owner, "Impostazioni cronologia", "La cronologia è conservata su questo PC nel tuo profilo Windows.", null, false, null, null, -1, updateLimit, "Salva impostazioni", null, applyLimit, "Annulla", panel, null).ShowDialog() ?? false;

        void updateUnits()
        {
            // Collapses an indeterminate (null) state to false so the later == true checks see a
            // plain boolean.
            days.IsChecked = days.IsChecked == true;
            var text = amount.Text.Trim();
            // NumberStyles.None rejects signs and separators, so the singular label appears only
            // for exactly "1"; anything unparsable falls back to the plural.
            var valid = int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0;
            unit.Text = days.IsChecked == true ? days.Content.ToString() : UiText.Get(valid && value == 1 ? "Versione" : "Versioni");
        }

        // Returns an error message or the empty string for success, and on success folds the
        // checkbox, mode and amount into the captured options. For example, "0" and "+5" are
        // rejected, as is any value above the maximum for the chosen mode.
        string updateLimit(string[] _)
        {
            var text = amount.Text.Trim();
            var maximum = days.IsChecked == true ? DocumentVersions.MaximumDays : DocumentVersions.MaximumVersions;
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 1 || value > maximum) return UiText.Get("Indica un valore intero maggiore di zero.");
            // The with expression keeps the fourth option field as it was read.
            options = options with { Enabled = enabled.IsChecked == true, ByDays = days.IsChecked == true, Limit = value };
            return "";
        }

        async Task<string> applyLimit(string[] _)
        {
            // Validation runs again right before saving so an out-of-range value never reaches
            // SaveHistorySettingsAsync; a null save result maps to the same empty-string success
            // convention.
            var validation = updateLimit(_);
            if (validation.Length != 0) return validation;
            return await SaveHistorySettingsAsync(enabled, days, amount) ?? "";
        }
    }

    private async void ShowVersionHistory(object sender, RoutedEventArgs e)
    {
        if (operation is not null || DraftInProgress || filePath is not { } path) return;
        var entries = Array.Empty<DocumentVersions.Entry>();
        var loaded = false;
        // The password is captured before the await so the history window gets the one that
        // matched the file when listing started.
        var secret = password;
        await Run(UiText.Get("Lettura della cronologia…"), async cancellation =>
        {
            entries = await ListVersionsAsync(path, cancellation);
            loaded = true;
        }, allowCancel: false);
        if (!loaded || closed) return;
        var history = new VersionHistoryWindow(this, versionHistory, path, secret, entries, EditVersionSettings);
        // The window reports both the chosen entry and whether the user asked to restore it or to
        // export a copy.
        if (history.ShowDialog() != true || history.Selected is not { } selected) return;
        if (history.Restore) await RestoreVersion(path, selected);
        else await ExportVersion(path, selected);
    }

    private async Task ExportVersion(string path, DocumentVersions.Entry selected)
    {
        var filter = "Documento PDF (*.pdf)|*.pdf";
        // Suggests the document's name followed by the version's local save time, down to the
        // second, so exports of different versions get distinct names.
        var output = Destination(filter, $"{Path.GetFileNameWithoutExtension(path)}-{selected.SavedAt.ToLocalTime():yyyy-MM-dd-HHmmss}.pdf");
        // Writing onto a file that is open here or in another tab is refused, with a status
        // message.
        if (output is null || IsOpenDestination(output)) return;
        await Run(UiText.Get("Salvataggio…"), async _ =>
        {
            var copy = work.NewPath(".pdf");
            try
            {
                // The selected version is first copied into a work file. Save then writes the
                // output through a staging callback that copies that file into place. Its boolean
                // result tells whether expired copies were all removed.
                var cleaned = await Task.Run(() =>
                {
                    versionHistory.Copy(path, selected, copy);
                    return versionHistory.Save(output, stage => File.Copy(copy, stage));
                });
                // SavedVersionStatus turns that boolean into either the file name or a notice that
                // some expired copies remain.
                Status.Text = SavedVersionStatus(output, cleaned);
            }
            finally { TryDelete(copy); }
        }, allowCancel: false);
    }

    private bool IsOpenDestination(string output)
    {
        // The comparison ignores case, matching how Windows paths compare.
        var open = string.Equals(filePath, output, StringComparison.OrdinalIgnoreCase)
            || DestinationOpenInAnotherTab(output);
        if (open)
            Status.Text = UiText.Get("Il file di destinazione è già aperto in DalteLix.");
        return open;
    }

    private async Task RestoreVersion(string path, DocumentVersions.Entry selected)
    {
        if (MessageBox.Show(this, UiText.Get("Ripristinare questa versione del PDF?"), UiText.Get("Cronologia versioni"),
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // The work copy is deleted in the finally block unless the restore reports that it
        // committed, in which case the copy is left in place.
        var copy = work.NewPath(".pdf");
        var committed = false;
        try
        {
            await Run(UiText.Get("Lettura della cronologia…"), cancellation => CopyVersionAsync(path, selected, copy, cancellation), allowCancel: false);
            // A missing copy means extraction produced nothing, so no replace prompt is shown.
            if (!File.Exists(copy) || !await ConfirmReplace()) return;
            // The open document may have changed during the awaited dialogs; restoring onto a
            // different file is skipped.
            if (filePath != path) return;
            // The fingerprint recorded for the open file is passed along as the expected value for
            // RestoreVersionAsync.
            var expected = fileFingerprint;
            var secret = password;
            await Run(UiText.Get("Ripristino della versione…"), async cancellation =>
            {
                committed = await RestoreVersionAsync(path, copy, secret, expected, cancellation);
            }, allowCancel: false);
        }
        finally { if (!committed) TryDelete(copy); }
    }

    private static string SavedVersionStatus(string path, bool cleaned) => cleaned
        ? UiText.Format($"Salvato · {Path.GetFileName(path)}")
        : UiText.Get("PDF salvato. Alcune copie scadute sono ancora presenti.");

    /// <summary>
    /// Waits slightly longer than the system double-click time. Every new press cancels imageClick
    /// in BeginDocumentPan, so a double-click cancels the first click's pending image edit.
    /// </summary>
    private async void QueueImageEdit(Point position, Revision source, int page)
    {
        imageClick?.Cancel();
        using var delay = new CancellationTokenSource();
        imageClick = delay;
        try
        {
            await Task.Delay(TimeSpan.FromMilliseconds(GetDoubleClickTime() + 30), delay.Token);
            // State is rechecked after the delay. The edit proceeds only if the same revision and
            // page are shown, editing is allowed, no page tool is active, the window is active and
            // the button is up.
            if (Current == source && PageIndex == page && PagesEditable && !PageToolActive
                && IsActive && Mouse.LeftButton == MouseButtonState.Released)
            {
                await PickPageImage(position, source.Path, page);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Another click may have installed a newer token; only this call's own token is
            // cleared.
            if (ReferenceEquals(imageClick, delay)) imageClick = null;
        }
    }

    private void BeginDocumentPan(object sender, MouseButtonEventArgs e)
    {
        // Every press first resets the pan, the pending image and link presses, and any queued
        // image edit.
        StopPan();
        imagePress = null;
        linkPress = null;
        imageClick?.Cancel();
        if (image is null || operation is not null || DraftInProgress) return;
        var source = e.OriginalSource as DependencyObject;
        // With a page tool active, only clicks on the page element layer are handled, and no pan
        // starts.
        if (PageToolActive)
        {
            if (IsWithin(source, PageElementLayer))
            {
                PageClicked(sender, e);
                e.Handled = true;
            }
            return;
        }
        if (source is not null && IsWithin(source, Preview))
        {
            if (e.ClickCount == 1) linkPress = LinkAt(e.GetPosition(Preview));
            // A reading selection that starts here takes precedence over panning and image
            // presses.
            if (BeginReadingSelection(e)) return;
        }
        if (source is null || !IsWithin(source, Preview)) ClearReadingSelection();
        else if (CanEdit && e.ClickCount == 1 && Preview.ActualWidth > 0 && Preview.ActualHeight > 0)
        {
            var position = e.GetPosition(Preview);
            // Normalizes to the preview size; a click at (200, 150) on a 400×300 preview gives
            // (0.5, 0.5), the space readingImages bounds use.
            var normalized = new Point(position.X / Preview.ActualWidth, position.Y / Preview.ActualHeight);
            if (readingImages.Any(target => target.Bounds.Contains(normalized))) imagePress = position;
        }
        // A pan starts only on a single click outside the page element layer, and only when the
        // viewport can scroll more than half a pixel in some direction.
        if (e.ClickCount != 1 || (source is not null && IsWithin(source, PageElementLayer))
            || (Viewport.ScrollableWidth <= .5 && Viewport.ScrollableHeight <= .5)) return;

        panStart = e.GetPosition(Viewport);
        panOffset = new Point(Viewport.HorizontalOffset, Viewport.VerticalOffset);
    }

    /// <summary>
    /// Offsets move opposite to the mouse and are clamped to the scrollable extent. Start (100, 50)
    /// with travel (30, −20) in extent (500, 400) gives (70, 70), while start 10 with travel 40
    /// clamps to 0.
    /// </summary>
    internal static Point PanTo(Point startingOffsets, Vector mouseTravel, Size extent) =>
        new(Math.Clamp(startingOffsets.X - mouseTravel.X, 0, extent.Width),
            Math.Clamp(startingOffsets.Y - mouseTravel.Y, 0, extent.Height));

    private void DragDocumentPan(object sender, MouseEventArgs e)
    {
        if (DragReadingSelection(e)) return;
        // With no button held, the cursor only reflects what lies under the pointer: a hand over
        // links, an I-beam over text glyphs, otherwise an arrow.
        if (!PageToolActive && !DraftInProgress && !panning && image is not null && e.LeftButton != MouseButtonState.Pressed)
        {
            var point = e.GetPosition(Preview);
            Preview.Cursor = LinkAt(point) is not null ? Cursors.Hand
                : GlyphAt(readingGlyphs, point, false) >= 0 ? Cursors.IBeam
                : Cursors.Arrow;
        }
        if (panStart is null || e.LeftButton != MouseButtonState.Pressed) return;

        var travel = e.GetPosition(Viewport) - panStart.Value;
        if (!panning)
        {
            if (Math.Abs(travel.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(travel.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Panning begins only if the viewport obtains mouse capture; if capture fails the move
            // is ignored and later moves try again.
            panning = Viewport.CaptureMouse();
            if (!panning) return;
            Viewport.Cursor = Cursors.Hand;
            Viewport.ForceCursor = true;
        }

        // Offsets come from the offsets at press time plus the total travel, not incremental
        // steps, so repeated moves do not accumulate drift.
        var offsets = PanTo(panOffset, travel, new Size(Viewport.ScrollableWidth, Viewport.ScrollableHeight));
        Viewport.ScrollToHorizontalOffset(offsets.X);
        Viewport.ScrollToVerticalOffset(offsets.Y);
        e.Handled = true;
    }

    private async void EndDocumentPan(object sender, MouseButtonEventArgs e)
    {
        // Release handling runs in a fixed order: reading selection, pan, link, image edit, then
        // XFA field.
        if (EndReadingSelection(e)) return;
        var didPan = panning;
        var press = imagePress;
        // The image press is consumed here so a later release cannot reuse it.
        imagePress = null;
        StopPan();

        if (didPan) { linkPress = null; e.Handled = true; return; }
        if (TryFollowLink(e.GetPosition(Preview))) { e.Handled = true; return; }
        if (press is { } imagePresssed && Current is { Info.Xfa: false } imageSource && PagesEditable && !PageToolActive
            && e.OriginalSource is DependencyObject imageSourceObject && IsWithin(imageSourceObject, Preview))
        {
            var displacement = e.GetPosition(Preview) - imagePresssed;
            // The press counts as a click only if the release lies within the horizontal drag
            // distance of it. The pixel position is normalized before queuing the edit.
            if (displacement.Length < SystemParameters.MinimumHorizontalDragDistance)
                QueueImageEdit(new Point(imagePresssed.X / Preview.ActualWidth, imagePresssed.Y / Preview.ActualHeight), imageSource, PageIndex);
        }
        // XFA documents get field editing on click instead; the image branch requires non-XFA, so
        // at most one of the two runs.
        if (Current is { Info.Xfa: true } xfaSource && operation is null && !DraftInProgress && !PageToolActive
            && image is not null && e.OriginalSource is DependencyObject source && IsWithin(source, Preview)
            && Preview.ActualWidth > 0 && Preview.ActualHeight > 0)
        {
            var point = e.GetPosition(Preview);
            e.Handled = true;
            await EditXfaField(new Point(point.X / Preview.ActualWidth, point.Y / Preview.ActualHeight));
        }
    }

    private InternalLink? LinkAt(Point point)
    {
        if (Preview.ActualWidth <= 0 || Preview.ActualHeight <= 0) return null;
        var relative = new Point(point.X / Preview.ActualWidth, point.Y / Preview.ActualHeight);
        // Where link areas overlap, the last matching entry wins.
        return readingLinks.LastOrDefault(link => link.Area.Contains(relative));
    }

    private bool TryFollowLink(Point point)
    {
        var link = linkPress;
        linkPress = null;
        // A link is followed only when released over the same link it was pressed on, and only if
        // its target page exists.
        if (link is null || link != LinkAt(point) || Current is not { } source || link.Target >= tiles.Length) return false;
        // The destination carries the document path and page so it is applied only if that page of
        // that document is still shown.
        linkDestination = link.Position is { } position ? (source.Path, link.Target, position) : null;
        var samePage = PageIndex == link.Target;
        SelectOnly(tiles[link.Target], ViewPosition.Top);
        // On the current page the destination is applied right away; otherwise it stays pending in
        // linkDestination.
        if (samePage && linkDestination is not null) PositionLinkedDestination();
        else if (samePage) Viewport.ScrollToTop();
        return true;
    }

    private void PositionLinkedDestination()
    {
        if (linkDestination is not { } requested) return;
        // The pending destination is consumed before the checks, so it is used at most once.
        linkDestination = null;
        if (Current?.Path != requested.Path || PageIndex != requested.Target) return;
        Viewport.UpdateLayout();
        // Position is a fraction of the sheet. Y 0.25 on a 1200-unit sheet scrolls to 300, clamped
        // to the scrollable height; UpdateLayout first makes that height current.
        Viewport.ScrollToVerticalOffset(Math.Clamp(requested.Position.Y * Sheet.Height, 0, Viewport.ScrollableHeight));
        if (Viewport.ScrollableWidth > 0) Viewport.ScrollToHorizontalOffset(Math.Clamp(requested.Position.X * Sheet.Width, 0, Viewport.ScrollableWidth));
    }

    private void DocumentPanCaptureLost(object sender, MouseEventArgs e)
    {
        // Only capture lost by the viewport itself ends the pan and text selection.
        if (e.OriginalSource == Viewport)
        {
            StopPan();
            selectingText = false;
        }
    }

    private void StopPan()
    {
        // panStart is cleared even when no pan began, so a press that never reached the drag
        // distance cannot start one later.
        panStart = null;
        if (!panning) return;

        panning = false;
        Viewport.ForceCursor = false;
        Viewport.ClearValue(FrameworkElement.CursorProperty);
        if (Viewport.IsMouseCaptured) Viewport.ReleaseMouseCapture();
    }

    private void CenterViewport()
    {
        pendingViewPosition = ViewPosition.Center;
        PositionViewport();
    }

    private void PositionViewport()
    {
        // Positioning stays pending until a page image exists and the viewport has a size.
        if (pendingViewPosition is not { } position || image is null || Viewport.ActualWidth <= 0) return;

        pendingViewPosition = null;
        Viewport.UpdateLayout();
        // Horizontally the page is always centered; vertically Top, or any unlisted value, scrolls
        // to 0.
        Viewport.ScrollToHorizontalOffset(Viewport.ScrollableWidth / 2);
        Viewport.ScrollToVerticalOffset(position == ViewPosition.Center ? Viewport.ScrollableHeight / 2
            : position == ViewPosition.Bottom ? Viewport.ScrollableHeight : 0);
    }

    private void ScrollDocument(object sender, MouseWheelEventArgs e)
    {
        // Wheel events over the open text draft box or the widget entry are left to those
        // controls.
        if (DraftOpen && e.OriginalSource is DependencyObject draftSource
            && IsWithin(draftSource, DraftBox) || InsideWidgetEntry(e.OriginalSource as DependencyObject)) return;
        if (e.Delta == 0 || SystemParameters.WheelScrollLines == 0) return;

        // The event is marked handled before the busy checks, so the viewport never scrolls by
        // itself, even while busy.
        e.Handled = true;
        if (image is null || operation is not null || dragStart is not null) return;
        var scrollingDown = e.Delta < 0;
        var distance = scrollingDown ? Viewport.ScrollableHeight - Viewport.VerticalOffset : Viewport.VerticalOffset;
        if (distance > .5)
        {
            // A negative setting means scroll one screen per notch; otherwise 16 units per line.
            // Delta −120 with 3 lines moves down by 48.
            var lineHeight = SystemParameters.WheelScrollLines < 0 ? Viewport.ViewportHeight : SystemParameters.WheelScrollLines * 16;
            var travel = e.Delta / 120d * lineHeight;
            Viewport.ScrollToVerticalOffset(Math.Clamp(Viewport.VerticalOffset - travel, 0, Viewport.ScrollableHeight));
            return;
        }

        // At an edge (within half a unit), the wheel flips pages instead, landing at the top when
        // moving down and at the bottom when moving up.
        var nextPage = PageIndex + (scrollingDown ? 1 : -1);
        if (!DraftInProgress && nextPage >= 0 && nextPage < Count)
            SelectOnly(tiles[nextPage], scrollingDown ? ViewPosition.Top : ViewPosition.Bottom);
    }

    private async void FinishDraftOnOutsideClick(object sender, MouseButtonEventArgs e)
    {
        if (operation is not null || !DraftInProgress) return;
        var source = e.OriginalSource as DependencyObject;

        // While a text draft is being moved, a click on the preview or the draft places it there.
        if (DraftOpen && movingText && (IsWithin(source, Preview) || IsWithin(source, DraftBox)))
        {
            var point = e.GetPosition(Preview);
            PlaceTextDraft(new Point(point.X / Preview.ActualWidth, point.Y / Preview.ActualHeight));
            e.Handled = true;
            return;
        }
        if (IsWithin(source, GuideButton)) return;
        if (WidgetEntryOpen)
        {
            if (InsideWidgetEntry(source) || IsWithin(source, SaveButton) || IsWithin(source, SaveMore)) return;
            e.Handled = true;
            var point = e.GetPosition(Preview);
            if (Preview.ActualWidth > 0 && Preview.ActualHeight > 0)
                await CompleteWidgetClick(new Point(point.X / Preview.ActualWidth, point.Y / Preview.ActualHeight));
            else await ApplyWidgetEntry();
            return;
        }
        if (DraftOpen && IsDraftFormatMenu(source)) return;
        // Clicks inside the active draft's own box or format controls are ignored; any other click
        // saves that draft.
        if (DraftOpen ? IsWithin(source, DraftBox) || IsWithin(source, DraftFormat)
            : ImageDraftOpen ? IsWithin(source, ImageBox) || IsWithin(source, ImageFormat) || IsWithin(source, ImageRotationOverlay)
            : IsWithin(source, FormDraftBox) || IsWithin(source, FormDraftFormat)) return;

        e.Handled = true;
        if (DraftOpen) await SaveTextDraftAsync(true);
        else if (ImageDraftOpen) await SaveImageChange(false);
        else await SaveFormDraft();
        // Focus returns to the viewport only once the draft has closed.
        if (!DraftInProgress) Viewport.Focus();
    }

    private static bool IsWithin(DependencyObject? source, Visual region)
    {
        // Content elements such as text runs are not visuals, so the walk climbs their parents
        // until it reaches a visual. A missing parent ends the walk with false.
        while (source is ContentElement element)
            source = ContentOperations.GetParent(element) ?? (element as FrameworkContentElement)?.Parent;
        return source is Visual visual && (visual == region || region.IsAncestorOf(visual));
    }
}
