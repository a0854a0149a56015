/*
 * A modal print dialog: the user picks pages, printer, paper, orientation, duplex, margins,
 * arrangement, scale and copies, and sees a preview of one imposed sheet at a time. ChoosePages
 * turns the page choice into the page list and a PrintImposition. RefreshPreview renders the
 * current sheet's pages in the background and caches them. DrawPreview combines that cache with
 * the layout from ReadLayout. Printer discovery, option reading, settings resolution and rendering
 * all run on Task.Run; version counters and the closed flag drop results that come back stale or
 * after closing. Confirming stores either a printer Job or a PdfJob, including per-sheet frames
 * from mouse gestures, and sets DialogResult.
 */
using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using Microsoft.Win32;

namespace PdfStudioPro;

internal partial class PrintPreviewWindow : Window
{
    /// <summary>
    /// Set by ConfirmPdfPrinting just before DialogResult becomes true; the owner reads it after
    /// the dialog closes.
    /// </summary>
    internal PrintPdfJob? PdfJob { get; private set; }
    /// <summary>
    /// Set by ConfirmPrinting with the resolved settings, a freshly read layout, the copy count and
    /// a copy of the sheet frames.
    /// </summary>
    internal WindowsPrinting.Job? Job { get; private set; }

    /// <summary>
    /// Upper bound shared by ReadCopies and the step buttons in ChangeCopies.
    /// </summary>
    private const int MaxCopies = 999;
    private readonly string path;
    private readonly string password;
    private readonly string documentName;
    private readonly bool canExportPdf;
    private readonly int current;
    /// <summary>
    /// Zero-based, in-range, distinct and ascending; filtered in the constructor.
    /// </summary>
    private readonly int[] selection;
    private readonly int[] wholeDocument;
    /// <summary>
    /// Zoom/offset per sheet index, filled by the mouse gestures; a sheet with no entry uses
    /// PrintFrame.Identity, and ChoosePages clears the whole map.
    /// </summary>
    private readonly Dictionary<int, PrintFrame> frames = [];
    /// <summary>
    /// Zero-based page indices after range, parity and reverse options, in print order.
    /// </summary>
    private int[] pages = [];
    /// <summary>
    /// Page indices of the sheet whose images sit in lastImages; DrawPreview only draws when the
    /// current sheet matches this exactly.
    /// </summary>
    private int[] lastRenderedPages = [];
    private PdfEngine.PageImage[] lastImages = [];
    private PrintImposition imposed = new([], PrintArrangement.Single);
    private int position;
    private bool ready;
    /// <summary>
    /// True while the code itself changes picker selections, so Paper/OrientationChanged ignore
    /// those changes.
    /// </summary>
    private bool updatingOptions;
    /// <summary>
    /// Set when the window closes; every awaited continuation checks it before touching the UI.
    /// </summary>
    private bool closed;
    private bool loadedPrinters;
    /// <summary>
    /// Each async operation takes an incremented value of its counter and discards its result if
    /// the counter has moved on since.
    /// </summary>
    private int printerVersion;
    private int settingsVersion;
    private int previewVersion;
    private string printerMessage = "Ricerca delle stampanti…";
    private WindowsPrinting.Settings? printerSettings;
    /// <summary>
    /// An orientation the user chose (outside booklet mode) takes priority over
    /// documentOrientation, which is inferred from the first rendered page.
    /// </summary>
    private PageOrientation? manualOrientation;
    private PageOrientation? documentOrientation;
    /// <summary>
    /// Layout of the preview currently on screen, used by PDF export; null whenever no sheet is
    /// drawn.
    /// </summary>
    private PdfPrintLayout? displayedLayout;
    private string? layoutError;
    private string? rangeError;

    private PrintFrame CurrentFrame =>
        frames.GetValueOrDefault(position, PrintFrame.Identity);

    // Mouse-wheel and drag gestures adjust the printable frame stored for the
    // currently displayed sheet.
    private void ZoomPrintedSheet(object sender, MouseWheelEventArgs e)
    {
        // A zero wheel delta or a point outside a valid preview does nothing.
        if (!TryPaperPoint(e.GetPosition(SheetImage), out var point, out var layout) || e.Delta == 0)
            return;
        // Finds the printable area of the slot under the pointer, so zooming centres on the page
        // actually hovered in N-up sheets.
        var printable = Enumerable.Range(0, imposed.Sheets[position].Length)
            .Select(index => imposed.Slot(layout, index).Printable)
            .FirstOrDefault(area => area.Contains(point));
        // With no slot hit, FirstOrDefault yields a zero-size Rect, so the sheet's whole printable
        // area is used instead.
        if (printable.Width <= 0)
            printable = layout.Printable;
        var anchor = new Point(printable.X + printable.Width / 2, printable.Y + printable.Height / 2);
        // One notch (delta 120) gives factor 1.15, a reverse notch gives about 0.87; the pointer's
        // offset from the slot centre goes with it.
        SetPrintFrame(CurrentFrame.ZoomAt(Math.Pow(1.15, e.Delta / 120.0), point - anchor), layout);
        e.Handled = true;
    }

    private Point? grabPosition;

    private void GrabPrintedSheet(object sender, MouseButtonEventArgs e)
    {
        // If mouse capture fails no drag starts, so later moves are ignored because grabPosition
        // stays null.
        if (!TryPaperPoint(e.GetPosition(SheetImage), out var point, out var layout) ||
            !SheetImage.CaptureMouse())
            return;
        // Stored in paper units so later moves can add the paper-space delta directly to the frame
        // offset.
        grabPosition = point;
        SheetImage.Cursor = Cursors.Hand;
        e.Handled = true;
    }

    private void MovePrintedSheet(object sender, MouseEventArgs e)
    {
        if (grabPosition is not { } last || e.LeftButton != MouseButtonState.Pressed ||
            !TryPaperPoint(e.GetPosition(SheetImage), out var point, out var layout))
            return;
        var frame = CurrentFrame;
        // Adds only the movement since the last event, then stores the new point below so deltas
        // don't build up twice.
        frame.Offset += point - last;
        SetPrintFrame(frame, layout);
        grabPosition = point;
        e.Handled = true;
    }

    private void ReleasePrintedSheet(object sender, MouseButtonEventArgs e)
    {
        if (!SheetImage.IsMouseCaptured)
            return;
        SheetImage.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Clears the drag state and the hand cursor set by GrabPrintedSheet.
    /// </summary>
    private void LosePrintedSheet(object sender, MouseEventArgs e)
    {
        grabPosition = null;
        SheetImage.ClearValue(CursorProperty);
    }

    private void ResetPrintedSheet(object sender, RoutedEventArgs e)
    {
        // Without an entry the sheet falls back to the identity frame.
        frames.Remove(position);
        DrawPreview();
        RefreshStatus();
    }

    /// <summary>
    /// Maps a point on the preview image proportionally onto the paper: an image 400 wide over
    /// paper 595 wide turns mouse X 200 into 297.5. Fails when there is no image, no sheet, a
    /// zero-size element or an invalid layout.
    /// </summary>
    private bool TryPaperPoint(Point mouse, out Point paper, out PdfPrintLayout layout)
    {
        paper = default;
        layout = default;
        if (SheetImage.Source is null || imposed.Sheets.Length == 0 ||
            SheetImage.ActualWidth <= 0 || SheetImage.ActualHeight <= 0 ||
            ReadLayout() is not { } work)
            return false;
        layout = work;
        paper = new Point(mouse.X / SheetImage.ActualWidth * work.Paper.Width,
            mouse.Y / SheetImage.ActualHeight * work.Paper.Height);
        return true;
    }

    private void SetPrintFrame(PrintFrame frame, PdfPrintLayout layout)
    {
        // Offsets are clamped to twice the paper size each way: paper width 210 allows X from -420
        // to 420, so the page can't be dragged far off the sheet.
        frames[position] = frame with
        {
            Offset = new Vector(
                Math.Clamp(frame.Offset.X, -layout.Paper.Width * 2, layout.Paper.Width * 2),
                Math.Clamp(frame.Offset.Y, -layout.Paper.Height * 2, layout.Paper.Height * 2))
        };
        DrawPreview();
        RefreshStatus();
    }

    private void OptionsResized(object sender, SizeChangedEventArgs e)
    {
        // Keep the settings readable in compact windows without exposing horizontal
        // scrolling, which would make the panel feel disconnected from the sheet.
        if (PrintOptionColumns is not null)
            PrintOptionColumns.Columns = e.NewSize.Width >= 450 ? 2 : 1;
    }

    /// <summary>
    /// pageCount sets the valid index range; currentPage and selectedPages are zero-based.
    /// </summary>
    internal PrintPreviewWindow(Window owner, string path, string password, string name,
        int pageCount, int currentPage, int[] selectedPages, bool canExportPdf = false)
    {
        this.path = path;
        this.password = password;
        this.canExportPdf = canExportPdf;
        documentName = name;
        current = currentPage;
        selection = [.. selectedPages.Where(index => index >= 0 && index < pageCount).Distinct().Order()];
        wholeDocument = [.. Enumerable.Range(0, pageCount)];
        InitializeComponent();
        Owner = owner;
        // ActualWidth/Height are 0 before the owner is laid out, so the declared sizes serve as
        // fallback.
        var ownerWidth = owner.ActualWidth > 0 ? owner.ActualWidth : owner.Width;
        var ownerHeight = owner.ActualHeight > 0 ? owner.ActualHeight : owner.Height;
        // Keeps the dialog 32 units smaller than the owner but not below 360×275: an owner 1000
        // wide caps the width at 968, one 300 wide caps it at 360.
        Width = Math.Min(Width, Math.Max(360, ownerWidth - 32));
        Height = Math.Min(Height, Math.Max(275, ownerHeight - 32));
        // Lowers the minimum size so it never exceeds the size just reduced.
        MinWidth = Math.Min(MinWidth, Width);
        MinHeight = Math.Min(MinHeight, Height);
        DocumentTitle.Text = name;
        DocumentTitle.ToolTip = name;
        if (pageCount == 1) AllPages.Content = UiText.Get("Intero documento");
        SelectedPages.Content = UiText.Get(selection.Length == 1
            ? "Stampa pagina selezionata"
            : "Stampa pagine selezionate");
        SelectedPages.IsEnabled = selection.Length > 0;
        SelectedPageSummary.Visibility = selection.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Shows at most ten one-based numbers, then the total: with twelve pages selected it reads
        // "1, …, 10 … (12 pagine)".
        SelectedPageSummary.Text = string.Join(", ", selection.Take(10).Select(index => index + 1)) +
            (selection.Length > 10 ? $" … ({selection.Length} pagine)" : "");
        CustomPages.Content = UiText.Get("Pagine personalizzate");
        CustomPageHint.Text = UiText.Get("Scrivi ad esempio 1, 2, 3-5");
        AutomationProperties.SetName(CustomPageRange, UiText.Get("Elenco delle pagine da stampare"));
        AutomationProperties.SetHelpText(CustomPageRange, CustomPageHint.Text);
        // Placeholder A4 and portrait/landscape options so the preview works before any printer is
        // found.
        SetOptions(new([WindowsPrinting.DefaultA4], WindowsPrinting.DefaultA4,
            [WindowsPrinting.Portrait, WindowsPrinting.Landscape],
            WindowsPrinting.Portrait, null));
        // Only a multi-page selection preselects the selected-pages option; a single or empty
        // selection falls back to all pages.
        if (selection.Length > 1) SelectedPages.IsChecked = true;
        else AllPages.IsChecked = true;
        // Set only after setup so that handlers raised while controls are initialised return
        // early; ChoosePages then runs once explicitly.
        ready = true;
        ChoosePages();
    }

    /// <summary>
    /// Runs once; the flag blocks repeat calls if the event fires again.
    /// </summary>
    private async void LoadPrinters(object sender, RoutedEventArgs e)
    {
        if (loadedPrinters)
            return;
        loadedPrinters = true;
        // Starts the first render without awaiting it, so the preview is prepared while printers
        // are enumerated.
        RefreshPreview();
        try
        {
            var printers = await Task.Run(WindowsPrinting.Destinations);
            if (closed) return;
            PrinterPick.ItemsSource = printers;
            // Selecting the first printer leads to reading its options; with none, only the
            // preview remains usable.
            if (printers.Length > 0) PrinterPick.SelectedIndex = 0;
            else
            {
                printerMessage = UiText.Get("Nessuna stampante disponibile. Puoi comunque consultare l’anteprima.");
                RefreshStatus();
            }
        }
        catch (Exception exception)
        {
            if (closed) return;
            printerMessage = UiText.Format($"Impossibile trovare le stampanti. {exception.Message}");
            RefreshStatus();
        }
    }

    private void ClosePreview(object? sender, EventArgs e) => closed = true;

    private async void PrinterChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!ready || PrinterPick.SelectedItem is not WindowsPrinting.Destination printer)
            return;
        // Bumping settingsVersion as well discards any settings still being resolved for the
        // previously selected printer.
        var version = ++printerVersion;
        settingsVersion++;
        // Clearing the settings makes ConfirmPrinting refuse until new ones are resolved, and
        // disables the pickers meanwhile.
        printerSettings = null;
        PaperPick.IsEnabled = OrientationPick.IsEnabled = DuplexPick.IsEnabled = false;
        printerMessage = UiText.Get("Lettura delle impostazioni della stampante…");
        DrawPreview();
        RefreshStatus();
        try
        {
            var options = await Task.Run(() => WindowsPrinting.GetOptions(printer.Name));
            if (closed || version != printerVersion) return;
            // Lists are swapped under updatingOptions, so ResolveSettings runs once explicitly
            // afterwards instead of once per picker.
            SetOptions(options);
            PaperPick.IsEnabled = OrientationPick.IsEnabled = DuplexPick.IsEnabled = true;
            await ResolveSettings();
        }
        catch (Exception exception)
        {
            if (closed || version != printerVersion) return;
            printerMessage = UiText.Format($"Impossibile leggere le impostazioni. {exception.Message}");
            RefreshStatus();
        }
    }

    private void SetOptions(WindowsPrinting.PrinterOptions options)
    {
        updatingOptions = true;
        try
        {
            PaperPick.ItemsSource = options.Papers;
            PaperPick.SelectedItem = options.DefaultPaper;
            OrientationPick.ItemsSource = options.Orientations;
            // Keeps the user's or document's orientation if the new printer offers it, otherwise
            // the printer default.
            OrientationPick.SelectedItem = PreferredOrientation() ?? options.DefaultOrientation;

            List<DuplexChoice> duplex = [new(Duplexing.OneSided, "Solo fronte")];
            // Sorting on false-before-true puts short-edge duplex after any other mode, so
            // long-edge comes before short-edge.
            foreach (var mode in (options.DuplexModes ?? []).OrderBy(mode => mode == Duplexing.TwoSidedShortEdge))
                duplex.Add(new(mode, mode == Duplexing.TwoSidedLongEdge
                    ? UiText.Get("Rifletti sul lato lungo")
                    : UiText.Get("Rifletti sul lato corto")));
            DuplexPick.ItemsSource = duplex;
            // One-sided is always first and is the default after a printer change.
            DuplexPick.SelectedIndex = 0;
            // Booklet mode reapplies its landscape and short-edge choices over the new printer's
            // defaults.
            if (Arrangement == PrintArrangement.Booklet) ConfigureBooklet();
        }
        finally { updatingOptions = false; }
    }

    private async void PaperChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ready && !updatingOptions) await ResolveSettings();
    }

    private async void OrientationChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!ready || updatingOptions) return;
        if (OrientationPick.SelectedItem is not WindowsPrinting.OrientationChoice choice) return;
        // A change of arrangement may select landscape sheets internally, but that
        // must not be remembered as the user's orientation preference.
        if (Arrangement != PrintArrangement.Booklet) manualOrientation = choice.Value;
        await ResolveSettings();
    }

    // Users remain in control after they choose an orientation manually.
    private WindowsPrinting.OrientationChoice? PreferredOrientation()
    {
        var preferred = manualOrientation ?? documentOrientation;
        if (preferred is not { } value)
            return null;
        return OrientationPick.Items.OfType<WindowsPrinting.OrientationChoice>()
            .FirstOrDefault(choice => choice.Value == value);
    }

    private void DetectDocumentOrientation()
    {
        // Only the first sheet outside booklet mode is used, judged by the first rendered page.
        if (position != 0 || Arrangement == PrintArrangement.Booklet ||
            lastImages.FirstOrDefault() is not { } first)
            return;
        documentOrientation = first.Width > first.Height ? PageOrientation.Landscape : PageOrientation.Portrait;
        // ResolveSettings is started without awaiting, and only when the selection actually
        // changed and the picker is enabled.
        if (SelectPreferredOrientation() && OrientationPick.IsEnabled)
            ResolveSettings();
    }

    /// <summary>
    /// Returns true only if the selection changed; updatingOptions keeps OrientationChanged from
    /// storing this as a manual choice.
    /// </summary>
    private bool SelectPreferredOrientation()
    {
        var preferred = PreferredOrientation();
        if (preferred is null || Equals(OrientationPick.SelectedItem, preferred)) return false;
        updatingOptions = true;
        try { OrientationPick.SelectedItem = preferred; }
        finally { updatingOptions = false; }
        return true;
    }

    private async Task ResolveSettings()
    {
        if (PaperPick.SelectedItem is not WindowsPrinting.PaperChoice paper ||
            OrientationPick.SelectedItem is not WindowsPrinting.OrientationChoice orientation)
            return;
        // Without a printer there is nothing to resolve, so the preview just redraws with the
        // default A4 layout.
        if (PrinterPick.SelectedItem is not WindowsPrinting.Destination printer)
        {
            DrawPreview();
            return;
        }
        var duplex = (DuplexPick.SelectedItem as DuplexChoice)?.Value ?? Duplexing.OneSided;
        var version = ++settingsVersion;
        // Cleared before the async call so printing stays blocked until settings for this exact
        // combination arrive.
        printerSettings = null;
        printerMessage = UiText.Get("Aggiornamento delle impostazioni…");
        DrawPreview();
        RefreshStatus();
        try
        {
            var settings = await Task.Run(() => WindowsPrinting.Resolve(printer.Name, paper, orientation, duplex));
            if (closed || version != settingsVersion) return;
            printerSettings = settings;
            // The printer may alter requested values; that is reported, otherwise the message is
            // cleared.
            printerMessage = settings.Adjusted ? UiText.Get("La stampante ha adattato alcune impostazioni.") : "";
            DrawPreview();
        }
        catch (Exception exception)
        {
            if (closed || version != settingsVersion) return;
            printerMessage = UiText.Format($"Impostazioni di stampa non disponibili. {exception.Message}");
        }
        RefreshStatus();
    }

    private void PageChoiceChanged(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        ChoosePages();
        RefreshPreview();
    }

    /// <summary>
    /// Rebuilds pages and imposition from the page options, and resets the sheet position and all
    /// frames since sheet indices no longer match.
    /// </summary>
    private void ChoosePages()
    {
        rangeError = null;
        var source = SelectedPages.IsChecked == true ? selection :
            CurrentPage.IsChecked == true ? [current] : wholeDocument;
        if (CustomPages.IsChecked == true)
        {
            // Custom text overrides the other choices; a failed parse yields no pages plus an
            // error shown in place of the preview.
            if (PrintPageRange.Parse(CustomPageRange.Text, wholeDocument.Length) is { } parsed)
                source = parsed;
            else
            {
                source = [];
                rangeError = string.IsNullOrWhiteSpace(CustomPageRange.Text)
                    ? UiText.Get("Indica le pagine da stampare.")
                    : UiText.Format($"Usa numeri e intervalli da 1 a {wholeDocument.Length}, separati da virgole.");
            }
        }
        var parity = PageParity.SelectedIndex;
        // Parity index 1 keeps odd printed numbers and 2 keeps even ones: from [0,1,2,3], index 1
        // keeps [0,2], printed as pages 1 and 3.
        var filtered = parity <= 0 ? source : source.Where(page => ((page + 1) % 2) == (parity == 1 ? 1 : 0));
        pages = [.. (ReversePages.IsChecked == true ? filtered.Reverse() : filtered)];
        position = 0;
        frames.Clear();
        imposed = new PrintImposition(pages, Arrangement);
    }

    private void FocusCustomPageRange(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Typing into the range box selects the custom option automatically.
        if (ready) CustomPages.IsChecked = true;
    }

    private void CustomPageRangeChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Re-parses the range on every edit, but only while the custom option is active.
        if (ready && CustomPages.IsChecked == true) PageChoiceChanged(sender, e);
    }

    private async void BrowseSheet(object sender, RoutedEventArgs e)
    {
        // A button tagged "-1" goes back; any other tag goes forward.
        var direction = Equals(((System.Windows.Controls.Button)sender).Tag, "-1") ? -1 : 1;
        position = Math.Clamp(position + direction, 0, imposed.Sheets.Length - 1);
        await RefreshPreview();
    }

    private async Task RefreshPreview()
    {
        if (closed) return;
        // With no sheets, bumping previewVersion drops any render still in flight.
        if (imposed.Sheets.Length == 0)
        {
            previewVersion++;
            PreviousSheet.IsEnabled = NextSheet.IsEnabled = false;
            SheetNumber.Text = "";
            displayedLayout = null;
            SheetImage.Source = null;
            PreviewMessage.Text = rangeError ?? UiText.Get("Nessuna pagina corrisponde alla selezione.");
            PreviewMessage.Visibility = Visibility.Visible;
            RefreshStatus();
            return;
        }
        var indices = imposed.Sheets[position];
        var version = ++previewVersion;
        // Negative indices are blank slots on the sheet and are listed as "—".
        var pageList = string.Join(", ", indices.Select(page => page >= 0 ? (page + 1).ToString() : "—"));
        var pagesWord = indices.Length == 1 ? "Pagina" : "Pagine";
        SheetNumber.Text = UiText.Format($"Foglio {position + 1} di {imposed.Sheets.Length} · {pagesWord} {pageList}");
        PreviousSheet.IsEnabled = position > 0;
        NextSheet.IsEnabled = position + 1 < imposed.Sheets.Length;
        // The same pages are already rendered, so only the layout is redrawn.
        if (indices.SequenceEqual(lastRenderedPages))
        {
            DetectDocumentOrientation();
            DrawPreview();
            RefreshStatus();
            return;
        }
        displayedLayout = null;
        SheetImage.Source = null;
        PreviewMessage.Text = UiText.Get("Preparazione anteprima…");
        PreviewMessage.Visibility = Visibility.Visible;
        RefreshStatus();
        try
        {
            // Renders the sheet's pages on a worker thread; blank slots get null entries, kept in
            // lastImages at their positions.
            var rendered = await Task.Run(() => indices
                .Select(index => index >= 0
                    ? PdfEngine.Render(path, password, index, 1.5, 1300)
                    : null)
                .ToArray());
            if (closed || version != previewVersion) return;
            lastRenderedPages = indices;
            lastImages = rendered!;
            DetectDocumentOrientation();
            DrawPreview();
        }
        catch (Exception exception)
        {
            if (closed || version != previewVersion) return;
            PreviewMessage.Text = exception.Message;
        }
        RefreshStatus();
    }

    private void DrawPreview()
    {
        // Waits for RefreshPreview when the cached images belong to another sheet.
        if (imposed.Sheets.Length == 0 || !imposed.Sheets[position].SequenceEqual(lastRenderedPages))
            return;
        if (ReadLayout() is not { } parsed)
        {
            displayedLayout = null;
            SheetImage.Source = null;
            PreviewMessage.Text = layoutError ?? "Controlla le impostazioni del foglio.";
            PreviewMessage.Visibility = Visibility.Visible;
            return;
        }
        // Applies the current sheet's frame only for drawing; the stored layout has no per-sheet
        // frame.
        SheetImage.Source = imposed.Preview(parsed with { Framing = CurrentFrame }, lastImages, Scale);
        displayedLayout = parsed;
        PreviewMessage.Visibility = Visibility.Collapsed;
    }

    private PdfPrintLayout? ReadLayout()
    {
        var orientation = (OrientationPick.SelectedItem as WindowsPrinting.OrientationChoice)?.Value ??
            PageOrientation.Portrait;
        // A4 in the picked orientation is the base; resolved printer settings replace it, and
        // without them the whole paper counts as printable.
        var layout = PdfPrintLayout.A4(WindowsPrinting.IsLandscape(orientation));
        if (printerSettings is { } settings)
            layout = settings.Layout;
        else
            layout = layout with { Printable = new Rect(layout.Paper) };
        double top, bottom, left, right, gap, customScale;
        // Preset 0 means no margin, 1 is 5, 3 is 20; preset 2 and custom (4) start at 10, and
        // custom then reads the four boxes.
        var marginValue = MarginPreset.SelectedIndex switch { 0 => 0, 1 => 5, 3 => 20, _ => 10 };
        top = bottom = left = right = marginValue;
        // Booklets use a fixed gap of 8; only N-up arrangements read the gap box.
        gap = Arrangement == PrintArrangement.Booklet ? 8 : 0;
        customScale = 100;
        // Margins and gap must be 0–999 and a custom scale 1–1000; any unreadable field makes the
        // layout invalid.
        if ((MarginPreset.SelectedIndex == 4 &&
            (!ReadNumber(MarginLeft.Text, 0, 999, out left) ||
            !ReadNumber(MarginTop.Text, 0, 999, out top) ||
            !ReadNumber(MarginRight.Text, 0, 999, out right) ||
            !ReadNumber(MarginBottom.Text, 0, 999, out bottom))) ||
            (IsNUp && !ReadNumber(PageGap.Text, 0, 999, out gap)) ||
            (Scale == PdfPrintScale.Custom && !ReadNumber(CustomPercent.Text, 1, 1000, out customScale)))
        {
            layoutError = UiText.Get("Controlla margini, distanza e scala percentuale.");
            return null;
        }
        // Fails when the options leave no usable area or the imposition's slots don't fit the
        // resulting sheet.
        if (layout.WithOptions(new Thickness(left, top, right, bottom), gap, customScale,
            ColorPick.SelectedIndex == 1 ? PrintColor.Grayscale : PrintColor.Color) is not { } laid || !imposed.Fits(laid))
        {
            layoutError = UiText.Get("Margini o distanza troppo grandi per il foglio selezionato.");
            return null;
        }
        layoutError = null;
        return laid;
    }

    /// <summary>
    /// Tries the current culture then invariant, so "2,5" and "2.5" can both pass; signs and group
    /// separators are rejected, and the value must be finite and within range.
    /// </summary>
    private static bool ReadNumber(string value, double min, double max, out double number) =>
        (double.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint,
            CultureInfo.CurrentCulture, out number) ||
        double.TryParse(value, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out number)) &&
        double.IsFinite(number) && number >= min && number <= max;

    /// <summary>
    /// With no selection (-1) the first arrangement is used.
    /// </summary>
    private PrintArrangement Arrangement => (PrintArrangement)Math.Max(0, ArrangementPick.SelectedIndex);
    private bool IsNUp => Arrangement is PrintArrangement.Two or PrintArrangement.Four or PrintArrangement.Six;
    private void MarginPresetChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!ready) return;
        // Preset index 4 is the custom option that shows the four margin boxes.
        CustomMargins.Visibility = MarginPreset.SelectedIndex == 4 ? Visibility.Visible : Visibility.Collapsed;
        SheetOptionsChanged(sender, e);
    }

    private async void ArrangementChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!ready) return;
        PageGapRow.Visibility = IsNUp ? Visibility.Visible : Visibility.Collapsed;
        // A new arrangement changes how pages group into sheets, so the imposition and frames are
        // rebuilt first.
        ChoosePages();
        if (Arrangement == PrintArrangement.Booklet)
        {
            // Suppressing handlers keeps the forced landscape out of manualOrientation.
            updatingOptions = true;
            try { ConfigureBooklet(); }
            finally { updatingOptions = false; }
            await ResolveSettings();
        }
        else if (SelectPreferredOrientation())
        {
            _ = ResolveSettings();
        }
        await RefreshPreview();
    }

    /// <summary>
    /// Selects landscape and short-edge duplex only if the printer offers them, and forces the fit
    /// scale.
    /// </summary>
    private void ConfigureBooklet()
    {
        if (OrientationPick.Items.Contains(WindowsPrinting.Landscape))
            OrientationPick.SelectedItem = WindowsPrinting.Landscape;
        if (DuplexPick.Items.OfType<DuplexChoice>().FirstOrDefault(item => item.Value == Duplexing.TwoSidedShortEdge) is { } two)
            DuplexPick.SelectedItem = two;
        ScalePick.SelectedIndex = 0;
    }

    /// <summary>
    /// Index 1 is actual size, 2 custom; anything else, including no selection, fits the page.
    /// </summary>
    private PdfPrintScale Scale => Math.Max(0, ScalePick.SelectedIndex) switch
    {
        1 => PdfPrintScale.ActualSize,
        2 => PdfPrintScale.Custom,
        _ => PdfPrintScale.Fit
    };
    private void ScaleChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!ready) return;
        CustomScaleRow.Visibility = Scale == PdfPrintScale.Custom ? Visibility.Visible : Visibility.Collapsed;
        SheetOptionsChanged(sender, e);
    }

    private void SheetOptionsChanged(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        DrawPreview();
        RefreshStatus();
    }

    private void CopiesChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (ready) RefreshStatus();
    }

    private void ChangeCopies(object sender, RoutedEventArgs e)
    {
        var direction = Equals(((System.Windows.Controls.Primitives.RepeatButton)sender).Tag, "-1") ? -1 : 1;
        // Unreadable text counts as 1: "abc" plus a step up becomes 2, and results stay within 1
        // and MaxCopies.
        var existing = ReadCopies(out var value) ? value : 1;
        CopyCount.Text = Math.Clamp(existing + direction, 1, MaxCopies).ToString();
    }

    private bool ReadCopies(out int copies) =>
        int.TryParse(CopyCount.Text, out copies) && copies is >= 1 and <= MaxCopies;

    private void ConfirmPdfPrinting(object sender, RoutedEventArgs e)
    {
        // Exports the layout currently displayed, so a preview showing an error cannot be
        // exported.
        if (!PrintPdf.IsEnabled || displayedLayout is not { } layout) return;
        SaveFileDialog dialog = new()
        {
            Title = UiText.Get("Stampa in PDF"),
            Filter = "Documento PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = Path.GetFileNameWithoutExtension(documentName) + "_stampa.pdf"
        };
        if (dialog.ShowDialog(this) != true) return;
        // The frames are copied so that later changes in the dialog don't alter the job.
        PdfJob = new PrintPdfJob(dialog.FileName, pages, layout,
            Scale, Arrangement, new Dictionary<int, PrintFrame>(frames));
        DialogResult = true;
    }

    private void ConfirmPrinting(object sender, RoutedEventArgs e)
    {
        // Requires resolved settings, a printer and a valid copy count; the button's enabled state
        // alone isn't trusted.
        if (!PrintSubmit.IsEnabled || printerSettings is not { } settings ||
            PrinterPick.SelectedItem is not WindowsPrinting.Destination printer ||
            !ReadCopies(out var copies))
            return;
        if (ReadLayout() is not { } layout) return;
        // Swaps in the layout with the user's margins, gap, scale and colour in place of the
        // printer's base layout.
        var resolved = settings with { Layout = layout };
        Job = new(printer.Name, resolved, pages, copies, Scale, Arrangement,
            VectorPrint.IsChecked == true, new Dictionary<int, PrintFrame>(frames));
        DialogResult = true;
    }

    /// <summary>
    /// Duplex mode paired with the label shown in the duplex picker.
    /// </summary>
    private sealed record DuplexChoice(Duplexing Value, string Label);
}
