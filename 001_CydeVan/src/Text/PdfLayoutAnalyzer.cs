using System.Text.RegularExpressions;
using CydeVan.Content;

namespace CydeVan.Text;

/// Extracts the visible text of a page block by block: grouping of glyphs
/// into lines, block segmentation
/// and the page-level measures (body font size, leading). Reading order and
/// column layout are the same as in <see cref="PdfTextExtractor"/>.
public static class PdfLayoutAnalyzer
{
    /// Analyzes a single page.
    public static PageLayout Analyze(PdfPage page, TextExtractionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        var (lines, grids) = Collect(page, options);
        var body = BodySize(lines);
        var blocks = Blocks(lines, grids, body);
        var layout = new PageLayout(
            page.Document.Pages.ToList().IndexOf(page) + 1,
            page.CropBox,
            [.. blocks.Select(b => b.block)],
            body);
        ClassifyMargins([(layout, page, blocks)], singlePage: true);
        RankHeadings([layout]);
        return layout;
    }

    /// Analyzes all pages of the document. Headers and footers that repeat on
    /// several pages become
    /// :attr:`~CydeVan.Text.LayoutBlockKind.Header`
    /// and :attr:`~CydeVan.Text.LayoutBlockKind.Footer` blocks.
    public static IReadOnlyList<PageLayout> Analyze(PdfDocument document, TextExtractionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        var pages = document.Pages.ToList();
        var collected = pages.Select(p => Collect(p, options)).ToList();
        // The body size is a distribution over the whole document
        var body = BodySize(collected.SelectMany(c => c.lines).ToList());
        var layouts = new List<(PageLayout layout, PdfPage page, List<(LayoutBlock block, List<Line> lines)> blocks)>();
        for (var index = 0; index < pages.Count; index++)
        {
            var blocks = Blocks(collected[index].lines, collected[index].grids, body);
            layouts.Add((new PageLayout(index + 1, pages[index].CropBox, [.. blocks.Select(b => b.block)], body),
                pages[index], blocks));
        }
        ClassifyMargins(layouts, pages.Count == 1);
        RankHeadings([.. layouts.Select(l => l.layout)]);
        return [.. layouts.Select(l => l.layout)];
    }

    private static (List<Line> lines, List<TableDetector.Grid> grids) Collect(PdfPage page, TextExtractionOptions? options)
    {
        options ??= new TextExtractionOptions();
        using var context = DiagnosticContext.Enter(page);
        // Damaged pages can offer anything as content instructions: an array in
        // a fill operator, a number where a string or object is expected.
        // Whatever could not be processed is reported as an error instead of
        // escaping as an unhandled exception.
        try
        {
        var glyphs = new GlyphCollector(options, inkBounds: false).Collect(page);
        // Each group of lines is assigned to its ink region in reading order
        var lines = LineBuilder.BuildGlyphLines(glyphs, true, false);
        var ordered = options.DetectColumns ? ColumnLayout.OrderWithRegions(lines)
            : [.. lines.Select(l => (l, region: 0))];
        var grids = TableDetector.FindGrids(RuleCollector.FromPage(page, options.IncludeHiddenLayers));
        if (grids.Count > 0)
        {
            var infos = ordered.Select(l => LineBuilder.ToLineInfo(l.line)).OfType<TextLineInfo>().ToList();
            // A grid only counts as a table if the text inside it forms one —
            // stroked boxes and field outlines stay ordinary blocks
            grids = grids.Where(g => TableDetector.IsTable(TableDetector.FromGrid(g, infos))).ToList();
        }
        if (grids.Count > 0)
        {
            // A ruled table is its own region: a line that crosses its border
            // is split into table text and ordinary text
            ordered = [.. ordered.SelectMany(l => SplitAtGrids(l.line, grids).Select(p => (piece: p, l.region)))];
        }
        var result = new List<Line>();
        foreach (var (group, region) in ordered)
        {
            if (LineBuilder.ToLineInfo(group) is not { } info)
            {
                continue;
            }
            var visible = group.Where(e => !string.IsNullOrWhiteSpace(e.glyph.Text)).Select(e => e.glyph).ToList();
            if (visible.Count == 0)
            {
                continue;
            }
            var characters = visible.Sum(g => g.Text.Length);
            var cells = 1;
            for (var i = 1; i < visible.Count; i++)
            {
                // A gap of at least 1.5 times the larger font size counts as a cell break; with 10
                // pt glyphs, a gap of 15 pt or more separates two cells.
                if (visible[i].ParallelStart - visible[i - 1].ParallelEnd >= 1.5 * Math.Max(visible[i].FontSize, visible[i - 1].FontSize))
                {
                    cells++;
                }
            }
            result.Add(new Line
            {
                Info = info,
                Region = region,
                Size = visible.GroupBy(g => Math.Round(g.FontSize * 2) / 2).MaxBy(g => g.Sum(x => x.Text.Length))!.Key,
                Bold = visible.Where(g => g.Bold).Sum(g => g.Text.Length) >= 0.6 * characters,
                Orientation = visible[0].Orientation,
                Base = visible[0].Perpendicular,
                X0 = info.Bounds.Left,
                X1 = info.Bounds.Right,
                Cells = cells,
                Characters = characters,
            });
        }
        // Lines running in another direction than most of the text do not fit
        // into the paragraph model - they stay in the text in reading order
        if (result.Count > 0)
        {
            // The dominant direction is weighted by characters, not by lines, so many short
            // rotated labels cannot outvote the body text.
            var direction = result.GroupBy(l => l.Orientation).MaxBy(g => g.Sum(l => l.Characters))!.Key;
            foreach (var line in result)
            {
                line.Rotated = line.Orientation != direction;
            }
        }
        return (result, grids);
        }
        catch (Exception exc) when (PdfException.IsUnexpectedInputError(exc))
        {
            throw new PdfException("Layout analysis failed (damaged content): " + exc.Message, exc);
        }
    }

    /// Starts a new piece of the line wherever it enters or leaves a table
    /// grid, so each piece is either table text or ordinary text.
    private static IEnumerable<List<(TextGlyph glyph, bool space)>> SplitAtGrids(
        List<(TextGlyph glyph, bool space)> line, List<TableDetector.Grid> grids)
    {
        var current = new List<(TextGlyph glyph, bool space)>();
        var previous = int.MinValue;
        foreach (var item in line)
        {
            // Whitespace inherits the grid of the glyph before it, so a space at a cell border
            // does not open a piece of its own; leading whitespace still looks up its grid because
            // nothing precedes it.
            var cell = string.IsNullOrWhiteSpace(item.glyph.Text) && previous != int.MinValue
                ? previous : GridOf(item.glyph, grids);
            if (current.Count > 0 && cell != previous)
            {
                yield return current;
                current = [];
            }
            // The first glyph of every piece is forced to no space, so a piece never begins with
            // a space flag carried over from the line it was cut from.
            current.Add(current.Count == 0 ? (item.glyph, false) : item);
            previous = cell;
        }
        if (current.Count > 0)
        {
            yield return current;
        }
    }

    private static int GridOf(TextGlyph g, List<TableDetector.Grid> grids)
    {
        var x = (g.Bounds.Left + g.Bounds.Right) / 2;
        var y = (g.Bounds.Bottom + g.Bounds.Top) / 2;
        return grids.FindIndex(grid => grid.Contains(x, y));
    }

    private static double BodySize(List<Line> lines) => lines.Count == 0 ? 0
        : lines.GroupBy(l => l.Size).MaxBy(g => g.Sum(l => l.Characters))!.Key;

    private sealed class Line
    {
        public required TextLineInfo Info;
        public required int Region;
        public double Top => Info.Bounds.Top;
        public double Bottom => Info.Bounds.Bottom;
        public double Size;
        public double Base;
        public double X0;
        public double X1;
        public bool Bold;
        public int Orientation;
        public bool Rotated;
        public int Cells;
        public int Characters;
        public string Text => Info.Text;
    }

    private static readonly Regex ListMarker = new(
        @"^(?:[•·▪◦‣∙●○■□–—\-\*](?:\s|$)|\(?(?:\d{1,3}|[a-z]|[ivxlc]{1,5})[.)](?:\s|$)|\d{1,3}(?:\.\d{1,3})+\s)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Bullet = new(
        @"^[•·▪◦‣∙●○■□–—\-\*](?:\s|$)", RegexOptions.CultureInvariant);

    // Numbered heading: the number is followed by an upper-case word, so a
    // sentence like "6 layers ..." does not count
    private static readonly Regex NumberedTitle = new(
        @"^(?:[A-Z]|\d{1,2}(?:\.\d{1,2})*)\.?\s+\p{Lu}", RegexOptions.CultureInvariant);

    // Only the start of a caption followed by a number — not a sentence that
    // merely mentions the term
    private static readonly Regex CaptionStart = new(
        @"^(?:Fig\.?|Figure|Table|Tab\.|Abbildung|Abb\.|Tabelle|Listing|Algorithm)\s*[A-Z]?\d+[.:\s]",
        RegexOptions.CultureInvariant);

    private static readonly Regex PageNumber = new(
        @"^(?:[-–—]\s*)?(?:(?:page|seite|p\.|s\.)\s*)?\d{1,4}(?:\s*(?:/|of|von|de|sur)\s*\d{1,4})?(?:\s*[-–—])?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// Splits the lines of a region into blocks. A change of region, a change
    /// of font size or weight, a marker at the beginning of the line, a larger
    /// gap or an indentation starts a new block.
    private static List<(LayoutBlock block, List<Line> lines)> Blocks(List<Line> lines, List<TableDetector.Grid> grids, double body)
    {
        var result = new List<(LayoutBlock block, List<Line> lines)>();
        // Lines inside a ruled table keep their order (which is the reading
        // order of the table, not of the surrounding ink), but do not influence
        // the blocks of the region - otherwise a table in the middle of a
        // paragraph decides where the paragraph begins and ends
        var inGrid = new Dictionary<Line, TableDetector.Grid>();
        foreach (var grid in grids)
        {
            foreach (var line in lines.Where(l => !l.Rotated && grid.Contains((l.X0 + l.X1) / 2, (l.Top + l.Bottom) / 2)))
            {
                // TryAdd keeps the first grid that claims a line, so a line lying in overlapping
                // grids belongs to only one table.
                inGrid.TryAdd(line, grid);
            }
        }
        var emitted = new HashSet<TableDetector.Grid>();
        var current = new List<Line>();
        void Flush()
        {
            if (current.Count == 0)
            {
                return;
            }
            result.Add((MakeBlock(current, body), current));
            current = [];
        }
        // The leading is the distance between consecutive baselines *of equal
        // font size*: taking it from any neighbours would make the paragraph
        // merging depend on the order of the spans and on unrelated lines
        var leading = lines.Zip(lines.Skip(1)).Where(p => Math.Abs(p.First.Size - p.Second.Size) < 0.5 && Below(p.First, p.Second))
            .GroupBy(p => p.First.Size)
            .ToDictionary(g => g.Key, g =>
            {
                var distances = g.Select(p => p.First.Base - p.Second.Base).OrderBy(x => x).ToList();
                // The median distance is used, so a single paragraph gap among equal-size pairs
                // does not distort the leading; with 12, 12, 12, 18 the upper median is 12.
                return distances[distances.Count / 2];
            });
        // The left and right edges of each region: indentation and line ends
        // are measured against them
        var regionLeft = lines.GroupBy(l => l.Region).ToDictionary(g => g.Key, g => g.Min(l => l.X0));
        var regionRight = lines.GroupBy(l => l.Region).ToDictionary(g => g.Key, g => g.Max(l => l.X1));
        foreach (var line in lines)
        {
            if (inGrid.TryGetValue(line, out var grid))
            {
                // A ruled table is its own block, in place in the reading order
                if (emitted.Add(grid))
                {
                    Flush();
                    // All lines of the grid are gathered when its first line is reached, so the
                    // table keeps its place in the reading order even if its lines are scattered.
                    var rows = lines.Where(l => inGrid.TryGetValue(l, out var g) && g == grid)
                        .OrderByDescending(l => l.Top).ThenBy(l => l.X0).ToList();
                    var block = MakeBlock(rows, body);
                    block.Kind = LayoutBlockKind.Table;
                    block.Table = TableDetector.FromGrid(grid, rows.Select(l => l.Info));
                    result.Add((block, rows));
                }
            }
            else
            {
                if (current.Count > 0
                    && (line.Region != current[^1].Region && !Below(current[^1], line)
                        || StartsBlock(current, line, regionLeft[line.Region], regionRight[current[^1].Region],
                            leading.GetValueOrDefault(line.Size))))
                {
                    Flush();
                }
                current.Add(line);
            }
        }
        Flush();
        return result;
    }

    private static bool Below(Line previous, Line line)
    {
        var dy = previous.Base - line.Base;
        // A line at the same height in another column, or a superscript, does
        // not count as the next line of the paragraph
        var overlap = Math.Min(previous.X1, line.X1) - Math.Max(previous.X0, line.X0);
        // Up to three times the larger font size below counts as the next line; a 10 pt pair may
        // be up to 30 pt apart.
        return dy > 0 && dy <= 3 * Math.Max(previous.Size, line.Size)
            && overlap > 0.3 * Math.Min(previous.X1 - previous.X0, line.X1 - line.X0);
    }

    private static bool StartsBlock(List<Line> block, Line line, double left, double right, double leading)
    {
        var previous = block[^1];
        var size = Math.Max(line.Size, previous.Size);
        var dy = previous.Base - line.Base;
        // A line at the same height or higher than the previous one, for example in another
        // column, always starts a new block.
        if (dy <= 0)
        {
            return true;
        }
        // Three or more cells mark a line as a table row.
        var table = line.Cells >= 3;
        var tablePrevious = previous.Cells >= 3;
        // A table and running text are never one block — neither is a
        // multi-column line and flowing text
        if (table != tablePrevious)
        {
            return true;
        }
        if (table)
        {
            // Rows of a table stay together across gaps up to three font sizes, since row spacing
            // is often larger than leading.
            return dy > 3 * size || Math.Abs(line.Size - previous.Size) > 0.15 * size;
        }
        // A size difference above 15 % of the larger size separates blocks; 10 and 11.5 pt differ
        // by 1.5, within 1.725, so they stay together.
        if (Math.Abs(line.Size - previous.Size) > 0.15 * size)
        {
            return true;
        }
        // A change between bold and regular starts a new block — a heading is
        // a block of its own — unless the bold line reaches the right margin
        // and the next line follows at the normal leading
        if (line.Bold != previous.Bold
            && !(previous.Bold && previous.X1 >= right - 2 * size
                && (leading > 0 ? dy <= 1.35 * leading : dy <= 1.6 * size)))
        {
            return true;
        }
        // The gap limit is 1.35 times the leading; with 12 pt leading, a gap above 16.2 pt starts
        // a new block.
        if (leading > 0 ? dy > 1.35 * leading : dy > 1.6 * size)
        {
            return true;
        }
        // A list marker at the beginning of the line starts a new block
        if (ListMarker.IsMatch(line.Text))
        {
            return true;
        }
        var first = block[0].Text;
        var isList = ListMarker.IsMatch(first);
        // Indentation is measured against the region's left edge: more than 0.8 of the font size
        // in, after a line no more than 0.3 of it from the edge.
        if (!isList && line.X0 - left > 0.8 * line.Size && previous.X0 - left < 0.3 * line.Size)
        {
            // An indented line after a line at the left edge only starts the
            // next block if it reaches the right margin like an ordinary
            // paragraph line; indented code does not
            if (line.X1 >= right - 1.5 * line.Size)
            {
                return true;
            }
        }
        // Inside a list item, a line that goes back to the left edge of the
        // item's first line ends the item
        if (isList && block.Count > 0 && line.X0 <= block[0].X0 + 0.3 * line.Size)
        {
            return true;
        }
        return false;
    }

    private static LayoutBlock MakeBlock(List<Line> lines, double body)
    {
        var size = lines.GroupBy(l => l.Size).MaxBy(g => g.Sum(l => l.Characters))!.Key;
        var bold = lines.Where(l => l.Bold).Sum(l => l.Characters) >= 0.6 * lines.Sum(l => l.Characters);
        var block = new LayoutBlock([.. lines.Select(l => l.Info)], size, bold);
        var text = lines[0].Text;
        var characters = lines.Sum(l => l.Characters);
        // Rotated blocks are checked first so they never become tables, captions or headings.
        if (lines.All(l => l.Rotated))
        {
            block.Kind = LayoutBlockKind.Other;
        }
        else if (lines.Count >= 2 && lines.All(l => l.Cells >= 3))
        {
            block.Kind = LayoutBlockKind.Table;
            block.Table = TableDetector.FromRows(lines.Select(l => l.Info).ToList());
        }
        else if (CaptionStart.IsMatch(text))
        {
            block.Kind = LayoutBlockKind.Caption;
        }
        else if (Bullet.IsMatch(text))
        {
            block.Kind = LayoutBlockKind.ListItem;
        }
        else if (IsHeading(lines, size, bold, body, characters))
        {
            block.Kind = LayoutBlockKind.Heading;
        }
        else if (ListMarker.IsMatch(text))
        {
            block.Kind = LayoutBlockKind.ListItem;
        }
        else
        {
            block.Kind = LayoutBlockKind.Paragraph;
        }
        return block;
    }

    private static bool IsHeading(List<Line> lines, double size, bool bold, double body, int chars)
    {
        // A heading is short, nothing rotated, and does not look like the end
        // of a sentence
        if (lines.Count > 3 || chars > 200 || body <= 0 || lines.Any(l => l.Rotated))
        {
            return false;
        }
        var last = lines[^1].Text.TrimEnd();
        // A trailing period ends a sentence unless the whole line is a bare section number such as
        // "3.1.".
        if (last.EndsWith('.') && !Regex.IsMatch(last, @"^\d+(\.\d+)*\.$")
            || last.EndsWith(',') || last.EndsWith(';'))
        {
            return false;
        }
        if (!lines[0].Text.Any(char.IsLetter))
        {
            return false;
        }
        // For a 10 pt body, 11.5 pt text is a heading; bold text of at least 9.5 pt in at most two
        // lines is one too; a single numbered line needs 10.5 pt.
        return size >= 1.15 * body
            || (bold && size >= 0.95 * body && lines.Count <= 2)
            // A numbered heading slightly larger than the body text ("2 MODEL
            // ARCHITECTURE") — running text also starts with a number ("6 layers
            // ..."), hence the upper-case word after the number
            || (lines.Count == 1 && size >= 1.05 * body && NumberedTitle.IsMatch(lines[0].Text));
    }

    /// Headers and footers are short blocks in the top or bottom tenth of the
    /// page that recur with the same text (digits ignored) on enough pages.
    /// Page numbers are headers or footers regardless of how often they occur.
    private static void ClassifyMargins(
        IReadOnlyList<(PageLayout layout, PdfPage page, List<(LayoutBlock block, List<Line> lines)> blocks)> pages, bool singlePage)
    {
        // Digits become "#" and whitespace collapses, so "Page 3" and "page  12" share the key
        // "page #".
        static string Key(string text) => Regex.Replace(Regex.Replace(text.ToLowerInvariant(), @"\d+", "#"), @"\s+", " ").Trim();
        var candidates = new List<(LayoutBlock block, bool top, string key)>();
        foreach (var (layout, page, blocks) in pages)
        {
            var box = page.CropBox;
            var zone = 0.1 * box.Height;
            // The block at the very top and the very bottom of the page
            var highest = blocks.Count == 0 ? null : blocks.MaxBy(b => b.block.Bounds.Top).block;
            var lowest = blocks.Count == 0 ? null : blocks.MinBy(b => b.block.Bounds.Bottom).block;
            foreach (var (block, lines) in blocks)
            {
                if (lines.Count > 3)
                {
                    continue;
                }
                // A top block lies entirely in the upper tenth; on an 800 pt high page its bottom
                // must be at least 80 pt below the top edge.
                var top = block.Bounds.Bottom >= box.Top - zone;
                var bottom = block.Bounds.Top <= box.Bottom + zone;
                if (!top && !bottom)
                {
                    continue;
                }
                var margin = top ? LayoutBlockKind.Header : LayoutBlockKind.Footer;
                // A page number needs no recurrence to be recognized: "2" or
                // "- 5 -" at the edge is enough
                if (PageNumber.IsMatch(block.Text.Trim()))
                {
                    block.Kind = margin;
                    continue;
                }
                // A single line smaller than the body text at the very top or
                // bottom of the page is a header or footer even without recurring
                if (lines.Count == 1 && block.FontSize < 0.9 * layout.BodyFontSize
                    && ReferenceEquals(block, top ? highest : lowest))
                {
                    block.Kind = margin;
                    continue;
                }
                candidates.Add((block, top, Key(block.Text)));
            }
        }
        // With one page there is no recurrence to count, so only page numbers and small edge lines
        // were marked.
        if (singlePage)
        {
            return;
        }
        // A text must recur on at least 40 % of the pages and at least twice; with 10 pages that
        // is 4.
        var minimum = Math.Max(2, (int)Math.Ceiling(0.4 * pages.Count));
        foreach (var group in candidates.GroupBy(c => (c.top, c.key)))
        {
            if (group.Count() < minimum)
            {
                continue;
            }
            foreach (var (block, top, _) in group)
            {
                block.Kind = top ? LayoutBlockKind.Header : LayoutBlockKind.Footer;
                // A header or footer is content of its own, not a level of the
                // page heading hierarchy
                block.Level = 0;
            }
        }
    }

    /// Ranks the heading blocks of the whole document by font size: the largest
    /// size is level 1, the next smaller one level 2, and so on.
    private static void RankHeadings(IReadOnlyList<PageLayout> pages)
    {
        var headings = pages.SelectMany(p => p.Blocks).Where(b => b.Kind == LayoutBlockKind.Heading).ToList();
        var sizes = headings.Select(b => b.FontSize).Distinct().OrderByDescending(s => s).ToList();
        foreach (var heading in headings)
        {
            // Equal sizes share a level; sizes 18, 14, 14 and 12 give levels 1, 2, 2 and 3.
            heading.Level = sizes.IndexOf(heading.FontSize) + 1;
        }
    }
}
