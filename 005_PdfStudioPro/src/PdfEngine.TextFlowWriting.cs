/*
 * Writes edited text back into PDF pages through Pdfium, and also reads and fills XFA form fields.
 * PutTextFlow first rewrites the stored table data when the edit targets a recognized table cell,
 * growing the row through ExpandRecognizedRow if the text no longer fits. It then tries
 * TryEditOriginalRun, which swaps the text of one existing text object in place. Otherwise it lays
 * the box out and applies the text page by page, inserting new pages for overflow and shifting
 * other flowed objects with MoveFlowObject. Positions are fractions of page width and height, and
 * every public entry holds Gate while a Document is open.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using SysShapes = System.Windows.Shapes;

namespace PdfStudioPro;
internal static partial class PdfEngine
{
    /// <summary>
    /// Writes the edited box of page index to output: cell data first, then the in-place run edit,
    /// and otherwise a full layout that may add pages after index.
    /// </summary>
    internal static void PutTextFlow(string source, string output, int index, BoxText box,
        int? removeObject, TextFlow? flow = null)
    {
        // Gate serializes every entry point in this file that opens a Document, so Pdfium handles
        // are never used from two calls at once.
        lock (Gate)
        {
            // Validation runs before the source is opened, so invalid lines fail without touching
            // any file.
            ValidateTextLines(box.Lines, true);
            using var d = new Document(source);
            d.RequireEditable();
            using var page = new Page(d, index);
            var size = ReadPageSize(page);
            int rotation = Pdfium.FPDFPage_GetRotation(page.Handle);
            if (flow?.Style is { Table: { } table, Cell: { } cell })
            {
                {
                    // Row and column are found by exact match on the cell's top and left edges.
                    // The bottom edge is matched with a 1e-8 tolerance, and it must lie below the
                    // row, or the cell counts as gone.
                    int row = Array.IndexOf(table.Layout.Y, cell.Top);
                    int column = Array.IndexOf(table.Layout.X, cell.Left);
                    int boundary = Array.FindIndex(table.Layout.Y, y => Math.Abs(y - cell.Bottom) < .00000001);
                    if (row < 0 || column < 0 || boundary <= row)
                        throw new InvalidOperationException(UiText.Get("La cella non è più disponibile."));
                    // The required height is divided by the page height to get a page fraction.
                    // With 60 needed on an 800-high page and a box 0.05 high, requiredHeight is
                    // 0.075 and extra is 0.025.
                    double requiredHeight = RequiredCellHeight(box.InlineRows ?? []) / size.Height;
                    double extra = requiredHeight - box.Bounds.Height;
                    // Each row array is copied, so writing the new cell content never changes
                    // table.Layout itself.
                    var cells = table.Layout.Cells.Select(values => values.ToArray()).ToArray();
                    // Only grid lines from the cell's bottom boundary downward move by extra,
                    // which makes that row taller and pushes later rows down. Growth of 0.00005 or
                    // less is ignored.
                    var y = extra <= .00005 ? table.Layout.Y : table.Layout.Y.Select((value, i) =>
                        i >= boundary ? value + extra : value).ToArray();
                    var edited = table.Layout with { Cells = cells, Y = y };
                    edited.Cells[row][column] = box.EditableContent ?? "";
                    if (!edited.IsValid)
                        throw new InvalidOperationException(UiText.Get("La tabella contiene celle o dimensioni non supportate."));
                    if (extra > .00005)
                    {
                        ExpandRecognizedRow(d, page, table, cell.Bottom, extra);
                        // The box grows by the same extra, plus a tiny margin so the laid-out text
                        // is not clipped by rounding.
                        box = box with {
                            Bounds = new Rect(box.Bounds.TopLeft, new Size(box.Bounds.Width, box.Bounds.Height + extra + .000001))
                        };
                    }
                    // Only the first object whose table mark has this table's Id and also carries
                    // Data is rewritten. Objects marked with the Id alone are skipped.
                    for (int i = 0; i < Pdfium.FPDFPage_CountObjects(page.Handle); i++)
                    {
                        nint item = Pdfium.FPDFPage_GetObject(page.Handle, i);
                        nint mark = TableMark(item);
                        if (mark != 0 && ReadStudioValue(mark, "Id", 120) == table.Id
                            && ReadStudioValue(mark, "Data", 2_000_000) is not null)
                        {
                            var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(edited));
                            Require(FPDFPageObjMark_SetStringParam(d.Handle, item, mark, "Data", payload));
                            break;
                        }
                    }
                }
            }
            // If the run was edited in place, the page content is regenerated and saved without
            // any layout.
            if (TryEditOriginalRun(d, page, box, flow))
            {
                Require(Pdfium.FPDFPage_GenerateContent(page.Handle));
                Save(d, output);
                return;
            }
            if (flow?.Style is { SharedCellText: true, Cell: { } sharedCell })
                PreserveOutsideCell(d, page, box.Paragraph?.Select(i => Pdfium.FPDFPage_GetObject(page.Handle, i)).ToArray() ?? [],
                    sharedCell);
            // The layout splits the text into per-page parts and lists which other objects must
            // move, and to which page.
            var flowed = LayOutTextFlow(box, size, flow);
            var moves = flowed.Moves.Select(move => (move, items: move.Item.Indices
                .Select(i => Require(Pdfium.FPDFPage_GetObject(page.Handle, i))).ToArray())).ToArray();
            // Page count is the larger of the text page count and the highest move page plus one.
            // With no text and no moves it is 1.
            int pages = Math.Max(flowed.Text.Length, flowed.Moves.Select(m => m.Page + 1).DefaultIfEmpty(1).Max());
            for (int number = 0; number < pages; number++)
            {
                {
                    // Page 0 reuses the open page. Each later page is inserted right after the
                    // previous one, with width and height swapped for quarter-turn rotations,
                    // since rotation is set separately afterwards.
                    using var created = number == 0 ? null : new Page(Pdfium.FPDFPage_New(d.Handle,
                        index + number, rotation % 2 == 0 ? size.Width : size.Height,
                        rotation % 2 == 0 ? size.Height : size.Width));
                    var target = created ?? page;
                    if (created is not null && rotation != 0)
                        Pdfium.FPDFPage_SetRotation(created.Handle, rotation);
                    if (number < flowed.Text.Length)
                    {
                        var textPage = flowed.Text[number];
                        // Only the first page passes the original paragraph and removeObject for
                        // removal. Continuation pages get an empty paragraph, so nothing more is
                        // removed.
                        ApplyTextBox(d, target, box with {
                            Bounds = textPage.Area, Lines = textPage.Lines,
                            Paragraph = number == 0 ? box.Paragraph : [],
                            EditableContent = textPage.EditableContent, InlineRows = textPage.InlineRows,
                            InlineParagraphs = textPage.InlineParagraphs
                        }, number == 0 ? removeObject : null, false);
                    }
                    // Objects are always taken from the original page, and their Studio marks are
                    // updated as they move.
                    foreach (var (flowMove, items) in moves.Where(entry => entry.move.Page == number))
                        foreach (nint item in items)
                            MoveFlowObject(d, page, target, item, flowMove,
                                true);
                    // A new page's content is regenerated before its using block disposes it.
                    if (created is not null) Require(Pdfium.FPDFPage_GenerateContent(created.Handle));
                }
            }
            // The original page is regenerated last, after every object has been moved off it.
            Require(Pdfium.FPDFPage_GenerateContent(page.Handle));
            Save(d, output);
        }
    }
    /// <summary>
    /// Makes a recognized table row taller by extra. Objects below boundary move down, and vertical
    /// rules that cross it are stretched. It throws when unrelated content sits in the strip the
    /// table grows into.
    /// </summary>
    private static void ExpandRecognizedRow(Document document, Page page, TableTarget table,
        double boundary, double extra)
    {
        var tableBounds = table.Layout.Bounds;
        // The strip of height extra just under the table's bottom edge. If it runs past the page
        // bottom, there is no room.
        var shift = new Rect(tableBounds.Left, tableBounds.Bottom, tableBounds.Width, extra);
        var pageSize = ReadPageSize(page);
        // onePoint is one point, expressed as a fraction of the page height. It serves as the
        // tolerance for edge comparisons.
        double onePoint = 1 / pageSize.Height;
        if (shift.Bottom > 1) throw new InvalidOperationException(UiText.Get("Spazio insufficiente per espandere la riga della tabella."));
        var moves = new List<(int Index, nint Item, Rect Bounds, bool Line)>();
        for (int offset = 0; offset < Pdfium.FPDFPage_CountObjects(page.Handle); offset++)
        {
            nint item = Pdfium.FPDFPage_GetObject(page.Handle, offset);
            // Objects without bounds, and OCR background images, are neither moved nor treated as
            // obstacles.
            if (!GetPageBounds(page, item, out var bounds) || OcrImageKind(item) == OcrBackgroundMark) continue;
            nint mark = TableMark(item);
            bool owned = mark != 0 && ReadStudioValue(mark, "Id", 120) == table.Id;
            // Unmarked text whose Studio block lies inside the table, with small tolerances, is
            // moved with the table. Owned path objects are flagged as rules.
            bool insideTable = Pdfium.FPDFPageObj_GetType(item) == (int)PageObjectType.Text
                && ReadStudioBlock(item).Bounds is { } area
                && area.Left >= tableBounds.Left - .006 && area.Right <= tableBounds.Right + .002
                && area.Top >= tableBounds.Top - .005 && area.Bottom <= tableBounds.Bottom + .002;
            if (owned || insideTable)
                moves.Add((offset, item, bounds, owned && Pdfium.FPDFPageObj_GetType(item) == (int)PageObjectType.Path));
            else
            {
                // Any other object overlapping the strip blocks the expansion.
                var obstacle = Rect.Intersect(shift, bounds);
                // Overlaps narrower than 0.001 of the width, or no taller than one point,
                // are tolerated as touching rather than colliding.
                if (!obstacle.IsEmpty && obstacle.Width > .001 && obstacle.Height > onePoint)
                    throw new InvalidOperationException(UiText.Get("Spazio insufficiente per espandere la riga della tabella."));
            }
        }
        bool rotated = Pdfium.FPDFPage_GetRotation(page.Handle) % 2 != 0;
        foreach (var move in moves)
        {
            // Objects centred at or below the boundary move down by extra. Rules move only if they
            // are thin horizontal lines or start at the boundary. Marks are updated only for
            // non-rule objects.
            if ((move.Bounds.Top + move.Bounds.Bottom) / 2 >= boundary - onePoint
                && (!move.Line || move.Bounds.Height <= onePoint || move.Bounds.Top >= boundary - onePoint))
                MoveFlowObject(document, page, page, move.Item,
                    new FlowMove(new FlowItem([move.Index], move.Bounds), 0, move.Bounds.Top + extra), !move.Line);
            else if (move.Line && move.Bounds.Height > onePoint && move.Bounds.Top < boundary - onePoint
                     && move.Bounds.Bottom >= boundary - onePoint)
            {
                // A rule that crosses the boundary is scaled about its top edge. Height 0.1 with
                // extra 0.02 gives scale 1.2, and x' = s·x + a(1−s) keeps anchor a fixed.
                // Quarter-turn pages scale along device X.
                var anchor = DevicePoint(page, 0, move.Bounds.Top);
                double scale = 1 + extra / move.Bounds.Height;
                Pdfium.FPDFPageObj_Transform(move.Item, rotated ? scale : 1, 0, 0,
                    rotated ? 1 : scale, rotated ? anchor.X * (1 - scale) : 0,
                    rotated ? 0 : anchor.Y * (1 - scale));
            }
        }
    }
    /// <summary>
    /// Replaces the text of one existing text object, keeping its original font and position. It
    /// returns false when the edit needs a full relayout.
    /// </summary>
    private static bool TryEditOriginalRun(Document document, Page page, BoxText box, TextFlow? flow)
    {
        // This path needs a matching column, a real object index, no shared cell, exactly one
        // inline paragraph, and non-empty edited text.
        if (flow is null || flow.Column != box.Bounds || flow.Style.Index < 0
            || flow.Style.SharedCellText || box.InlineParagraphs is not [{ } paragraph]
            || box.EditableContent is not { Length: > 0 } edited) return false;
        var original = flow.Style;
        var before = InlineText(original);
        // The paragraph must keep its alignment, run count, and each run's face, size, weight,
        // slant and colour.
        if (before.Length != 1 || before[0].Alignment != paragraph.Alignment
            || before[0].Runs.Length != paragraph.Runs.Length) return false;
        for (int i = 0; i < paragraph.Runs.Length; i++)
        {
            var expected = before[0].Runs[i].Font;
            var actual = paragraph.Runs[i].Font;
            if (TextFace.Match(expected.Family) != TextFace.Match(actual.Family)
                || Math.Abs(expected.Points - actual.Points) > .001
                || expected.Bold != actual.Bold || expected.Italic != actual.Italic
                || expected.R != actual.R || expected.G != actual.G || expected.B != actual.B)
                return false;
            // A run's text may differ only when no other run has any text.
            if (before[0].Runs[i].Text != paragraph.Runs[i].Text
                && before[0].Runs.Where((_, offset) => offset != i).Any(item => item.Text.Length > 0))
                return false;
        }
        // Common prefix and suffix bound the changed span. For "Total 10" edited to "Total 125",
        // prefix is 7 and suffix is 0, so characters 7 to 8 of the old text changed.
        string text = original.Text;
        int prefix = 0, suffix = 0;
        while (prefix < Math.Min(text.Length, edited.Length) && text[prefix] == edited[prefix]) prefix++;
        while (suffix < Math.Min(text.Length, edited.Length) - prefix
               && text[^(suffix + 1)] == edited[^(suffix + 1)]) suffix++;
        var indices = original.Paragraph ?? [original.Index];
        using var reader = new TextPage(page);
        var targets = indices.Select(index => {
            nint item = Pdfium.FPDFPage_GetObject(page.Handle, index);
            return ReadTextTarget(item, reader, index,
                GetPageBounds(page, item, out var bounds) ? bounds : Rect.Empty, null)!;
        }).OfType<TextTarget>().ToArray();
        foreach (var target in targets)
        {
            // The target must occur exactly once and cover the whole changed span. Its new length
            // is the old length plus the growth. For target "10" at 6, length is 2+9−8=3, so value
            // is "125".
            int at = text.IndexOf(target.Text, StringComparison.Ordinal);
            int tail = text.LastIndexOf(target.Text, StringComparison.Ordinal);
            int length = target.Text.Length + edited.Length - text.Length;
            if (at < 0 || at != tail || at > prefix || text.Length - suffix > at + target.Text.Length || length <= 0
                || at + length > edited.Length) continue;
            var value = edited.Substring(at, length);
            // Control characters such as line breaks need relayout, so that target is skipped.
            if (value.Any(char.IsControl)) continue;
            // The new right edge may reach the nearest object on the same line to its right, or
            // else the box's right edge.
            double maximum = targets.Where(other => other.Index != target.Index
                && other.Bounds.Left >= target.Bounds.Right - .001
                && other.Bounds.Top < target.Bounds.Bottom && other.Bounds.Bottom > target.Bounds.Top).Select(other => other.Bounds.Left)
                .Append(box.Bounds.Right).Min();
            nint item = Pdfium.FPDFPage_GetObject(page.Handle, target.Index);
            // The edit must take, stay within that limit, and read back identically through a
            // fresh TextPage.
            if (Pdfium.FPDFText_SetText(item, value) == 0
                || !GetPageBounds(page, item, out var changed)
                || changed.Right > maximum + .001) return false;
            using var check = new TextPage(page);
            if (ReadTextTarget(item, check, target.Index, changed, null)?.Text != value) return false;
            // The block's Content and Inline mark values live on the lowest-indexed paragraph
            // object. They are rewritten so later reads see the edited text.
            if (original.Block is { } block)
            {
                nint firstObject = Pdfium.FPDFPage_GetObject(page.Handle, indices.Min());
                nint studioMark = ReadStudioBlock(firstObject).Mark;
                Require(FPDFPageObjMark_SetStringParam(document.Handle, firstObject, studioMark, "Content",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(edited))));
                Require(FPDFPageObjMark_SetStringParam(document.Handle, firstObject, studioMark, "Inline",
                    EncodeInline([paragraph])));
            }
            return true;
        }
        return false;
    }
    /// <summary>
    /// Moves an object vertically so its top lands at move.Top. It works in each page's device
    /// space, so it handles moves between differently sized or rotated pages.
    /// </summary>
    private static void MoveFlowObject(Document document, Page source, Page destination,
        nint item, FlowMove move, bool updateMarks)
    {
        // offset is the shift in page fractions, used to adjust stored mark geometry.
        double offset = move.Top - move.Item.Bounds.Top;
        var from = DevicePoint(source, 0, move.Item.Bounds.Top);
        var to = DevicePoint(destination, 0, move.Top);
        Pdfium.FPDFPageObj_Transform(item, 1, 0, 0, 1, to.X - from.X, to.Y - from.Y);
        if (updateMarks)
        {
            var (_, block, mark) = ReadStudioBlock(item);
            if (block is { } area)
            {
                // The stored box is clamped so it stays on the page and its height does not run
                // past the bottom.
                area.Y = Math.Clamp(area.Y + offset, 0, .999);
                area.Height = Math.Min(area.Height, 1 - area.Y);
                Require(FPDFPageObjMark_SetStringParam(document.Handle, item, mark, "Box",
                    EncodeTextBounds(area)));
            }
            nint tableMark = TableMark(item);
            if (tableMark != 0 && ReadStudioValue(tableMark, "Data", 2_000_000) is { } data)
            {
                var table = JsonSerializer.Deserialize<RecognizedTable>(Convert.FromBase64String(data));
                if (table?.IsValid == true)
                {
                    // Only the grid's Y lines move, each clamped to the page.
                    var shifted = table with { Y = table.Y.Select(value => Math.Clamp(value + offset, 0, 1)).ToArray() };
                    Require(FPDFPageObjMark_SetStringParam(document.Handle, item, tableMark, "Data",
                        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(shifted))));
                }
            }
        }
        // A move to another page removes the object from the source and inserts it into the
        // destination. Same-page moves only transform it in place.
        if (!ReferenceEquals(source, destination))
        {
            Require(Pdfium.FPDFPage_RemoveObject(source.Handle, item));
            Pdfium.FPDFPage_InsertObject(destination.Handle, item);
        }
    }
    /// <summary>
    /// Returns the type and value of the XFA field at a page point, given in the same page
    /// coordinates as the rest of this class.
    /// </summary>
    internal static (int Type, string Value) XfaField(string path, int index, Point location)
    {
        lock (Gate)
        {
            using var document = new Document(path);
            var xfa = document.Xfa ?? throw new InvalidOperationException(UiText.Get("Il PDF non è un modulo XFA."));
            using var page = new Page(document, index);
            var device = DevicePoint(page, location.X, location.Y);
            return xfa.Probe(page.Handle, device.X, device.Y);
        }
    }
    internal static void UpdateXfa(string path, string output, int index, Point location, string text)
    {
        lock (Gate)
        {
            using var document = new Document(path);
            var xfa = document.Xfa ?? throw new InvalidOperationException(UiText.Get("Il PDF non è un modulo XFA."));
            // A security handler revision of -1 means the file is unencrypted. Any encryption or
            // signature refuses the edit.
            if (Pdfium.FPDF_GetSecurityHandlerRevision(document.Handle) >= 0
                || Pdfium.FPDF_GetSignatureCount(document.Handle) > 0)
                throw new InvalidOperationException(UiText.Get("Il modulo è protetto o firmato."));
            using var page = new Page(document, index);
            var device = DevicePoint(page, location.X, location.Y);
            // The field is written in place and saved without regenerating page content.
            if (!xfa.SetField(page.Handle, device.X, device.Y, text))
                throw new InvalidOperationException(UiText.Get("Il campo selezionato non accetta la modifica."));
            Save(document, output);
        }
    }
    internal sealed partial record HighlightTarget(int Index, Rect[] Areas, int Subtype, Color Color);
}
