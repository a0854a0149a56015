using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

/// <summary>
/// A sheet and where pages go on it, in 96-per-inch units: paper size, printable area (after
/// WithOptions, the area inside the margins), gap between n-up slots, zoom of the custom scale
/// (1 = 100 %), ink, and the sheet's pan/zoom frame.
/// </summary>
internal sealed record PdfPrintLayout(Size Paper, Rect Printable, double Gap, double Zoom, PrintColor Ink)
{
    private const double Millimetre = 96 / 25.4;

    internal PrintFrame Framing { get; init; } = PrintFrame.Identity;

    internal static PdfPrintLayout A4(bool landscape)
    {
        var paper = landscape ? new Size(297 * Millimetre, 210 * Millimetre) : new Size(210 * Millimetre, 297 * Millimetre);
        return new(paper, new Rect(paper), 8 * Millimetre, 1, PrintColor.Color);
    }

    /// <summary>
    /// Margins and gap in millimetres, scale in percent. The printable area becomes the part of
    /// the current one inside the margins; null when nothing of it is left.
    /// </summary>
    internal PdfPrintLayout? WithOptions(Thickness margins, double gap, double percent, PrintColor ink)
    {
        double width = Paper.Width - (margins.Left + margins.Right) * Millimetre,
            height = Paper.Height - (margins.Top + margins.Bottom) * Millimetre;
        if (width <= 0 || height <= 0) return null;
        var area = Rect.Intersect(Printable, new Rect(margins.Left * Millimetre, margins.Top * Millimetre, width, height));
        if (area.IsEmpty || area.Width <= 0 || area.Height <= 0) return null;
        return this with { Printable = area, Gap = gap * Millimetre, Zoom = percent / 100, Ink = ink };
    }

    /// <summary>
    /// Where a page of the given size in points lands: scaled to fit the printable area, at its
    /// actual size or at Zoom, centred there, then scaled by the frame about that centre and moved
    /// by its offset.
    /// </summary>
    internal Rect Place(Size page, PdfPrintScale scale)
    {
        double width = page.Width * 96 / 72, height = page.Height * 96 / 72;
        double factor = scale switch
        {
            PdfPrintScale.Fit => Math.Min(Printable.Width / width, Printable.Height / height),
            PdfPrintScale.Custom => Zoom,
            _ => 1
        } * Framing.Zoom;
        width *= factor;
        height *= factor;
        double x = Printable.X + Printable.Width / 2 + Framing.Offset.X, y = Printable.Y + Printable.Height / 2 + Framing.Offset.Y;
        return new Rect(x - width / 2, y - height / 2, width, height);
    }
}

/// <summary>
/// The pan and zoom of one sheet: each page is scaled by Zoom about the centre of its slot, then
/// moved by Offset (96-per-inch units).
/// </summary>
internal record struct PrintFrame(Vector Offset, double Zoom)
{
    internal static PrintFrame Identity => new(default, 1);

    /// <summary>Zooms by factor, keeping in place what lies at pointer (measured from the slot centre).</summary>
    internal readonly PrintFrame ZoomAt(double factor, Vector pointer) => new(pointer - (pointer - Offset) * factor, Zoom * factor);
}

/// <summary>
/// The pages of a print job arranged on sheet sides: one, two, four or six per side in reading
/// order, or a booklet (two per side, in folding order, padded with blank slots, which are -1).
/// </summary>
internal sealed class PrintImposition
{
    private readonly PrintArrangement arrangement;

    internal int[][] Sheets { get; }

    internal PrintImposition(int[] pages, PrintArrangement arrangement)
    {
        this.arrangement = arrangement;
        if (arrangement != PrintArrangement.Booklet)
        {
            Sheets = pages.Chunk(arrangement switch { PrintArrangement.Two => 2, PrintArrangement.Four => 4, PrintArrangement.Six => 6, _ => 1 }).ToArray();
            return;
        }
        // Folded in half and stacked, side s of 4n pages carries last-s | s on the outside and
        // s | last-s inside: for 8 pages 8|1, 2|7, 6|3, 4|5.
        int count = (pages.Length + 3) / 4 * 4;
        int At(int index) => index < pages.Length ? pages[index] : -1;
        Sheets = [.. Enumerable.Range(0, count / 2).Select(side => side % 2 == 0
            ? new[] { At(count - 1 - side), At(side) }
            : new[] { At(side), At(count - 1 - side) })];
    }

    /// <summary>The layout of one slot: its printable area is the slot's cell of the grid.</summary>
    internal PdfPrintLayout Slot(PdfPrintLayout layout, int index)
    {
        // Two and six pages run along the longer side of the paper.
        bool wide = layout.Paper.Width > layout.Paper.Height;
        var (columns, rows) = arrangement switch
        {
            PrintArrangement.Two or PrintArrangement.Booklet => wide ? (2, 1) : (1, 2),
            PrintArrangement.Four => (2, 2),
            PrintArrangement.Six => wide ? (3, 2) : (2, 3),
            _ => (1, 1)
        };
        var area = layout.Printable;
        double width = (area.Width - (columns - 1) * layout.Gap) / columns, height = (area.Height - (rows - 1) * layout.Gap) / rows;
        return layout with
        {
            Printable = new Rect(area.X + index % columns * (width + layout.Gap), area.Y + index / columns * (height + layout.Gap),
                Math.Max(0, width), Math.Max(0, height))
        };
    }

    /// <summary>False when the gap leaves no room for the slots.</summary>
    internal bool Fits(PdfPrintLayout layout) => Slot(layout, 0).Printable is { Width: > 0, Height: > 0 };

    /// <summary>One side drawn from the pages rendered for its slots (null for blank slots).</summary>
    internal ImageSource Preview(PdfPrintLayout layout, IReadOnlyList<PdfEngine.PageImage?> images, PdfPrintScale scale)
    {
        var preview = new DrawingImage(Draw(layout, images, scale));
        preview.Freeze();
        return preview;
    }

    /// <summary>
    /// White paper with each page in its slot, clipped to the slot; any ink other than colour
    /// prints in shades of grey.
    /// </summary>
    internal Drawing Draw(PdfPrintLayout layout, IReadOnlyList<PdfEngine.PageImage?> images, PdfPrintScale scale)
    {
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(layout.Paper));
            for (int index = 0; index < images.Count; index++)
            {
                if (images[index] is not { } image) continue;
                var slot = Slot(layout, index);
                BitmapSource bitmap = image.Bitmap;
                if (layout.Ink != PrintColor.Color)
                {
                    bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Gray8, null, 0);
                    bitmap.Freeze();
                }
                context.PushClip(new RectangleGeometry(slot.Printable));
                context.DrawImage(bitmap, slot.Place(new Size(image.Width, image.Height), scale));
                context.Pop();
            }
        }
        drawing.Freeze();
        return drawing;
    }
}

internal static class PrintPageRange
{
    /// <summary>
    /// Pages as typed, "1-3, 5" (one-based, from 1 to count), to zero-based indexes in the order
    /// given, each once. Null when a part is not a page or an ascending range, or nothing is given.
    /// </summary>
    internal static int[]? Parse(string text, int count)
    {
        var pages = new List<int>();
        foreach (var part in text.Split([',', ';'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var ends = part.Split('-', StringSplitOptions.TrimEntries);
            if (ends.Length > 2 || !Page(ends[0], out int first)) return null;
            int last = first;
            if (ends.Length == 2 && (!Page(ends[1], out last) || last < first)) return null;
            for (int page = first; page <= last; page++)
                if (!pages.Contains(page - 1)) pages.Add(page - 1);
        }
        return pages.Count > 0 ? [.. pages] : null;

        bool Page(string value, out int page) =>
            int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out page) && page >= 1 && page <= count;
    }
}

/// <summary>
/// The sheets of a print job for the XPS writer: each side drawn from its pages rendered at 300
/// dpi for their slots, the whole set once per copy. With duplex and an odd number of sides, a
/// blank side follows each copy but the last, so every copy starts on the front of a sheet.
/// </summary>
internal sealed class PdfPrintPaginator : System.Windows.Documents.DocumentPaginator, IDisposable
{
    private readonly PdfEngine.PrintSource source;
    private readonly PrintImposition plan;
    private readonly PdfPrintLayout layout;
    private readonly PdfPrintScale scale;
    private readonly CancellationToken cancellation;
    private readonly IReadOnlyDictionary<int, PrintFrame>? frames;
    private readonly int copies;
    private readonly int sides;

    internal PdfPrintPaginator(string path, string? password, int[] pages, int copies, PdfPrintLayout layout,
        PdfPrintScale scale, CancellationToken cancellation, PrintArrangement arrangement, bool duplex,
        IReadOnlyDictionary<int, PrintFrame>? frames)
    {
        source = new PdfEngine.PrintSource(path, password);
        plan = new PrintImposition(pages, arrangement);
        this.layout = layout;
        this.scale = scale;
        this.cancellation = cancellation;
        this.frames = frames;
        this.copies = copies;
        sides = plan.Sheets.Length + (duplex && plan.Sheets.Length % 2 != 0 ? 1 : 0);
        PageSize = layout.Paper;
    }

    public override bool IsPageCountValid => true;

    public override int PageCount => sides * copies - (sides > plan.Sheets.Length ? 1 : 0);

    public override Size PageSize { get; set; }

    public override System.Windows.Documents.IDocumentPaginatorSource? Source => null;

    public override System.Windows.Documents.DocumentPage GetPage(int pageNumber)
    {
        cancellation.ThrowIfCancellationRequested();
        int sheet = pageNumber % sides;
        var framed = frames?.TryGetValue(sheet, out var frame) == true ? layout with { Framing = frame } : layout;
        PdfEngine.PageImage?[] images = sheet < plan.Sheets.Length
            ? [.. plan.Sheets[sheet].Select((page, slot) => page < 0 ? null : source.Render(page, plan.Slot(framed, slot), scale))]
            : [];
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            context.DrawDrawing(plan.Draw(framed, images, scale));
        return new System.Windows.Documents.DocumentPage(visual, PageSize, new Rect(PageSize), new Rect(PageSize));
    }

    public void Dispose() => source.Dispose();
}
