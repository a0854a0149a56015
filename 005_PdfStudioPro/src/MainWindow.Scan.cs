/*
 * Implements the main window's scan and review actions: the recent-files menu, raster redaction by
 * dragging a rectangle over the preview, scan restoration, note listing, review stamps,
 * straightening, scanning, and tone adjustment with a live preview. Most edits follow one pattern.
 * They check editability and capture Current, run PdfEngine work off the UI thread inside Run or
 * Edit, write to a new work path, then commit a revision, deleting partial output on failure.
 * StartRedaction, DragRedaction, EndRedaction and ClearRedaction share the drag state (dragStart,
 * dragPreview, areaCommand, redacting). When areaCommand is set, the dragged area goes to that
 * callback instead of being redacted. Tone adjustment keeps adjustmentSource, adjustmentPage,
 * adjustmentBitmap and a pending preview token, which StopPageAdjustment resets.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CydeVan;
using CydeVan.Graphics;

namespace PdfStudioPro;

public partial class MainWindow
{
    /// <summary>
    /// Runs with the opening ContextMenu as sender and rebuilds its items from recentDocuments each
    /// time, so the list matches the latest stored paths.
    /// </summary>
    void LoadRecentMenu(object sender, RoutedEventArgs e)
    {
        var menu = (System.Windows.Controls.ContextMenu)sender;
        menu.Items.Clear();
        var paths = recentDocuments.Read();
        if (paths.Length == 0)
        {
            menu.Items.Add(new System.Windows.Controls.MenuItem
            {
                Header = UiText.Get("Nessun PDF recente"),
                IsEnabled = false
            });
            return;
        }
        // File names that occur more than once, compared case-insensitively. For these entries a
        // second line shows the folder, so two "report.pdf" files from different folders can be
        // told apart.
        var ambiguousNames = paths.GroupBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1).Select(group => group.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);
            // GetDirectoryName returns null for a root path, and the empty fallback keeps the
            // folder text non-null.
            var folder = Path.GetDirectoryName(path) ?? "";
            var title = new System.Windows.Controls.TextBlock { Text = name, MaxWidth = 300, TextTrimming = TextTrimming.CharacterEllipsis };
            var content = new System.Windows.Controls.StackPanel();
            content.Children.Add(title);
            if (ambiguousNames.Contains(name))
            {
                content.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = folder,
                    MaxWidth = 300,
                    FontSize = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = (System.Windows.Media.Brush)FindResource("Muted")
                });
            }
            var item = new System.Windows.Controls.MenuItem
            {
                Header = content,
                ToolTip = path,
                Icon = MenuIcon("\uE8A5")
            };
            // Screen readers get the same disambiguation as the visual second line: "name, folder"
            // only for duplicated names, the bare name otherwise.
            System.Windows.Automation.AutomationProperties.SetName(item,
                ambiguousNames.Contains(name) ? $"{name}, {folder}" : name);
            // The guard is checked at click time, because an operation or draft can start after
            // the menu was built; such clicks then do nothing.
            item.Click += async (_, _) =>
            {
                if (operation is null && !DraftInProgress) await OpenFileAsync(path);
            };
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Only enters redaction mode, and only while a page image is shown and no operation runs; the
    /// drag itself is handled by StartRedaction, DragRedaction and EndRedaction.
    /// </summary>
    void Redact(object sender, RoutedEventArgs e)
    {
        if (image is null || operation is not null)
        {
            return;
        }
        ResetPlacement();
        redacting = true;
        Preview.Cursor = System.Windows.Input.Cursors.Cross;
        Status.Text = UiText.Get("Trascina un rettangolo sulla pagina. Esc annulla.");
    }

    /// <summary>
    /// Resizes the rubber band while dragging. new Rect(start, end) normalizes corners, so dragging
    /// up-left still gives a positive size: start (100,80) and pointer (40,20) give X 40, Y 20,
    /// 60×60.
    /// </summary>
    void DragRedaction(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (dragStart is not { } start || dragPreview is null)
        {
            return;
        }
        var area = new Rect(start, ClampPoint(e.GetPosition(Preview)));
        System.Windows.Controls.Canvas.SetLeft(dragPreview, area.X);
        System.Windows.Controls.Canvas.SetTop(dragPreview, area.Y);
        dragPreview.Width = area.Width;
        dragPreview.Height = area.Height;
    }

    async void EndRedaction(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (dragStart is not { } start || Current is not { } source)
        {
            return;
        }

        var area = new Rect(start, ClampPoint(e.GetPosition(Preview)));
        // Converts to fractions of the preview size so the area does not depend on render
        // resolution: on a 500×700 preview, (50,70,100,140) becomes (0.1,0.1,0.2,0.2).
        var normalized = new Rect(area.X / Preview.ActualWidth, area.Y / Preview.ActualHeight,
            area.Width / Preview.ActualWidth, area.Height / Preview.ActualHeight);
        // Page and areaCommand are captured before ClearRedaction sets areaCommand to null.
        int page = PageIndex;
        var afterAreaSelected = areaCommand;
        ClearRedaction();
        ResetPlacement();
        e.Handled = true;

        // Checked after clearing, so a too-small drag still leaves drag mode; below 4 pixels in
        // either dimension is rejected.
        if (area.Width < 4 || area.Height < 4)
        {
            Status.Text = UiText.Get("Area troppo piccola. Traccia un nuovo rettangolo.");
            return;
        }
        // An area command receives the normalized rectangle and skips both the confirmation and
        // the raster redaction.
        if (afterAreaSelected is not null)
        {
            await afterAreaSelected(normalized);
            return;
        }
        // No is the default button, and any answer other than Yes cancels.
        if (MessageBox.Show(this,
            "L'intero PDF sarà ricreato come immagini. La copia perderà testo selezionabile, moduli, segnalibri, allegati e struttura di accessibilità. Vuoi applicare l'oscuramento alla copia di lavoro?",
            UiText.Get("Oscuramento raster"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            Status.Text = UiText.Get("Oscuramento annullato.");
            return;
        }
        await Run(UiText.Get("Oscuramento…"), async token =>
        {
            // The output path is reserved before the engine runs; the catch deletes it on any
            // failure, including cancellation, and rethrows so Run sees the error.
            string output = work.NewPath(".pdf");
            try
            {
                // Progress created here posts each page report back to the status line.
                var progress = new Progress<string>(message => Status.Text = message);
                PdfEngine.Info inspected = await Task.Run(() =>
                {
                    PdfEngine.RedactRaster(source.Path, output, page, normalized, progress, token);
                    return PdfEngine.Inspect(output);
                }, token);
                // A cancellation that arrives after the worker finished still prevents the commit.
                token.ThrowIfCancellationRequested();
                // Commits the rasterized copy as the new revision, staying on the redacted page
                // and keeping the previous selection.
                Commit(new(output, inspected, page, source.Selection));
                Status.Text = UiText.Get("1 area oscurata.");
            }
            catch { TryDelete(output); throw; }
        });
    }

    /// <summary>
    /// Keeps drag points inside the preview so the normalized coordinates stay within 0..1.
    /// </summary>
    Point ClampPoint(Point point) => new(
        Math.Clamp(point.X, 0, Preview.ActualWidth), Math.Clamp(point.Y, 0, Preview.ActualHeight));

    /// <summary>
    /// The band is translucent black for redaction and translucent teal when an area command is
    /// waiting. CaptureMouse keeps move and release events on Preview even when the pointer leaves
    /// it.
    /// </summary>
    void StartRedaction(System.Windows.Input.MouseButtonEventArgs e)
    {
        dragStart = ClampPoint(e.GetPosition(Preview));
        dragPreview = new System.Windows.Shapes.Rectangle
        {
            Fill = new System.Windows.Media.SolidColorBrush(areaCommand is null
                ? System.Windows.Media.Color.FromArgb(115, 0, 0, 0)
                : System.Windows.Media.Color.FromArgb(55, 8, 121, 110)),
            Stroke = areaCommand is null
                ? System.Windows.Media.Brushes.Black
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(8, 121, 110)),
            StrokeThickness = 1
        };
        Highlights.Children.Add(dragPreview);
        Preview.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Can run when no drag is active, since each step checks its own state; it also ends redaction
    /// mode and drops any pending area command.
    /// </summary>
    void ClearRedaction()
    {
        redacting = false;
        areaCommand = null;
        dragStart = null;
        if (dragPreview is not null)
        {
            Highlights.Children.Remove(dragPreview);
            dragPreview = null;
        }
        if (Preview.IsMouseCaptured)
        {
            Preview.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Restores every page with a null correction, so the engine applies its own handling, and
    /// stays on the current page.
    /// </summary>
    async void RestoreDocumentClick(object sender, RoutedEventArgs e)
    {
        if (!PagesEditable || Current is not { } source)
        {
            return;
        }
        await RestoreSelectedScans(source, Enumerable.Range(0, source.Info.Pages).ToArray(), null, PageIndex);
    }

    async void RestorePageClick(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag holds the zero-based page; missing or out-of-range tags are ignored.
        if (!PagesEditable || Current is not { } source ||
            sender is not System.Windows.Controls.MenuItem { Tag: int page } ||
            page < 0 || page >= source.Info.Pages)
        {
            return;
        }
        System.Windows.Media.Imaging.BitmapSource? image = null;
        ScanCorrection automatic = default;
        // Reads the page scan and detects an automatic correction off the UI thread, assigning
        // both to locals read after Run returns.
        await Run(UiText.Get("Rilevamento dei bordi…"), async cancellation =>
        {
            (image, automatic) = await Task.Run(() =>
            {
                var scan = PdfEngine.ReadScanPreview(source.Path, page);
                return (scan, ScanRestoration.Detect(scan, cancellation));
            }, cancellation);
        });
        // Image stays null if the work did not finish. The path comparison stops here if another
        // document became current meanwhile.
        if (image is null || !PagesEditable || Current?.Path != source.Path)
        {
            return;
        }

        // The dialog shows the one-based page number and starts from the automatic correction.
        var dialog = new RestoreScanWindow(this, image, automatic, page + 1);
        // Rechecked after the modal dialog, since the document or edit rights may have changed
        // while it was open.
        if (dialog.ShowDialog() != true || !PagesEditable || Current?.Path != source.Path)
        {
            return;
        }
        var correction = dialog.Correction;
        await RestoreSelectedScans(source, [page], correction, page);
    }

    /// <summary>
    /// Shared by whole-document and single-page restore. RestoreScanPages returns how many pages it
    /// changed, and the rest are reported as lacking a suitable scan: 10 requested with 7 changed
    /// gives "7 pagine restaurate. 3 pagine senza scansioni idonee."
    /// </summary>
    Task RestoreSelectedScans(Revision source, int[] pages, ScanCorrection? correction, int targetPage) =>
        Run(PageText(pages.Length, "Restauro della scansione…", "Restauro delle scansioni…"), async cancellation =>
        {
            string output = work.NewPath(".pdf");
            try
            {
                (int changed, PdfEngine.Info inspected) = await Task.Run(() =>
                {
                    int count = PdfEngine.RestoreScanPages(source.Path, output, pages, correction, cancellation);
                    return (count, PdfEngine.Inspect(output));
                }, cancellation);
                cancellation.ThrowIfCancellationRequested();
                // A manual correction narrows the selection to the corrected page; the automatic
                // path keeps the source selection.
                Commit(new(output, inspected, targetPage,
                    correction is null ? source.Selection : [targetPage]), true, true);
                string message = changed == 1 ? UiText.Get("1 pagina restaurata.") :
                    UiText.Format($"{changed} pagine restaurate.");
                int ignored = pages.Length - changed;
                if (ignored > 0)
                {
                    message += " " + (ignored == 1 ?
                        UiText.Get("1 pagina senza scansione idonea.") :
                        UiText.Format($"{ignored} pagine senza scansioni idonee."));
                }
                Status.Text = message;
            }
            catch { TryDelete(output); throw; }
        });

    async void ListNotes(object sender, RoutedEventArgs e)
    {
        if (!ListNotesButton.IsEnabled || Current is not { } source)
        {
            return;
        }
        // The password is read on the UI thread before the background read uses it.
        string? secret = password;
        PdfEngine.Note[]? notes = null;
        await Run(UiText.Get("Lettura delle note…"), async cancellation =>
        {
            notes = await Task.Run(() => PdfEngine.GetAllNotes(source.Path, secret, cancellation), cancellation);
            if (notes.Length == 0)
            {
                Status.Text = UiText.Get("Il documento non contiene note.");
            }
        });
        // Stops if nothing was found, the read did not finish, or another revision became current
        // meanwhile.
        if (notes is not { Length: > 0 } found || Current != source)
        {
            return;
        }
        string[] choices = found.Select((note, index) =>
        {
            // Splitting with a null separator array splits on whitespace, so line breaks and runs
            // of spaces collapse to single spaces before truncation to 90 characters plus an
            // ellipsis.
            string snippet = string.Join(" ", note.Text.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
            if (snippet.Length > 90)
            {
                snippet = snippet[..90] + "…";
            }
            return UiText.Format($"{index + 1}. Pagina {note.Page} · {snippet}");
        }).ToArray();
        var dialog = new StudioDialog(this, "Elenco note", "Seleziona una nota per andare alla pagina.",
            cancel: "Annulla", options: choices);
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // The dialog's last value is the chosen option text, and IndexOf maps it back to the note;
        // the "index." prefix keeps choices distinct even for identical notes.
        var note = found[Array.IndexOf(choices, dialog.Values[^1])];
        // Note pages are one-based; page indices here are zero-based.
        int targetPage = note.Page - 1;
        // Records where to scroll within the target page. On the same page it is positioned at
        // once; otherwise SelectOnly navigates to the page first.
        linkDestination = (source.Path, targetPage, note.Bounds.TopLeft);
        if (PageIndex == targetPage)
        {
            PositionLinkedDestination();
        }
        else
        {
            SelectOnly(tiles[targetPage], ViewPosition.Top);
        }
        Status.Text = UiText.Format($"Nota · Pagina {note.Page}");
    }

    void InsertReviewStamp(object sender, RoutedEventArgs e)
    {
        if (!PagesEditable || Current is not { } source)
        {
            return;
        }
        var fields = new[] { ("Testo personalizzato", "") };
        string[] choices = ["Bozza", "Approvato", "Ricevuto", "Usa testo personalizzato"];
        // Validation applies only when the custom option is chosen, and requires 1 to 60
        // characters after trimming; returning null accepts the values.
        var dialog = new StudioDialog(this, "Inserisci timbro",
            "Scegli un timbro o scrivi un testo personalizzato.",
            fields,
            options: choices, optionIndex: -1,
            validate: values => (values[^1] != "Usa testo personalizzato" || values[0].Trim().Length is >= 1 and <= 60) ?
                null : "Inserisci un testo da 1 a 60 caratteri.");
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // Predefined labels are localized and upper-cased with the UI culture; custom text is used
        // as entered, only trimmed.
        string label = dialog.Values[^1] == "Usa testo personalizzato"
            ? dialog.Values[0].Trim()
            : UiText.Get(dialog.Values[^1]).ToUpper(System.Globalization.CultureInfo.CurrentUICulture);
        // The page is captured now, because the stamp is placed later, after the user drags an
        // area.
        int page = PageIndex;
        BeginArea(UiText.Get("Trascina sulla pagina per posizionare il timbro. Esc annulla."), area =>
            Edit(UiText.Get("Timbro inserito."), page, output =>
            {
                ProfessionalPdf.Modify(source.Path, output, doc =>
                {
                    // GetPage is one-based, hence page + 1.
                    var target = doc.GetPage(page + 1);
                    target.AddStamp(ProfessionalPdf.Position(target, area), label,
                        CydeVan.Graphics.PdfColor.FromRgb(8, 121, 110));
                });
            }, selection: source.Selection));
    }

    async void StraightenPages(object sender, RoutedEventArgs e)
    {
        if (!PagesEditable || Current is not { } current ||
            SelectedPages() is not { Length: > 0 } pages)
        {
            return;
        }
        StraightenPreview? preview = null;
        await Run(UiText.Get("Preparazione anteprima…"), async cancellation =>
        {
            preview = await Task.Run(() =>
            {
                // Only the first selected page is rendered for the preview; its detected
                // correction seeds the dialog.
                var bitmap = PdfEngine.Render(current.Path, null, pages[0], 4, 1_400).Bitmap;
                return new StraightenPreview(bitmap, ScanRestoration.Detect(bitmap, cancellation));
            }, cancellation);
        });
        if (preview is null || !PagesEditable || Current?.Path != current.Path)
        {
            return;
        }

        string label = pages.Length == 1
            ? UiText.Format($"Raddrizza pagina {pages[0] + 1}")
            : UiText.Format($"Raddrizza {pages.Length} pagine · anteprima della prima selezionata");
        // The window starts at the skew detection found in the text lines; it is zero when the
        // sheet's edges were found instead.
        var dialog = new StraightenWindow(this, preview.Bitmap, label, new Straightening(preview.Detected.Tilt));
        if (dialog.ShowDialog() != true || !PagesEditable)
        {
            return;
        }
        var adjustment = dialog.Adjustment;
        // A zero angle means no change, so no edit is made.
        if (adjustment.Angle == 0)
        {
            return;
        }

        // Straightens all selected pages and keeps them selected afterwards.
        await Edit(PageText(pages.Length, "Pagina raddrizzata.", "Pagine raddrizzate."), PageIndex,
            (output, cancellation) => PdfEngine.Straighten(current.Path, output, pages, adjustment, cancellation),
            selection: pages);
    }

    async void ScanDocument(object sender, RoutedEventArgs e)
    {
        if (!license.CanEdit || operation is not null || DraftInProgress)
        {
            return;
        }
        int[] selection = SelectedPages();
        // Insertion index after the last entry of the selection, or after the current page:
        // selection [2,5] gives 6, and PageIndex 0 with no selection gives 1. With PageIndex -1
        // the gap is 0, and insertion is not offered.
        int gap = selection.Length == 0 ? PageIndex + 1 : selection[^1] + 1;
        using var dialog = new ScanWindow(this, PagesEditable && gap > 0);
        if (dialog.ShowDialog() != true || !license.CanEdit ||
            dialog.Pages is not { Length: > 0 } pages)
        {
            return;
        }

        // Without insertion the scans become a new document, opened at page 0.
        if (!dialog.InsertInDocument)
        {
            await Edit(PageText(pages.Length, "PDF creato dalla scansione.", "PDF creato dalle scansioni."),
                0, (output, cancellation) => PdfEngine.FromScans(output, pages, cancellation), "Scansione");
            return;
        }
        if (!PagesEditable || Current is not { } current)
        {
            return;
        }
        await Edit(PageText(pages.Length, "Scansione inserita.", "Scansioni inserite."),
            gap, (output, cancellation) =>
            {
                // A temporary PDF holds the scans and is deleted in finally, whether insertion
                // succeeds or fails.
                string scan = work.NewPath(".pdf");
                try
                {
                    PdfEngine.FromScans(scan, pages, cancellation);
                    cancellation.ThrowIfCancellationRequested();
                    PdfEngine.InsertPages(current.Path, output, gap, scan,
                        Enumerable.Range(0, pages.Length).ToArray());
                }
                finally { TryDelete(scan); }
            }, selection: Enumerable.Range(gap, pages.Length).ToArray());
    }

    async void AdjustPageClick(object sender, RoutedEventArgs e)
    {
        if (!PagesEditable || Current is not { } source || PageIndex < 0)
        {
            return;
        }
        int page = PageIndex;
        System.Windows.Media.Imaging.BitmapSource? bitmap = null;
        await Run(UiText.Get("Preparazione anteprima…"), async cancellation =>
            bitmap = await Task.Run(() => PdfEngine.ReadScanPreview(source.Path, page), cancellation));
        if (bitmap is null || Current != source || !PagesEditable)
        {
            return;
        }
        // Ends any earlier adjustment before the new page's state is stored.
        StopPageAdjustment();
        if (PageIndex != page)
        {
            SelectOnly(tiles[page], ViewPosition.Top);
        }
        // All sliders start at 0, the neutral tone that ApplyTone treats as nothing to apply.
        BrightnessSlider.Value = ContrastSlider.Value = SaturationSlider.Value = 0;
        adjustmentSource = source;
        adjustmentPage = page;
        adjustmentBitmap = bitmap;
        AdjustPageLabel.Text = UiText.Format($"Pagina {page + 1}");
        ShowSection(ImproveSectionButton, "Regola pagina");
        QueuePageTonePreview();
    }

    void AdjustToneChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => QueuePageTonePreview();

    ScanTone CurrentTone() => new(BrightnessSlider.Value, ContrastSlider.Value, SaturationSlider.Value);

    /// <summary>
    /// Debounces slider changes. Each call cancels the previous preview and waits 70 ms, so rapid
    /// moves render only the last tone. A result is shown only if the same revision and page are
    /// still active, the window is open and no operation or draft is running.
    /// </summary>
    async void QueuePageTonePreview()
    {
        if (adjustmentBitmap is not { } source || adjustmentSource != Current || adjustmentPage != PageIndex)
        {
            return;
        }
        adjustmentPreview?.Cancel();
        using var preview = new CancellationTokenSource();
        adjustmentPreview = preview;
        ScanTone tone = CurrentTone();
        try
        {
            await Task.Delay(70, preview.Token);
            var rendered = await Task.Run(() => tone.Apply(source, preview.Token), preview.Token);
            if (!preview.IsCancellationRequested && !closed && adjustmentSource == Current &&
                adjustmentPage == PageIndex && operation is null && !DraftInProgress)
            {
                Preview.Source = rendered;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Clears the field only if it still holds this call's source, since a newer call may
            // already have replaced it.
            if (ReferenceEquals(adjustmentPreview, preview))
            {
                adjustmentPreview = null;
            }
        }
    }

    /// <summary>
    /// Puts the page's normal bitmap back when still on the adjusted page, and cancels any pending
    /// preview.
    /// </summary>
    void StopPageAdjustment()
    {
        if (adjustmentSource is null)
        {
            return;
        }
        if (adjustmentSource == Current && adjustmentPage == PageIndex && image is not null && !DraftInProgress)
        {
            Preview.Source = image.Bitmap;
        }
        adjustmentSource = null;
        adjustmentBitmap = null;
        adjustmentPreview?.Cancel();
    }

    async void ApplyPageTone(object sender, RoutedEventArgs e) => await ApplyTone(false);
    async void ApplyDocumentTone(object sender, RoutedEventArgs e) => await ApplyTone(true);

    async Task ApplyTone(bool all)
    {
        if (!PagesEditable || adjustmentSource is not { } source ||
            Current != source || PageIndex != adjustmentPage)
        {
            return;
        }
        ScanTone tone = CurrentTone();
        // A tone equal to default, such as all three sliders at 0, has nothing to apply.
        if (tone == default)
        {
            return;
        }
        int page = adjustmentPage;
        int[] indices = all ? Enumerable.Range(0, source.Info.Pages).ToArray() : [page];
        int changed = 0;
        ShowSection(ImproveSectionButton, "Migliora");
        // Adjustment state is dropped before the edit, so its preview cannot overwrite the
        // committed page.
        StopPageAdjustment();
        await Edit(UiText.Get("Regolazioni applicate."), page,
            (output, cancellation) => changed =
                PdfEngine.AdjustScanPages(source.Path, output, indices, tone, cancellation));
        // A changed Current shows that the edit committed, and the status is then replaced with
        // counts: 12 pages with 9 changed gives "9 pagine regolate. 3 pagine lasciate intatte."
        if (Current != source)
        {
            int ignored = indices.Length - changed;
            string message = changed == 1 ? UiText.Get("1 pagina regolata.") :
                UiText.Format($"{changed} pagine regolate.");
            if (ignored > 0)
            {
                message += " " + (ignored == 1 ? UiText.Get("1 pagina lasciata intatta.") :
                    UiText.Format($"{ignored} pagine lasciate intatte."));
            }
            Status.Text = message;
        }
    }
}
