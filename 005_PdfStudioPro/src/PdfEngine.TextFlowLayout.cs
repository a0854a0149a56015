/*
 * Works out how an edited text box reflows on a PDF page. ReadTextFlow scans the page objects to
 * find the column the box may grow into and the groups below it that should travel with it.
 * LayOutTextFlow splits the box's rows or lines between that column and continuation areas, and
 * computes where each follower lands. RenderTextFlowPreview applies that layout to a freshly
 * opened page. Positions are page fractions, with points divided by the page size, and moved items
 * use a stacked position in which each extra page adds 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using CydeVan;

namespace PdfStudioPro
{
    internal static partial class PdfEngine
    {
        /// <summary>
        /// Returns the handle of the first mark named "SelneRaTable" on the object, or 0 when there
        /// is none. Names that don't fit the 48-byte buffer or can't be read are skipped rather
        /// than failing.
        /// </summary>
        private static nint TableMark(nint item)
        {
            var count = FPDFPageObj_CountMarks(item);
            if (count == 0) return 0;
            var buffer = new byte[48];
            for (uint mark = 0; mark < count; mark++)
            {
                var handle = FPDFPageObj_GetMark(item, mark);
                // A null mark or a failed name read skips to the next mark; the buffer is reused
                // and actual tells ReadMarkString how much of it holds the name.
                if (handle == 0 || FPDFPageObjMark_GetName(handle, buffer, (uint)buffer.Length, out var actual) == 0) continue;
                // The first mark whose name equals ContentMark wins, so later matches are never
                // examined.
                if (ReadMarkString(buffer, actual) == ContentMark) return handle;
            }
            return 0;
        }

        /// <summary>
        /// Rebuilds each text object's string from the text page, keyed by object handle, appending
        /// characters in text-page order; characters with no owning text object are dropped.
        /// </summary>
        private static Dictionary<nint, StringBuilder> ReadObjectUnicode(PdfEngine.TextPage page)
        {
            var builders = new Dictionary<nint, StringBuilder>();
            for (int count = Pdfium.FPDFText_CountChars(page.Handle), index = 0; index < count; index++)
            {
                var item = FPDFText_GetTextObject(page.Handle, index);
                if (item == 0 || Pdfium.FPDFPageObj_GetType(item) != (int)PageObjectType.Text) continue;
                var codepoint = FPDFText_GetUnicode(page.Handle, index);
                if (!builders.TryGetValue(item, out var builder)) builders.Add(item, builder = new StringBuilder());
                // A zero code point, an invalid scalar such as a lone surrogate, or a Pdfium
                // mapping error becomes U+FFFD, keeping one slot per character for
                // RecoverCharacters to flag.
                if (codepoint != 0 && Rune.TryCreate((int)codepoint, out var rune) && FPDFText_HasUnicodeMapError(page.Handle, index) == 0) builder.Append(rune.ToString());
                else builder.Append('�');
            }
            return builders;
        }

        /// <summary>
        /// Keeps the primary's whitespace and pairs each of its other runes in order with the
        /// alternate's next non-whitespace rune; e.g. primary "a?c d" and alternate "abcd" give
        /// "abc d" because '?' is suspect and 'b' is not.
        /// </summary>
        private static string RecoverCharacters(string primary, string alternate)
        {
            primary = NormalizeEditableText(primary);
            // A blank alternate leaves the normalized primary, and a blank primary takes the
            // alternate outright.
            if (string.IsNullOrWhiteSpace(alternate)) return primary;
            alternate = NormalizeEditableText(alternate);
            if (string.IsNullOrWhiteSpace(primary)) return alternate;
            var result = new StringBuilder();
            using var alternateRunes = alternate.EnumerateRunes().Where(rune => !Rune.IsWhiteSpace(rune)).GetEnumerator();
            foreach (var rune in primary.EnumerateRunes())
            {
                if (Rune.IsWhiteSpace(rune))
                {
                    result.Append(rune.ToString());
                    continue;
                }
                // Any real disagreement, or the alternate running short, abandons the merge and
                // returns the normalized primary.
                if (!alternateRunes.MoveNext()) return primary;
                var other = alternateRunes.Current;
                if (rune == other) result.Append(rune.ToString());
                else if (Suspect(rune) && !Suspect(other)) result.Append(other.ToString());
                else return primary;
                // Suspect runes are '?', U+FFFD and control or private-use characters.
                bool Suspect(Rune value) => value.Value is '?' or '\uFFFD' || Rune.GetUnicodeCategory(value) is UnicodeCategory.Control or UnicodeCategory.PrivateUse;
            }
            // Leftover alternate runes mean the texts differ in length, so the merge is discarded.
            return alternateRunes.MoveNext() ? primary : result.ToString();
        }

        /// <summary>
        /// Ligatures are spelled out by hand because NFC does not decompose compatibility
        /// characters such as ﬁ, so both readings compare rune by rune.
        /// </summary>
        private static string NormalizeEditableText(string text) =>
            text.Replace("ﬀ", "ff").Replace("ﬁ", "fi").Replace("ﬂ", "fl")
                .Replace("ﬃ", "ffi").Replace("ﬄ", "ffl").Replace("ﬅ", "st")
                .Replace("ﬆ", "st").Normalize(NormalizationForm.FormC);

        /// <summary>
        /// Points needed: a 3-point pad, the full advance of every row but the last, then the last
        /// row down to its baseline plus 0.2 of its largest font; e.g. advances 14 and 14, then
        /// Before 2, Baseline 10 and a 12-point font give 3 + 28 + 2 + 10 + 2.4 = 45.4.
        /// </summary>
        internal static double RequiredCellHeight(InlineRow[] rows) =>
            rows.Length == 0 ? 0 :
            3 + rows.Take(rows.Length - 1).Sum(row => row.Advance) +
                rows[^1].Before + rows[^1].Baseline +
                (rows[^1].Pieces.Select(piece => piece.Run.Font.Points * 0.2).DefaultIfEmpty(0).Max());

        internal static TextFlow ReadTextFlow(string path, int index, TextTarget seed)
        {
            lock (Gate)
            {
                using var document = new Document(path);
                using var page = new Page(document, index);
                var size = ReadPageSize(page);
                // The seed's own paragraph objects are excluded so they never count as obstacles
                // or followers.
                var paragraph = seed.Paragraph ?? new[] { seed.Index };
                var box = seed.SavedBox ?? seed.Bounds;
                var items = new List<(int Index, Rect Bounds, string Group, bool OcrRow)>();
                for (var i = 0; i < Pdfium.FPDFPage_CountObjects(page.Handle); i++)
                {
                    var item = Pdfium.FPDFPage_GetObject(page.Handle, i);
                    var type = Pdfium.FPDFPageObj_GetType(item);
                    if (paragraph.Contains(i) ||
                        DecorationMark(item, out _) is not null ||
                        !GetPageBounds(page, item, out var area) ||
                        area.Width <= 0 || area.Height <= 0 ||
                        OcrImageKind(item) == OcrBackgroundMark) continue;
                    // Table objects group by their table Id, text objects by block Id, and
                    // anything else falls back to its own index as a group of one.
                    var table = TableMark(item);
                    var group = table != 0 ? ReadStudioValue(table, "Id", 120) :
                        type == (int)PageObjectType.Text ? ReadStudioBlock(item).Id :
                        null;
                    // OcrRow here means visible text, with a render mode that is neither invisible
                    // nor clip; it stays set only for ungrouped objects.
                    var ocrRow = type == (int)PageObjectType.Text &&
                                 FPDFTextObj_GetTextRenderMode(item) is not Pdfium.FPDF_TEXTRENDERMODE_INVISIBLE and not Pdfium.FPDF_TEXTRENDERMODE_CLIP;
                    // Only tables, such text, images and forms are kept; other object types never
                    // shape the column.
                    if (table != 0 || ocrRow ||
                        type is (int)PageObjectType.Image or (int)PageObjectType.Form)
                        items.Add((i, area, group ??
                            i.ToString(CultureInfo.InvariantCulture), group is null && ocrRow));
                }
                // Without a saved box the column starts 4 points left of and above the seed.
                var left = Math.Clamp(box.Left - (seed.SavedBox is null ? 4 / size.Width : 0), 0, 0.98);
                var top = Math.Clamp(box.Top - (seed.SavedBox is null ? 4 / size.Height : 0), 0, 0.98);
                // Without a saved box the right edge reaches at least the mirror of the left
                // margin, and at least 4.5% inside the page edge; e.g. left 0.1 gives at least
                // 0.9.
                var right = seed.SavedBox is not null ? box.Right : Math.Min(1, Math.Max(box.Right + 4 / size.Width, 1 - Math.Max(0.045, left)));
                // A kept item beside the box and more than 0.012 to its right counts as a
                // neighbouring column, and the edge stops 0.006 before it.
                if (seed.SavedBox is null)
                    foreach (var item in items)
                        if (item.Bounds.Top < seed.Bounds.Bottom + 0.025 && item.Bounds.Bottom > top && item.Bounds.Left > box.Right + 0.012)
                            right = Math.Min(right, item.Bounds.Left - 0.006);
                right = Math.Clamp(right, Math.Min(1, Math.Max(left + 0.02, seed.Bounds.Right)), 1);
                // The bottom starts at no less than ContinuationBottom; obstacles can only lower
                // it.
                var bottom = Math.Max(ContinuationBottom, Math.Min(1, seed.Bounds.Bottom + 3 / size.Height));
                var following = new List<FlowItem>();
                foreach (var (bounds, members) in items
                    .GroupBy(item => item.Group)
                    .Select(items => (box: items.Select(item => item.Bounds).Aggregate(Rect.Union), items: items.ToArray()))
                    .OrderBy(item => item.box.Top))
                {
                    var overlap = Math.Min(right, bounds.Right) - Math.Max(left, bounds.Left);
                    // Groups above the seed's bottom (1 point slack) or barely overlapping
                    // horizontally are ignored; the rest are visited top-down by union bounds.
                    if (bounds.Top < seed.Bounds.Bottom - 1 / size.Height || overlap <= 0.002) continue;
                    // Ungrouped visible text mostly inside the column becomes a follower; any
                    // other group covering a quarter of the narrower width is an obstacle, cutting
                    // the bottom just above it but not above the seed.
                    if (members.All(item => item.OcrRow) &&
                        (overlap >= bounds.Width * 0.72 ||
                         Math.Abs(bounds.Left - left) < 0.024 && bounds.Right <= right + 0.025))
                        following.Add(new FlowItem(members.Select(item => item.Index).ToArray(), bounds));
                    else if (overlap >= Math.Min(right - left, bounds.Width) * 0.25)
                        bottom = Math.Min(bottom, Math.Max(seed.Bounds.Bottom, bounds.Top - (seed.OcrRows ? 0.5 : 3) / size.Height));
                }
                // Followers are filtered once every obstacle is known, so one lying below an
                // obstacle is dropped.
                return new(seed, new Rect(left, top, right - left, Math.Max(0.004, bottom - top)), following
                    .Where(item => item.Bounds.Bottom <= bottom + 0.002).ToArray());
            }
        }

        private static FlowLayout LayOutTextFlow(BoxText box, Size format, TextFlow? flow)
        {
            var leading = box.LineHeight > 0 ? box.LineHeight : box.Size * 1.2;
            var lineBottom = 7 + box.Size * 1.06;
            // The first line needs lineBottom points and each further line one leading; e.g. 79.2
            // points at size 12 (leading 14.4, lineBottom 19.72) fit floor(59.48 / 14.4) + 1 = 5
            // lines.
            int Fits(Rect area) => Math.Max(0, (int)Math.Floor((area.Height * format.Height - lineBottom) / leading) + 1);
            double Used(string[] lines) => lines.Length == 0 ? 0 : (lineBottom + (lines.Length - 1) * leading) / format.Height;

            var continuation = new Rect(box.Bounds.Left, ContinuationTop, box.Bounds.Width, ContinuationBottom - ContinuationTop);
            var pages = new List<FlowTextPage>();
            var rows = box.InlineRows;
            if (rows is not null)
            {
                var index = 0;
                do
                {
                    var area = pages.Count == 0 ? box.Bounds : continuation;
                    // The 3 points match the pad in RequiredCellHeight.
                    var available = area.Height * format.Height - 3;
                    var first = index;
                    for (; index < rows.Length; index++)
                    {
                        var row = rows[index];
                        // In a fixed region a row must fit only to its baseline and descent, but
                        // its full advance is still subtracted, so only the last row gains.
                        var needed = flow?.FixedRegion == true
                            ? row.Before + row.Baseline +
                              (row.Pieces.Select(piece => piece.Run.Font.Points * 0.2).DefaultIfEmpty(0).Max())
                            : row.Advance;
                        if (available < needed) break;
                        available -= row.Advance;
                    }
                    // Overflow throws without a flow, in a fixed region, or when not even one row
                    // fits in the box.
                    if (index < rows.Length && (flow == null || flow.FixedRegion || (pages.Count == 0 && index == 0)))
                        throw new InvalidOperationException(UiText.Get("Il testo non entra nello spazio disponibile. Riduci il carattere o scegli una posizione più ampia."));
                    // A continuation page taking no rows would repeat forever.
                    if (index == first && index < rows.Length && pages.Count > 0)
                        throw new InvalidOperationException(UiText.Get("Riduci la dimensione dei caratteri per mantenere il testo sulla pagina."));
                    var chunk = rows[first..index];
                    // Otherwise paragraphs are rebuilt per page, so a split paragraph appears on
                    // each, styled from its first row there.
                    var paragraphs = rows.Length == chunk.Length ? box.InlineParagraphs :
                        chunk.GroupBy(row => row.Paragraph).Select(group => new InlineParagraph(
                            group.SelectMany(row => row.Pieces.Select(piece => piece.Run)).ToArray(),
                            group.First().Alignment, group.First().Before,
                            group.Max(row => row.Height), false)).ToArray();
                    pages.Add(new FlowTextPage(area, chunk.Select(row => row.Text).ToArray(),
                        string.Join("\n", (paragraphs ?? Array.Empty<InlineParagraph>()).Select(paragraph => string.Concat(paragraph.Runs.Select(run => run.Text)))),
                        chunk, paragraphs));
                } while (index < rows.Length);
            }
            else
            {
                // With zero capacity the loop below would never advance.
                var capacity = Fits(continuation);
                var firstLines = Math.Min(Fits(box.Bounds), box.Lines.Length);
                if (capacity == 0 && firstLines < box.Lines.Length)
                    throw new InvalidOperationException(UiText.Get("Riduci la dimensione dei caratteri per mantenere il testo sulla pagina."));
                pages.Add(new FlowTextPage(box.Bounds, box.Lines[..firstLines],
                    box.EditableContent, null, null));
                for (var start = firstLines; start < box.Lines.Length;)
                {
                    pages.Add(new FlowTextPage(continuation,
                        box.Lines[start..Math.Min(start + capacity, box.Lines.Length)],
                        null, null, null));
                    start += capacity;
                }
            }
            if (box.InlineRows is null && pages.Count > 1)
            {
                // Line endings become LF and tabs four spaces so laid-out lines can be matched
                // verbatim.
                var content = box.EditableContent?.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ");
                var offset = 0;
                for (var page = 0; page < pages.Count; page++)
                {
                    var textPage = pages[page];
                    var start = offset;
                    foreach (var line in textPage.Lines)
                    {
                        // Each page takes the slice its lines cover; after the first mismatch
                        // content is dropped, and this and later pages fall back to their lines
                        // joined by newlines.
                        if (content is null || !content.AsSpan(offset).StartsWith(line, StringComparison.Ordinal)) { content = null; break; }
                        offset += line.Length;
                        if (offset < content.Length && content[offset] == '\n') offset++;
                    }
                    pages[page] = textPage with
                    {
                        EditableContent = content is null ? string.Join("\n", textPage.Lines) : content[start..offset].TrimEnd('\n'),
                    };
                }
            }

            var moves = new List<FlowMove>();
            if (flow is not null)
            {
                var used = pages[^1].InlineRows is { } rendered
                    ? (rendered.Length == 0 ? 0 : (3 + rendered.Sum(row => row.Advance)) / format.Height)
                    : Used(pages[^1].Lines);
                // Stacked units: e.g. two pages, continuation top 0.08 and 0.3 used against a
                // style bottom of 0.5 give 1 + 0.08 + 0.3 - 0.5 = 0.88; negative values pull
                // followers up.
                var overflow = pages.Count - 1 + pages[^1].Area.Top + used - flow.Style.Bounds.Bottom;
                // On one page a shift under 4 points is ignored.
                if (pages.Count == 1 && Math.Abs(overflow) < 4 / format.Height) overflow = 0;
                foreach (var item in flow.Following)
                {
                    if (overflow == 0) break;
                    var position = item.Bounds.Top + overflow;
                    var page = Math.Max(0, (int)Math.Floor(position));
                    var offset = position - page;
                    // The first page ends at the column bottom; later pages at ContinuationBottom,
                    // or lower for a taller item.
                    var pageBottom = page == 0 ? flow.Column.Bottom : Math.Max(ContinuationBottom, ContinuationTop + item.Bounds.Height);
                    if (page > 0 && offset < ContinuationTop) offset = ContinuationTop;
                    // An item that doesn't fit starts the next page at ContinuationTop, or higher
                    // if too tall to fit below it.
                    if (offset + item.Bounds.Height > pageBottom) { page++; offset = Math.Min(ContinuationTop, Math.Max(0, 1 - item.Bounds.Height)); }
                    var moved = page + offset;
                    // The actual shift, including any page push, carries to the next follower so
                    // followers keep their order.
                    overflow = moved - item.Bounds.Top;
                    moves.Add(new FlowMove(item, page, offset));
                }
            }
            return new FlowLayout([.. pages], [.. moves]);
        }

        internal static PageImage RenderTextFlowPreview(string source, int index, BoxText box, TextFlow flow)
        {
            lock (Gate)
            {
                using var document = new Document(source);
                using var page = new Page(document, index);
                var layout = LayOutTextFlow(box, ReadPageSize(page), flow);
                // The edited paragraph is hidden so its old text doesn't show; followers moved to
                // later pages are hidden, and those staying on page 0 are moved in place.
                foreach (var objectIndex in flow.Style.Paragraph ?? [flow.Style.Index])
                    Require(Pdfium.FPDFPageObj_SetIsActive(Require(Pdfium.FPDFPage_GetObject(page.Handle, objectIndex)), 0));
                foreach (var move in layout.Moves)
                    foreach (var indexToMove in move.Item.Indices)
                    {
                        var item = Require(Pdfium.FPDFPage_GetObject(page.Handle, indexToMove));
                        if (move.Page != 0)
                            Require(Pdfium.FPDFPageObj_SetIsActive(item, 0));
                        else
                            MoveFlowObject(document, page, page, item, move, false);
                    }
                return RenderPage(document, page, 2, RestoreResolution, "", true);
            }
        }
    }
}
