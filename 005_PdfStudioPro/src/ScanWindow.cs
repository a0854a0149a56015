using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

#region Scanner

internal sealed partial class ScanWindow : Window, IDisposable
{
    /// <summary>
    /// Front scans one side per pass, Automatic sends the Duplex source to the scanner, and Manual
    /// runs two passes (fronts, then backs) that finishSides merges through
    /// ManualDuplex.Interleave.
    /// </summary>
    private enum SideMode { Front, Automatic, Manual }
    /// <summary>
    /// Pairs a value with its display text; ToString returns the label so the ComboBoxes show it
    /// without an item template.
    /// </summary>
    private sealed record Option<T>(T Value, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Each window gets its own temporary folder, passed to the scanners as the output directory;
    /// Dispose deletes the files in it and then the folder.
    /// </summary>
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("daltelix-scan-");
    private readonly ComboBox driver = new() { MinWidth = 80 }, sides = new() { MinWidth = 185 };
    /// <summary>
    /// Manual duplex passes: fronts are also appended to pages, but backs never are. Because
    /// reordering and removing are disabled while fronts exist, the fronts stay the last
    /// fronts.Count entries of pages, which finishSides and cancelSides rely on.
    /// </summary>
    private readonly List<PreviewPage> fronts = [], backs = [];
    private readonly Button nextSide = new() { Content = UiText.Get("Passa ai retri") },
        finishSides = new() { Content = UiText.Get("Unisci fronti e retri") },
        cancelSides = new() { Content = UiText.Get("Annulla i due passaggi") };
    private readonly CheckBox reverseBacks = new() { Content = UiText.Get("Inverti ordine dei retri"), VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox device = new() { MinWidth = 230 }, source = new() { MinWidth = 148 }, dpi = new() { MinWidth = 80 }, color = new() { MinWidth = 132 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 9) };
    private readonly ObservableCollection<PreviewPage> pages = [];
    private readonly ListBox preview = new();
    private readonly Button acquire = new() { Content = UiText.Get("Acquisisci"), MinWidth = 95 };
    private readonly Button cancelScan = new() { Content = UiText.Get("Ferma scansione"), Visibility = Visibility.Collapsed },
        refresh = new() { Content = UiText.Get("Rileva scanner") },
        newPdf = new() { Content = UiText.Get("Crea PDF") },
        insert = new() { Content = UiText.Get("Inserisci nel PDF"), Margin = new Thickness(6, 0, 0, 0) },
        up = new() { Content = UiText.Get("Sposta su") },
        down = new() { Content = UiText.Get("Sposta giù") },
        straighten = new() { Content = UiText.Get("Raddrizza") },
        remove = new() { Content = UiText.Get("Rimuovi") };
    /// <summary>
    /// Options of the selected device, cleared while loading or after a failure; RefreshSideModes
    /// reads it to decide whether automatic duplex is offered.
    /// </summary>
    private ScanOptions? deviceOptions;
    /// <summary>
    /// Created lazily the first time the TWAIN driver lists devices, reused afterwards and disposed
    /// in Dispose.
    /// </summary>
    private TwainScanner? twain;
    /// <summary>
    /// busy suppresses the SelectionChanged handlers so that filling the lists in LoadDevices and
    /// LoadOptions does not start nested reloads.
    /// </summary>
    private bool busy, disposed;
    /// <summary>
    /// Token source of the running acquisition, non-null only inside Acquire; UpdateControls shows
    /// the stop button from it and CancelAcquisition cancels it.
    /// </summary>
    private CancellationTokenSource? scanning;
    /// <summary>
    /// Set by nextSide and cleared only by ResetSides; while true, manual scans go to backs instead
    /// of pages.
    /// </summary>
    private bool readingBacks;

    /// <summary>
    /// Snapshot in preview order, read by the caller after the dialog closes; moves, removals and
    /// straightening are reflected here.
    /// </summary>
    internal ScanPage[] Pages => pages.Select(page => page.Scan).ToArray();
    /// <summary>
    /// Only the insert button sets this; closing through newPdf leaves it false.
    /// </summary>
    internal bool InsertInDocument { get; private set; }

    internal ScanWindow(Window owner, bool canInsert)
    {
        Owner = owner;
        Title = UiText.Get("Scansiona");
        Width = 840;
        Height = 640;
        MinWidth = 550;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(18) };
        var top = new StackPanel();
        top.Children.Add(new TextBlock { Text = UiText.Get("Scansiona un documento"), FontSize = 22, FontWeight = FontWeights.SemiBold });

        var controls = new WrapPanel { Margin = new Thickness(0, 12, 0, 5) };
        foreach (var item in new[] { (Label: "Driver", Control: driver), (Label: "Scanner", Control: device), (Label: "Origine", Control: source), (Label: "Lati", Control: sides), (Label: "Risoluzione (dpi)", Control: dpi), (Label: "Colore", Control: color) })
        {
            var labelled = new StackPanel { Margin = new Thickness(0, 0, 10, 6) };
            labelled.Children.Add(new TextBlock { Text = item.Label });
            labelled.Children.Add(item.Control);
            controls.Children.Add(labelled);
        }
        top.Children.Add(controls);
        // Index 0 is WIA and index 1 is TWAIN; LoadDevices picks the driver by testing for index
        // 1.
        driver.ItemsSource = new[] { "WIA", "TWAIN" };
        driver.SelectedIndex = 0;
        // The integer values are passed unchanged as the color argument of AcquireAsync.
        color.ItemsSource = new[] { new Option<int>(1, "Colore"), new Option<int>(2, "Scala di grigi"), new Option<int>(4, "Bianco e nero") };
        color.SelectedIndex = 0;

        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var button in new[] { acquire, cancelScan, refresh, nextSide, finishSides, cancelSides })
        {
            button.Margin = new Thickness(0, 0, 6, 0);
            actions.Children.Add(button);
        }
        actions.Children.Add(reverseBacks);
        acquire.Style = (Style)FindResource("PrimaryButton");
        top.Children.Add(actions);
        top.Children.Add(status);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var bottom = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        var pageActions = new WrapPanel();
        foreach (var button in new[] { up, down, straighten, remove })
        {
            button.Margin = new Thickness(0, 0, 6, 4);
            pageActions.Children.Add(button);
        }
        bottom.Children.Add(pageActions);
        var documentActions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        documentActions.Children.Add(new Button { Content = UiText.Get("Annulla"), IsCancel = true, Margin = new Thickness(0, 0, 6, 0) });
        newPdf.Style = (Style)FindResource("PrimaryButton");
        documentActions.Children.Add(newPdf);
        // Insertion into an open document is offered only when the caller allows it.
        insert.Visibility = canInsert ? Visibility.Visible : Visibility.Collapsed;
        documentActions.Children.Add(insert);
        bottom.Children.Add(documentActions);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        preview.ItemsSource = pages;
        var template = new DataTemplate();
        var panel = new FrameworkElementFactory(typeof(DockPanel)); panel.SetValue(DockPanel.MarginProperty, new Thickness(5));
        // The item template is built in code: the image binds to PreviewPage.Thumbnail and the
        // text below binds to PreviewPage.Label.
        var thumbnail = new FrameworkElementFactory(typeof(Image)); thumbnail.SetValue(Image.WidthProperty, 76.0); thumbnail.SetValue(Image.HeightProperty, 95.0); thumbnail.SetValue(MarginProperty, new Thickness(0, 0, 10, 0)); thumbnail.SetValue(Image.StretchProperty, Stretch.Uniform); thumbnail.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("Thumbnail"));
        panel.AppendChild(thumbnail);
        var label = new FrameworkElementFactory(typeof(TextBlock)); label.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center); label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Label"));
        panel.AppendChild(label);
        template.VisualTree = panel;
        preview.ItemTemplate = template;
        root.Children.Add(preview);
        Content = root;

        // Device discovery starts once the window is shown, and again on refresh or a driver
        // change.
        Loaded += async (_, _) => await LoadDevices();
        refresh.Click += async (_, _) => await LoadDevices();
        driver.SelectionChanged += async (_, _) => { if (!busy) await LoadDevices(); };
        source.SelectionChanged += (_, _) => { if (!busy) RefreshSideModes(); };
        sides.SelectionChanged += (_, _) => { if (!busy) UpdateControls(); };
        // Only switches to the backs pass and updates the buttons; the user still has to press
        // acquire to scan the backs.
        nextSide.Click += (_, _) =>
        {
            readingBacks = true;
            status.Text = UiText.Get("Ricarica i fogli con il retro verso lo scanner, poi acquisisci i retri. Includi le facciate bianche.");
            UpdateControls();
        };
        finishSides.Click += (_, _) =>
        {
            // The button is already disabled unless the counts match, so this guard only repeats
            // that rule.
            if (fronts.Count == 0 || fronts.Count != backs.Count) return;
            var ordered = ManualDuplex.Interleave(fronts, backs, reverseBacks.IsChecked == true).ToArray();
            // Drops the fronts from the end of pages and appends the merged sequence. Example: 2
            // earlier scans plus 3 fronts give 5 pages; removing 3 leaves 2, and adding 6
            // interleaved pages gives 8.
            for (int i = 0; i < fronts.Count; i++) pages.RemoveAt(pages.Count - 1);
            foreach (var page in ordered) pages.Add(page);
            ResetSides();
            preview.SelectedIndex = pages.Count - 1;
            status.Text = UiText.Format($"{pages.Count} pagine pronte.");
        };
        cancelSides.Click += (_, _) =>
        {
            for (int i = 0; i < fronts.Count; i++) pages.RemoveAt(pages.Count - 1);
            // Backs were never in pages, so both lists are walked to delete every image file of
            // the two passes.
            foreach (var page in fronts.Concat(backs)) File.Delete(page.Scan.Path);
            ResetSides();
            status.Text = UiText.Get("Acquisizione fronte-retro annullata.");
        };
        device.SelectionChanged += async (_, _) => { if (!busy) await LoadOptions(); };
        acquire.Click += async (_, _) => await Acquire();
        cancelScan.Click += (_, _) => CancelAcquisition();
        // Closing during a scan is refused and a cancel is requested instead; the user has to
        // close again once the scan has stopped.
        Closing += (_, e) => { if (busy) { e.Cancel = true; CancelAcquisition(); } };
        preview.SelectionChanged += (_, _) => UpdateControls();
        up.Click += (_, _) => MovePage(-1);
        down.Click += (_, _) => MovePage(1);
        // Only the list entry goes; its image file stays in the temporary folder until Dispose.
        remove.Click += (_, _) => { if (preview.SelectedIndex >= 0) pages.RemoveAt(preview.SelectedIndex); UpdateControls(); };
        straighten.Click += (_, _) => Adjust();
        // Setting DialogResult closes the modal window, and the caller then reads Pages.
        newPdf.Click += (_, _) => DialogResult = true;
        insert.Click += (_, _) =>
        {
            InsertInDocument = true;
            DialogResult = true;
        };
        UpdateControls();
    }

    private async Task LoadDevices()
    {
        if (busy) return;
        SetBusy(true);
        status.Text = UiText.Get("Ricerca scanner…");
        try
        {
            // TWAIN devices come from the shared instance, while WIA is called statically.
            var devices = driver.SelectedIndex == 1
                ? await (twain ??= new TwainScanner()).ListAsync()
                : await WiaScanner.ListAsync();
            device.ItemsSource = devices;
            // The first device is selected while busy is still true, so device.SelectionChanged
            // ignores it; options are loaded explicitly at the end.
            device.SelectedIndex = device.Items.Count > 0 ? 0 : -1;
            if (device.SelectedIndex == -1)
            {
                source.ItemsSource = dpi.ItemsSource = sides.ItemsSource = null;
                status.Text = UiText.Format($"Nessuno scanner {driver.SelectedItem} rilevato.");
            }
        }
        catch (Exception ex)
        {
            // On failure the device list is cleared along with the dependent lists, and the
            // exception message is shown to the user.
            device.ItemsSource = source.ItemsSource = dpi.ItemsSource = sides.ItemsSource = null;
            status.Text = ex.Message;
        }
        finally { SetBusy(false); }
        // Runs after the finally block so that busy is false again; LoadOptions sets busy itself.
        if (device.SelectedIndex >= 0) await LoadOptions();
    }

    /// <summary>
    /// Clears the dependent lists first. If no device is selected it returns before the try, so
    /// RefreshSideModes is not called and sides stays empty.
    /// </summary>
    private async Task LoadOptions()
    {
        source.ItemsSource = dpi.ItemsSource = sides.ItemsSource = null;
        deviceOptions = null;
        if (device.SelectedItem is not ScanDevice selected) return;
        SetBusy(true);
        status.Text = UiText.Get("Lettura delle opzioni dello scanner…");
        try
        {
            // A device carrying a Twain value goes through the twain instance, which relies on
            // that instance having produced the device listing.
            var options = selected.Twain is { } twainDevice
                ? await twain!.OptionsAsync(twainDevice)
                : await WiaScanner.OptionsAsync(selected.Id);
            deviceOptions = options;
            // Duplex is removed from the source list because it is offered as the Automatic side
            // mode instead. Flatbed gets its own label and every other source is labelled as the
            // feeder.
            source.ItemsSource = options.Sources.Where(value => value != ScanSource.Duplex)
                .Select(value => new Option<ScanSource>(value, value == ScanSource.Flatbed ? UiText.Get("Piano") : UiText.Get("Alimentatore"))).ToArray();
            source.SelectedIndex = source.Items.Count > 0 ? 0 : -1;
            dpi.ItemsSource = options.Resolutions;
            // Prefers 300 dpi, otherwise the last listed resolution; for example [100, 200, 600]
            // selects 600.
            dpi.SelectedItem = options.Resolutions.Contains(300) ? 300 : options.Resolutions[^1];
            status.Text = UiText.Get("Pronto per la scansione.");
        }
        catch (Exception ex) { status.Text = ex.Message; }
        finally { SetBusy(false); RefreshSideModes(); }
    }

    private void RefreshSideModes()
    {
        var modes = new List<Option<SideMode>> { new(SideMode.Front, "Solo fronte") };
        // Automatic appears only when the feeder is selected and the device reports a Duplex
        // source; the selection is then reset to Front.
        if (source.SelectedItem is Option<ScanSource> selected && selected.Value == ScanSource.Feeder && deviceOptions?.Sources.Contains(ScanSource.Duplex) == true)
            modes.Add(new(SideMode.Automatic, "Fronte-retro automatico"));
        modes.Add(new(SideMode.Manual, "Fronte-retro manuale"));
        sides.ItemsSource = modes;
        sides.SelectedIndex = 0;
        UpdateControls();
    }

    /// <summary>
    /// Ends the manual duplex session and unlocks the configuration controls through
    /// UpdateControls.
    /// </summary>
    private void ResetSides()
    {
        fronts.Clear();
        backs.Clear();
        readingBacks = false;
        reverseBacks.IsChecked = false;
        UpdateControls();
    }

    private async Task Acquire()
    {
        // Any missing or wrongly typed selection makes the click a silent no-op.
        if (busy || device.SelectedItem is not ScanDevice selected || source.SelectedItem is not Option<ScanSource> chosenSource || dpi.SelectedItem is not int chosenDpi || color.SelectedItem is not Option<int> chosenColor || sides.SelectedItem is not Option<SideMode> chosenSides) return;
        // The source is disposed only after the finally block has cleared scanning, so no other
        // code holds a disposed token source.
        using var cancellation = new CancellationTokenSource();
        try
        {
            scanning = cancellation;
            SetBusy(true);
            status.Text = UiText.Get("Scansione in corso…");
            // Progress captures the UI synchronization context, so the callback can set status
            // directly.
            var progress = new Progress<int>(count =>
            {
                // If a newer acquisition already replaced the token, a late progress notification
                // must not overwrite that acquisition's live count.
                if (scanning == cancellation && !cancellation.IsCancellationRequested)
                    status.Text = UiText.Format($"Scansione in corso · {count} pagine acquisite.");
            });
            // Automatic mode requests the Duplex source; the other modes use the source the user
            // chose.
            var acquiredSource = chosenSides.Value == SideMode.Automatic ? ScanSource.Duplex : chosenSource.Value;
            var scanned = selected.Twain is { } twainDevice
                ? await twain!.AcquireAsync(twainDevice, acquiredSource, chosenDpi, chosenColor.Value, folder.FullName, cancellation.Token, progress)
                : await WiaScanner.AcquireAsync(selected.Id, acquiredSource, chosenDpi, chosenColor.Value, folder.FullName, cancellation.Token, progress);
            // Thumbnails load at 144, much smaller than the 960 Adjust uses for the straightening
            // dialog.
            var added = scanned.Select(page => new PreviewPage(page, ScanPage.Load(page.Path, 144))).ToArray();
            // A backs pass stores pages only in backs and returns before the selection changes.
            // With 3 fronts and 2 backs the status shows both counts; once the counts are equal
            // acquire is disabled, and if the counts differ after a pass (for example 3 fronts and
            // 4 backs) the user is told to cancel both passes.
            if (chosenSides.Value == SideMode.Manual && readingBacks)
            {
                backs.AddRange(added);
                status.Text = backs.Count == fronts.Count ? UiText.Get("Controlla l’ordine dei retri e unisci i due passaggi.") : UiText.Format($"Fronti acquisiti: {fronts.Count}. Retri acquisiti: {backs.Count}. Servono conteggi uguali.");
                if (backs.Count > fronts.Count) status.Text += " Annulla i due passaggi e riparti.";
                return;
            }
            // Fronts are shown in pages right away and are also tracked in fronts for the later
            // merge.
            foreach (var page in added) pages.Add(page);
            if (chosenSides.Value == SideMode.Manual)
            {
                fronts.AddRange(added);
                status.Text = UiText.Format($"Fronti acquisiti: {fronts.Count}. Acquisiscine altri o passa ai retri.");
            }
            else
                status.Text = UiText.Format($"{pages.Count} pagine pronte.");
            preview.SelectedIndex = pages.Count - 1;
        }
        catch (OperationCanceledException) { status.Text = UiText.Get("Scansione annullata."); }
        catch (Exception ex) { status.Text = ex.Message; }
        finally
        {
            // Cleared before SetBusy so that UpdateControls hides the stop button.
            scanning = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Only requests cancellation; the status asks the user to wait for the current page, and
    /// Acquire reports the end through OperationCanceledException.
    /// </summary>
    private void CancelAcquisition()
    {
        if (scanning is null) return;
        scanning.Cancel();
        status.Text = UiText.Get("Attendo la fine dell’acquisizione della pagina corrente…");
    }

    /// <summary>
    /// Offset is -1 or +1; moves that would leave the list bounds are ignored.
    /// </summary>
    private void MovePage(int offset)
    {
        int index = preview.SelectedIndex, target = index + offset;
        if (index < 0 || target < 0 || target >= pages.Count) return;
        pages.Move(index, target);
        preview.SelectedIndex = target;
        UpdateControls();
    }

    private void Adjust()
    {
        if (preview.SelectedItem is not PreviewPage selected) return;
        int index = preview.SelectedIndex;
        // Loads a larger render for the straightening dialog, which starts from the page's current
        // adjustment.
        var source = ScanPage.Load(selected.Scan.Path, 960);
        var dialog = new StraightenWindow(this, source, $"Raddrizza la scansione {index + 1}", selected.Scan.Adjustment);
        if (dialog.ShowDialog() == true)
        {
            // Records are immutable, so a copy with the new adjustment replaces the entry; the
            // thumbnail is kept and Label is recomputed from the new angle. The selection is
            // restored because replacing an item can clear it.
            pages[index] = selected with { Scan = selected.Scan with { Adjustment = dialog.Adjustment } };
            preview.SelectedIndex = index;
        }
    }

    private void SetBusy(bool value) { busy = value; UpdateControls(); }
    /// <summary>
    /// All enabled and visible states are derived here from busy, the selections, the manual duplex
    /// lists and pages, so every state change ends by calling it.
    /// </summary>
    private void UpdateControls()
    {
        bool manual = sides.SelectedItem is Option<SideMode> side && side.Value == SideMode.Manual;
        bool hasFronts = fronts.Count > 0;
        // Configuration stays locked while a scan runs or a manual duplex session has fronts, so
        // the device settings cannot change between the two passes.
        bool configurationEnabled = !busy && !hasFronts;
        (driver.IsEnabled, sides.IsEnabled, device.IsEnabled, source.IsEnabled, dpi.IsEnabled, color.IsEnabled, refresh.IsEnabled) = (configurationEnabled, configurationEnabled, configurationEnabled, configurationEnabled, configurationEnabled, configurationEnabled, configurationEnabled);
        acquire.Content = manual ? (readingBacks ? UiText.Get("Acquisisci retri") : UiText.Get("Acquisisci fronti")) : UiText.Get("Acquisisci");
        // In the backs pass acquire stays enabled only while there are fewer backs than fronts.
        acquire.IsEnabled = !busy && device.SelectedItem is not null && source.SelectedItem is not null && dpi.SelectedItem is not null && (!readingBacks || backs.Count < fronts.Count);
        cancelScan.Visibility = scanning is null ? Visibility.Collapsed : Visibility.Visible;
        nextSide.Visibility = hasFronts && !readingBacks ? Visibility.Visible : Visibility.Collapsed;
        finishSides.Visibility = reverseBacks.Visibility = readingBacks ? Visibility.Visible : Visibility.Collapsed;
        cancelSides.Visibility = hasFronts ? Visibility.Visible : Visibility.Collapsed;
        reverseBacks.IsEnabled = nextSide.IsEnabled = cancelSides.IsEnabled = !busy;
        finishSides.IsEnabled = !busy && backs.Count == fronts.Count && hasFronts;
        // Exporting is blocked during a manual duplex session, so half-merged passes cannot leave
        // the window.
        newPdf.IsEnabled = insert.IsEnabled = configurationEnabled && pages.Count > 0;
        int selectedIndex = preview.SelectedIndex;
        up.IsEnabled = configurationEnabled && selectedIndex > 0;
        down.IsEnabled = configurationEnabled && selectedIndex >= 0 && selectedIndex + 1 < pages.Count;
        straighten.IsEnabled = remove.IsEnabled = configurationEnabled && selectedIndex >= 0;
    }

    /// <summary>
    /// Safe to call twice because of the disposed flag; deletion errors such as a file still in use
    /// are ignored, which can leave the folder behind.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        twain?.Dispose();
        try
        {
            foreach (var file in folder.EnumerateFiles()) file.Delete();
            folder.Delete();
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Pairs the scan with its thumbnail; the bindings in the item template read Thumbnail and
    /// Label.
    /// </summary>
    private sealed record PreviewPage(ScanPage Scan, BitmapSource Thumbnail)
    {
        /// <summary>
        /// Angle 0 shows the plain label; otherwise the angle is shown with one decimal, for
        /// example 2.04 becomes 2.0°.
        /// </summary>
        public string Label => Scan.Adjustment.Angle == 0 ? "Scansione" : $"Raddrizzata · {Scan.Adjustment.Angle:0.0}°";
    }

}
#endregion
