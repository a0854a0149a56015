/*
 * Lists Windows print queues, reads a queue's paper, orientation and duplex capabilities, turns a
 * user's choice into a driver-validated ticket and page layout, and submits a PDF as a print job.
 * Callers use Destinations to get a queue name, GetOptions to get the choices for that queue,
 * Resolve to build a Settings record, then Submit with a Job holding those Settings. Each method
 * opens and disposes its own LocalPrintServer and PrintQueue, so no print-system object lives
 * between calls. The serialized ticket bytes in Settings carry the validated choices from Resolve
 * into Submit.
 */
using System.IO;
using System.Printing;
using CydeVan;

namespace PdfStudioPro;
internal static class WindowsPrinting {
    /// <summary>
    /// Default is true for the queue whose full name matches the system default, compared ordinally
    /// and ignoring case.
    /// </summary>
    internal sealed record Destination(string Name, bool Default);

    internal sealed record PaperChoice(PageMediaSize Media, string Label);
    internal sealed record OrientationChoice(PageOrientation Value, string Label);
    /// <summary>
    /// As built by GetOptions, DuplexModes holds only two-sided modes, so an empty array means the
    /// queue offers no duplex choice.
    /// </summary>
    internal sealed record PrinterOptions(
        PaperChoice[] Papers,
        PaperChoice DefaultPaper,
        OrientationChoice[] Orientations,
        OrientationChoice DefaultOrientation,
        Duplexing[] DuplexModes = null);
    /// <summary>
    /// Ticket is the XML of the validated ticket. DriverCopies is the driver's maximum copy count,
    /// or 1 if none is reported. Adjusted is true when the driver changed any requested value.
    /// Duplex is true when the validated ticket is two-sided.
    /// </summary>
    internal sealed record Settings(PdfPrintLayout Layout, byte[] Ticket, int DriverCopies, bool Adjusted, bool Duplex = false);
    /// <summary>
    /// Copies is the total number of copies wanted. Submit decides whether the driver or the writer
    /// produces them.
    /// </summary>
    internal sealed record Job(
        string Printer,
        Settings Settings,
        int[] Pages,
        int Copies,
        PdfPrintScale Scale,
        PrintArrangement Arrangement = PrintArrangement.Single,
        bool Vector = false,
        IReadOnlyDictionary<int, PrintFrame> Frames = null);
    /// <summary>
    /// Fallback paper, sized from the portrait A4 layout, used when a queue reports no usable
    /// paper.
    /// </summary>
    internal static readonly PaperChoice DefaultA4 = new(
        new PageMediaSize(PageMediaSizeName.ISOA4, PdfPrintLayout.A4(false).Paper.Width, PdfPrintLayout.A4(false).Paper.Height),
        "A4");
    internal static readonly OrientationChoice Portrait = new(PageOrientation.Portrait, "Verticale");
    internal static readonly OrientationChoice Landscape = new(PageOrientation.Landscape, "Orizzontale");
    internal static Destination[] Destinations() {
        using var server = new LocalPrintServer();
        string defaultName = null;
        // Reading the default queue can throw PrintSystemException. It is swallowed and
        // defaultName stays null, so no destination is marked default.
        try { using PrintQueue defaultQueue = server.DefaultPrintQueue; defaultName = defaultQueue?.FullName; }
        catch (PrintSystemException) { }
        using var queues = server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);
        var destinations = new List<Destination>();
        foreach (PrintQueue queue in queues) {
            using (queue) {
                string name = queue.FullName;
                if (!string.IsNullOrEmpty(name)) destinations.Add(new Destination(name, SameName(name, defaultName)));
            }
        }
        // A queue can be enumerated as both Local and Connections, so names are deduplicated
        // ignoring case and the first entry is kept. The default queue sorts first, then the rest
        // alphabetically.
        return destinations.DistinctBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .OrderByDescending(item => item.Default).ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }
    internal static PrinterOptions GetOptions(string name) {
        using var server = new LocalPrintServer();
        using PrintQueue queue = server.GetPrintQueue(name);
        PrintTicket ticket = GetBaseTicket(queue);
        PrintCapabilities capabilities = queue.GetPrintCapabilities(ticket);
        var papers = capabilities.PageMediaSizeCapability
            .Where(media => media.PageMediaSizeName != null || HasSize(media)).ToList();
        PageMediaSize defaultMedia = ticket.PageMediaSize;
        // The driver's default paper is inserted first if the capability list lacks it, so it
        // stays selectable.
        if (defaultMedia != null && !papers.Any(media => SamePaper(defaultMedia, media))) papers.Insert(0, defaultMedia);
        // Guarantees at least one entry, so paperChoices[0] below cannot fail.
        if (papers.Count == 0) papers.Add(DefaultA4.Media);
        PaperChoice[] paperChoices = papers.DistinctBy(media => (media.PageMediaSizeName, media.Width, media.Height)).Select(media => new PaperChoice(media, PaperLabel(media))).ToArray();
        // Preselection order: the ticket's default paper, then any ISO A4, then the first choice.
        PaperChoice selectedPaper = paperChoices.FirstOrDefault(paper => defaultMedia != null && SamePaper(paper.Media, defaultMedia))
            ?? paperChoices.FirstOrDefault(paper => paper.Media.PageMediaSizeName == PageMediaSizeName.ISOA4) ?? paperChoices[0];
        OrientationChoice[] orientations = capabilities.PageOrientationCapability
            .Select(DescribeOrientation).OfType<OrientationChoice>().DistinctBy(choice => choice.Value).OrderBy(choice => choice.Value).ToArray();
        OrientationChoice defaultOrientation = DescribeOrientation(ticket.PageOrientation ?? PageOrientation.Portrait) ?? Portrait;
        // If the queue reports no orientations, the ticket's orientation (or Portrait) becomes the
        // only choice.
        if (orientations.Length == 0) orientations = [defaultOrientation];
        // Snaps the default to a reported entry. If the ticket's orientation is not offered, the
        // first entry of the sorted list is used.
        defaultOrientation = orientations.FirstOrDefault(choice => choice.Value == defaultOrientation.Value) ?? orientations[0];
        Duplexing[] duplex = capabilities.DuplexingCapability
            .Where(mode => mode is Duplexing.TwoSidedShortEdge or Duplexing.TwoSidedLongEdge).Distinct().ToArray();
        return new PrinterOptions(paperChoices, selectedPaper, orientations, defaultOrientation, duplex);
    }
    internal static Settings Resolve(string name, PaperChoice paper, OrientationChoice orientation, Duplexing duplex = Duplexing.OneSided) {
        using var server = new LocalPrintServer();
        using PrintQueue queue = server.GetPrintQueue(name);
        // Copies, pages per sheet, scaling and page order are pinned so that driver defaults for
        // them cannot reshape the layout. Copies are negotiated later in Submit.
        var requested = new PrintTicket {
            PageMediaSize = paper.Media, PageOrientation = orientation.Value, CopyCount = 1, PagesPerSheet = 1,
            PageScalingFactor = 100, PageOrder = PageOrder.Standard, Duplexing = duplex };
        // Merges the request over the user or default ticket. The validated ticket may silently
        // replace unsupported values.
        ValidationResult validation = queue.MergeAndValidatePrintTicket(GetBaseTicket(queue), requested, PrintTicketScope.JobScope);
        PrintTicket validatedTicket = validation.ValidatedPrintTicket;
        PrintCapabilities capabilities = queue.GetPrintCapabilities(validatedTicket);
        // Falls back to the requested value when the validated ticket leaves orientation unset.
        bool landscape = IsLandscape(validatedTicket.PageOrientation ?? orientation.Value);
        PdfPrintLayout layout = GetLayout(capabilities, validatedTicket.PageMediaSize ?? paper.Media, landscape);
        // Any driver change counts as an adjustment. For example, requesting A4 and getting back
        // Letter, a scaling of 90, two pages per sheet, reverse order, or a different duplex mode
        // each makes this true.
        bool adjusted = (validatedTicket.PageMediaSize != null &&
            !SamePaper(validatedTicket.PageMediaSize, paper.Media)) ||
            (validatedTicket.PageOrientation.HasValue && validatedTicket.PageOrientation != orientation.Value) ||
            validatedTicket.PagesPerSheet is > 1 ||
            validatedTicket.PageScalingFactor is not null and not 100 ||
            validatedTicket.PageOrder == PageOrder.Reverse ||
            (validatedTicket.Duplexing.HasValue && validatedTicket.Duplexing != duplex);
        return new Settings(
            layout,
            TicketBytes(validatedTicket),
            capabilities.MaxCopyCount ?? 1,
            adjusted,
            validatedTicket.Duplexing is Duplexing.TwoSidedLongEdge or Duplexing.TwoSidedShortEdge);
    }
    /// <summary>
    /// Returns a task that completes when the job is written, is cancelled if the token fires, or
    /// faults with the thrown exception.
    /// </summary>
    internal static Task Submit(string path, string password, string name, Job job, CancellationToken cancellation) {
        // Continuations run asynchronously so awaiting code does not run on the print thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() => {
            try {
                cancellation.ThrowIfCancellationRequested();
                using var server = new LocalPrintServer();
                using PrintQueue queue = server.GetPrintQueue(job.Printer);
                // The ticket is rebuilt from the stored XML on this thread.
                using var ticketStream = new MemoryStream(job.Settings.Ticket, false);
                var ticket = new PrintTicket(ticketStream);
                int writerCopies = job.Copies;
                // Driver copies are tried only for 2 to DriverCopies copies. For example, with
                // Copies 3 and DriverCopies 99, the driver is asked for 3 collated copies. If it
                // keeps 3 and collates, or the job has one page, the ticket carries the copies and
                // the writer emits one set; otherwise the writer produces all 3 itself.
                if (job.Copies > 1 && job.Copies <= job.Settings.DriverCopies) {
                    var copyTicket = new PrintTicket { CopyCount = job.Copies, Collation = Collation.Collated };
                    PrintTicket validatedCopyTicket = queue.MergeAndValidatePrintTicket(ticket, copyTicket, PrintTicketScope.JobScope).ValidatedPrintTicket;
                    bool collatedOrSingle = validatedCopyTicket.Collation == Collation.Collated || job.Pages.Length == 1;
                    if (validatedCopyTicket.CopyCount == job.Copies && collatedOrSingle) {
                        ticket = validatedCopyTicket;
                        writerCopies = 1;
                    }
                }
                // When the vector path returns false, the job falls through to the paginator with
                // the same ticket and copy count.
                if (job.Vector && VectorPrinting.Submit(path, password, name, job, ticket, writerCopies, cancellation)) {
                    completion.TrySetResult();
                    return;
                }
                using var paginator = new PdfPrintPaginator(
                    path, password, job.Pages, writerCopies, job.Settings.Layout, job.Scale, cancellation,
                    job.Arrangement, job.Settings.Duplex, job.Frames);
                // Checked again after the paginator is built and before anything is spooled.
                cancellation.ThrowIfCancellationRequested();
                // Names the job as it appears in the print queue.
                queue.CurrentJobSettings.Description = name;
                PrintQueue.CreateXpsDocumentWriter(queue).Write(paginator, ticket);
                completion.TrySetResult();
            }
            catch (Exception) when (cancellation.IsCancellationRequested) { completion.TrySetCanceled(cancellation); }
            catch (Exception exception) { completion.TrySetException(exception); }
        }) { IsBackground = true, Name = "PdfStudioPro stampa" };
        // WPF printing objects need a single-threaded apartment. The thread is a background
        // thread, so it does not keep the process alive.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
    private static PdfPrintLayout GetLayout(PrintCapabilities capabilities, PageMediaSize media, bool landscape) {
        PdfPrintLayout oriented = PdfPrintLayout.A4(landscape);
        System.Windows.Size paper = oriented.Paper;
        // Uses the media size if it is valid, otherwise A4 in the chosen orientation.
        System.Windows.Size size = HasSize(media) ? new System.Windows.Size(media.Width.Value, media.Height.Value) : paper;
        // In landscape the longer side becomes the width. For example, 794×1123 becomes 1123×794.
        if (landscape && size.Width < size.Height) size = new System.Windows.Size(size.Height, size.Width);
        // The capabilities' oriented media size replaces the computed size only if both dimensions
        // are positive and finite.
        double width = capabilities.OrientedPageMediaWidth ?? size.Width;
        double height = capabilities.OrientedPageMediaHeight ?? size.Height;
        size = Positive(width) && Positive(height) ? new System.Windows.Size(width, height) : size;
        var full = new System.Windows.Rect(size);
        var printable = full;
        PageImageableArea imageable = capabilities.PageImageableArea;
        if (imageable != null && Positive(imageable.ExtentWidth) && Positive(imageable.ExtentHeight) && double.IsFinite(imageable.OriginWidth) && double.IsFinite(imageable.OriginHeight)) {
            // The printable area is the imageable area clipped to the page. An empty or degenerate
            // result falls back to the full page.
            printable = System.Windows.Rect.Intersect(full, new System.Windows.Rect(imageable.OriginWidth, imageable.OriginHeight, imageable.ExtentWidth, imageable.ExtentHeight));
            if (printable.IsEmpty || !Positive(printable.Width) || !Positive(printable.Height)) printable = full;
        }
        return new PdfPrintLayout(size, printable, 30.236220472440948, 1, PrintColor.Color);
    }
    internal static bool IsLandscape(PageOrientation orientation) => orientation is PageOrientation.Landscape or PageOrientation.ReverseLandscape;
    private static OrientationChoice DescribeOrientation(PageOrientation orientation) => orientation switch {
        PageOrientation.Portrait => Portrait,
        PageOrientation.Landscape => Landscape,
        PageOrientation.ReversePortrait => new OrientationChoice(orientation, "Verticale capovolta"),
        PageOrientation.ReverseLandscape => new OrientationChoice(orientation, "Orizzontale capovolta"),
        _ => null
    };
    /// <summary>
    /// Prefers the user's ticket, then the queue default, then an empty ticket.
    /// </summary>
    private static PrintTicket GetBaseTicket(PrintQueue queue) => queue.UserPrintTicket ?? queue.DefaultPrintTicket ?? new PrintTicket();
    /// <summary>
    /// Copies the XML into an array so it outlives the ticket's stream and can be parsed again in
    /// Submit.
    /// </summary>
    private static byte[] TicketBytes(PrintTicket ticket) {
        using MemoryStream source = ticket.GetXmlStream();
        using var destination = new MemoryStream();
        source.CopyTo(destination);
        return destination.ToArray();
    }
    /// <summary>
    /// Sizes are in 1/96 inch and are converted to millimetres. For example, a width of 793.7 gives
    /// 793.7 × 25.4 / 96 ≈ 210.
    /// </summary>
    private static string PaperLabel(PageMediaSize media) => media.PageMediaSizeName switch {
        PageMediaSizeName.ISOA3 => "A3", PageMediaSizeName.ISOA4 => "A4", PageMediaSizeName.ISOA5 => "A5", PageMediaSizeName.ISOA6 => "A6",
        PageMediaSizeName.NorthAmericaLetter => "Letter", PageMediaSizeName.NorthAmericaLegal => "Legal",
        _ when HasSize(media) => $"{Math.Round(media.Width.Value * 25.4 / 96)} × {Math.Round(media.Height.Value * 25.4 / 96)} mm",
        _ => media.PageMediaSizeName?.ToString() ?? "Formato della stampante"
    };
    /// <summary>
    /// Names must be equal, and two null names count as equal. Sizes are compared, within 1 unit,
    /// only when both sides have a valid size.
    /// </summary>
    private static bool SamePaper(PageMediaSize a, PageMediaSize b) => a.PageMediaSizeName == b.PageMediaSizeName && (!HasSize(a) || !HasSize(b) || (Math.Abs(a.Width.Value - b.Width.Value) < 1 && Math.Abs(a.Height.Value - b.Height.Value) < 1));
    private static bool SameName(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Rejects zero, negative values, NaN and infinities.
    /// </summary>
    private static bool Positive(double value) => value > 0 && double.IsFinite(value);
    private static bool HasSize(PageMediaSize media) => media.Width is double width && media.Height is double height && Positive(width) && Positive(height);
}
