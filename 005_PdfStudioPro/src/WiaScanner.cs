/*
 * Drives scanners through the WIA Automation COM library, running every call on a fresh STA thread
 * through OnSta. ListAsync enumerates devices. OptionsAsync inspects one device's items and
 * properties to report its sources and resolutions. AcquireAsync configures the chosen item,
 * transfers pages and writes each decoded frame as a PNG in the given folder. Both of these go
 * through WithDevice, which finds the device by ID, connects to it and releases the device and the
 * manager afterwards. Properties are looked up by numeric ID through FindProperty, so a property
 * the driver lacks reads as 0 and writes to it are skipped.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

internal static class WiaScanner {
    // Proprietà WIA standard.
    private const int Capabilities = 3086;
    private const int Handling = 3088;
    private const int Pages = 3096;
    // Categorie WIA 3.0 di platina e alimentatore. Quando il catalogo WIA espone l'elemento
    // corrispondente usiamo quella categoria anziché modificare la proprietà Handling del
    // dispositivo.
    private static readonly Guid FlatbedCategory = new("FB607B1F-43F3-488B-855B-FB703EC342A6");
    private static readonly Guid FeederCategory = new("FE131934-F84C-42AD-8DA4-6129CDDD7288");
    private const int Category = 4125;
    private const int Intent = 6146;
    private const int HorizontalResolution = 6147;
    private const int VerticalResolution = 6148;
    private const int Feed = 0x1;
    private const int Flat = 0x2;
    private const int Duplex = 0x4;
    private const int FrontOnly = 0x20;
    // WIA_ERROR_PAPER_EMPTY.
    private const int PaperEmpty = unchecked((int)0x80210003);
    // Formati richiesti al driver: TIFF nativo per i fronte/retro, BMP nativo per le pagine
    // singole. Entrambi sono decodificabili in-proc senza librerie extra e senza JPEG lossy.
    private const string NativeTiff = "{B96B3CB1-0728-11D3-9D7B-0000F81EF32E}";
    private const string NativeBitmap = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";

    /// <summary>
    /// Keeps only devices whose Type is 1, and releases the manager even if enumeration throws.
    /// </summary>
    internal static Task<ScanDevice[]> ListAsync() => OnSta(() => {
        dynamic manager = CreateManager();
        try {
            var devices = new List<ScanDevice>();
            foreach (dynamic info in manager.DeviceInfos) {
                if ((int)info.Type != 1) continue;
                devices.Add(new ScanDevice((string)info.DeviceID, (string)info.Properties["Name"].Value, null!));
            }
            return devices.ToArray();
        } finally {
            Release(manager);
        }
    });

    internal static Task<ScanOptions> OptionsAsync(string id) => OnSta(() => WithDevice(id, device => {
        // These are the Handling capability bits; the value is 0 when the device has no such
        // property.
        int handling = GetInt(device.Properties, Capabilities);
        object? flatbed = FindItem(device, FlatbedCategory);
        object? feeder = FindItem(device, FeederCategory);
        // With handling 0 and no category items, only Flatbed is offered. With handling
        // Feed|Duplex and no flatbed item, Feeder and Duplex are offered but Flatbed is not.
        var sources = new List<ScanSource>();
        // Senza una categoria WIA riconosciuta manteniamo il modello basato su Handling.
        if (flatbed != null || (handling & Flat) != 0
            || (handling == 0 && feeder == null))
            sources.Add(ScanSource.Flatbed);
        if (feeder != null || (handling & Feed) != 0) {
            sources.Add(ScanSource.Feeder);
            // Duplex is offered when the device bit is set, or when the Handling property of the
            // feeder item lists a flag value that contains the Duplex bit.
            if ((handling & Duplex) != 0 ||
                (feeder != null &&
                    PropertySupportsFlag(((dynamic)feeder).Properties, Handling, Duplex)))
                sources.Add(ScanSource.Duplex);
        }
        // La risoluzione dichiarata dal driver vale su entrambe le proprietà; valori letti
        // separatamente vengono considerati solo se identici.
        dynamic item = flatbed ?? feeder ?? device.Items[1];
        int[] horizontal = ResolutionValues(item.Properties, HorizontalResolution);
        int[] vertical = ResolutionValues(item.Properties, VerticalResolution);
        // Only values that both axes accept survive, sorted ascending. Horizontal {100,200,300}
        // and vertical {200,300,600} give {200,300}. An empty result falls back to 200 alone.
        int[] preset = horizontal.Intersect(vertical).Order().ToArray();
        return new ScanOptions(
            sources.ToArray(),
            preset.Length == 0 ? new[] { 200 } : preset);
    }));

    internal static Task<ScanPage[]> AcquireAsync(string id, ScanSource source, int dpi, int intent, string folder, CancellationToken cancellation, IProgress<int>? progress = null) => OnSta(() => WithDevice(id, device => {
        cancellation.ThrowIfCancellationRequested();
        // Both Feeder and Duplex count as feeder scans.
        bool feeder = source != ScanSource.Flatbed;
        object? matched = FindItem(device, feeder ? FeederCategory : FlatbedCategory);
        // With no matching category item, the source is chosen through the device-level Handling
        // property instead.
        if (matched == null) {
            // Alcuni driver non pubblicano la categoria, ma accettano la proprietà canonica.
            SetInt(device.Properties, Handling, feeder
                ? Feed | (source == ScanSource.Duplex ? Duplex : 0)
                : Flat);
        }
        dynamic item = matched ?? device.Items[1];
        if (feeder) {
            // Sull'elemento alimentatore: Duplex per il fronte/retro, FrontOnly per le pagine singole.
            if (matched != null)
                SetInt(item.Properties, Handling, source == ScanSource.Duplex ? Duplex : FrontOnly);
            // The page count goes on the feeder item when one was found, otherwise on the device:
            // 2 for duplex and 1 otherwise.
            SetInt(matched != null ? item.Properties : device.Properties, Pages, source == ScanSource.Duplex ? 2 : 1);
        }
        SetInt(item.Properties, Intent, intent);
        SetInt(item.Properties, HorizontalResolution, dpi);
        SetInt(item.Properties, VerticalResolution, dpi);
        // SetInt skips missing or read-only properties, so the values are read back. A readback of
        // 0 means the property is missing, and the requested dpi is stored on the page instead.
        int actualHorizontalDpi = GetInt(item.Properties, HorizontalResolution);
        int actualVerticalDpi = GetInt(item.Properties, VerticalResolution);
        var result = new List<ScanPage>();
        try {
            // A flatbed scan makes one transfer. Feeder scans repeat until the feeder runs empty
            // or 100 pages are collected.
            do {
                cancellation.ThrowIfCancellationRequested();
                dynamic image;
                // An empty feeder ends the loop only once at least one page exists. On the first
                // transfer, the error reaches the outer catch and becomes an IOException with the
                // empty-feeder message.
                try {
                    image = item.Transfer(source == ScanSource.Duplex ? NativeTiff : NativeBitmap);
                } catch (COMException ex) when (feeder && ex.HResult == PaperEmpty && result.Count > 0)
                {
                    // Il driver segnala la fine dell'alimentatore solo al tentativo successivo.
                    break;
                }
                // The transfer is saved to a temporary file with a unique name, decoded, and then
                // deleted in the finally block whether or not decoding succeeds.
                string raw = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".scan");
                try {
                    image.SaveFile(raw);
                    using var stream = File.OpenRead(raw);
                    // A TIFF can hold several frames, and each frame becomes its own page. The
                    // 100-page cap is checked per frame as well as per transfer.
                    foreach (var frame in BitmapDecoder.Create(
                        stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames) {
                        if (result.Count >= 100) break;
                        // Frames above 24,000,000 pixels abort the scan; 5000 by 5000 gives
                        // 25,000,000, for example. This exception is not a COMException, so it
                        // passes through unchanged.
                        if ((long)frame.PixelWidth * frame.PixelHeight > 24_000_000)
                            throw new InvalidDataException(UiText.Get(
                                "Scansione troppo grande. Scegli una risoluzione inferiore."));
                        string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(frame));
                        using (var output = File.Create(path)) encoder.Save(output);
                        result.Add(new ScanPage(path,
                            (actualHorizontalDpi > 0 ? actualHorizontalDpi : dpi),
                            (actualVerticalDpi > 0 ? actualVerticalDpi : dpi), default));
                        // Progress reports the running page count, not a percentage.
                        progress?.Report(result.Count);
                    }
                } finally {
                    Release(image);
                    File.Delete(raw);
                }
            } while (feeder && result.Count < 100);
        } catch (COMException ex) {
            // COM failures become IOExceptions that carry a user-facing message from ErrorMessage.
            throw new IOException(ErrorMessage(ex.HResult), ex);
        }
        // A cancellation requested during the last transfer still cancels the task instead of
        // returning the pages.
        cancellation.ThrowIfCancellationRequested();
        return result.ToArray();
    }));

    /// <summary>
    /// Runs work on the connected device whose ID matches exactly, and releases that device once
    /// work returns or throws. If no ID matches, an IOException reports the scanner as unavailable.
    /// </summary>
    private static T WithDevice<T>(string id, Func<dynamic, T> work) {
        dynamic manager = CreateManager();
        try {
            foreach (dynamic info in manager.DeviceInfos) {
                if ((string)info.DeviceID != id) continue;
                object device = info.Connect();
                try { return work(device); }
                finally { Release(device); }
            }
            throw new IOException(UiText.Get("Scanner non disponibile. Controlla che sia acceso e collegato."));
        } catch (COMException ex) {
            throw new IOException(ErrorMessage(ex.HResult), ex);
        } finally {
            Release(manager);
        }
    }

    /// <summary>
    /// Throws an IOException when the WIA.DeviceManager ProgID is not registered.
    /// </summary>
    private static object CreateManager() => Activator.CreateInstance(
        Type.GetTypeFromProgID("WIA.DeviceManager") ?? throw new IOException(UiText.Get("Servizio di scansione WIA non disponibile.")))!;

    /// <summary>
    /// Returns the first item whose Category property parses as the requested GUID, or null when
    /// none does.
    /// </summary>
    private static dynamic? FindItem(dynamic device, Guid category) {
        foreach (dynamic item in device.Items) {
            dynamic? value = FindProperty(item.Properties, Category);
            Guid actual;
            if (Guid.TryParse(value?.Value as string, out actual) && actual == category) return item;
        }
        return null;
    }

    private static dynamic? FindProperty(dynamic properties, int id) {
        // I dizionari WIA sono collezioni COM indicizzabili per posizione, non dizionari .NET.
        foreach (dynamic property in properties) {
            if ((int)property.PropertyID == id) return property;
        }
        return null;
    }

    /// <summary>
    /// A missing property or a null value reads as 0.
    /// </summary>
    private static int GetInt(dynamic properties, int id) => Convert.ToInt32(FindProperty(properties, id)?.Value ?? 0);

    private static void SetInt(dynamic properties, int id, int value) {
        dynamic? property = FindProperty(properties, id);
        if (property == null) return;
        bool writable = !(bool)property.IsReadOnly;
        // The value is written only when it differs, so properties that already hold it are left
        // untouched.
        if (writable && Convert.ToInt32(property.Value) != value)
            property.Value = value;
    }

    /// <summary>
    /// Only properties with subtype 3 are checked. The result is true when any listed value has the
    /// flag bit set.
    /// </summary>
    private static bool PropertySupportsFlag(dynamic properties, int id, int flag) {
        dynamic? property = FindProperty(properties, id);
        if (property == null) return false;
        if ((int)property.SubType == 3) {
            foreach (object candidate in property.SubTypeValues) {
                if ((Convert.ToInt32(candidate) & flag) != 0) return true;
            }
            return false;
        }
        return false;
    }

    private static int[] ResolutionValues(dynamic properties, int id) {
        dynamic? property = FindProperty(properties, id);
        // With no such property, the defaults are 200 and 300.
        if (property == null) return new[] { 200, 300 };
        int subtype = (int)property.SubType;
        // Subtype 2 is read as a list of values, keeping only those from 50 to 600.
        if (subtype == 2) {
            var values = new List<int>();
            foreach (object value in property.SubTypeValues) values.Add(Convert.ToInt32(value));
            return values.Where(value => value is >= 50 and <= 600).ToArray();
        }
        // Subtype 1 is read as a min, max and step range, and the listed standard resolutions are
        // kept if they fall inside it and on the step grid. With min 100, max 600 and step 100
        // this gives 100, 200, 300, 400 and 600: 75 is below min and 150 is off the grid.
        if (subtype == 1) {
            int min = (int)property.SubTypeMin;
            int max = (int)property.SubTypeMax;
            int step = Math.Max(1, (int)property.SubTypeStep);
            return new[] { 75, 100, 150, 200, 300, 400, 600 }
                .Where(value => value >= min && value <= max && (value - min) % step == 0)
                .ToArray();
        }
        // Any other subtype yields only the current value.
        return new int[] { Convert.ToInt32(property.Value) };
    }

    private static void Release(object com) {
        // Non-COM objects are ignored, so callers may pass any object.
        if (Marshal.IsComObject(com)) Marshal.ReleaseComObject(com);
    }

    // Task.Run usa thread MTA: WIA deve stare in un'apartment STA dedicata.
    private static Task<T> OnSta<T>(Func<T> action) {
        // Continuations run asynchronously, so awaiting code does not resume inline on the STA
        // thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Each call gets its own background thread, which will not keep the process alive. A
        // cancellation becomes a cancelled task with the same token, and any other exception
        // faults the task.
        var thread = new Thread(() => {
            try { tcs.SetResult(action()); }
            catch (OperationCanceledException ex) { tcs.SetCanceled(ex.CancellationToken); }
            catch (Exception ex) { tcs.SetException(ex); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Maps known WIA HRESULTs to messages, and shows any other code as eight hex digits.
    /// </summary>
    private static string ErrorMessage(int code) => (uint)code switch {
        0x80210002 => "Carta inceppata nell’alimentatore.",
        unchecked((uint)PaperEmpty) => "L’alimentatore è vuoto.",
        0x80210005 or 0x8021000A => "Lo scanner non risponde. Controlla il collegamento.",
        0x80210006 or 0x8021000D => "Lo scanner è occupato. Chiudi le altre app di scansione.",
        0x80210016 => "Il coperchio dello scanner è aperto.",
        _ => $"Il driver ha interrotto la scansione (0x{code:X8}).",
    };
}
