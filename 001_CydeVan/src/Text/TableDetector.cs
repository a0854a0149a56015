using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CydeVan.Content;

namespace CydeVan.Text;

internal static class TableDetector
{
    /// <summary>
    /// Tolerance is in page units and applies to all positional comparisons here.
    /// </summary>
    private const double Tolerance = 2;

    /// <summary>Find grids: closed cells whose corners are joined by stroked rules.</summary>
    /// <remarks>Unions stroked horizontal rules with the stroked vertical rules that cross them, then
    /// turns each connected set with at least three distinct x and three distinct y positions into a
    /// grid whose adjacent cells merge where no stroked rule separates them.</remarks>
    public static List<Grid> FindGrids(IReadOnlyList<PdfRule> rules)
    {
        // Rules shorter than 5 units are ignored so short strokes such as underlines or tick marks
        // cannot join unrelated rule sets.
        var h = rules.Where(r => r.IsHorizontal && r.Length >= 5).ToList();
        var v = rules.Where(r => !r.IsHorizontal && r.Length >= 5).ToList();
        int n = h.Count + v.Count;
        // Union-find below compares every horizontal with every vertical rule, so pages whose pair
        // count exceeds 25 million yield no grids rather than run that quadratic loop.
        if ((long)h.Count * v.Count > 5_000 * 5000)
            return new List<Grid>();
        var parent = Enumerable.Range(0, n).ToArray();
        // Path compression flattens each chain as it is walked, so later lookups stay short.
        int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
        for (int a = 0; a < h.Count; a++)
            for (int b = 0; b < v.Count; b++)
                if (Crosses(h[a], v[b]))
                    parent[Find(a)] = Find(h.Count + b);
        var grids = new List<Grid>();
        foreach (var comp in Enumerable.Range(0, n).GroupBy(Find))
        {
            var hs = comp.Where(i => i < h.Count).Select(i => h[i]).ToList();
            var vs = comp.Where(i => i >= h.Count).Select(i => v[i - h.Count]).ToList();
            double[] xs = Cluster(vs.Select(r => r.Start.X)).ToArray();
            // Rows run top to bottom because PDF y grows upward, so ys[0] is the top edge of the
            // grid.
            double[] ys = Cluster(hs.Select(r => r.Start.Y)).OrderByDescending(y => y).ToArray();
            // Fewer than three distinct positions on either axis means at most one row or column,
            // which is not treated as a grid.
            if (xs.Length < 3 || ys.Length < 3) continue;
            int rows = ys.Length - 1, cols = xs.Length - 1;
            // Oversized components are skipped so the per-cell rule scans below stay bounded.
            if (rows * cols > 5_000 * 4 || hs.Count + vs.Count > 5_000) continue;
            var id = Enumerable.Range(0, rows * cols).ToArray();
            int Root(int i) => id[i] == i ? i : id[i] = Root(id[i]);
            // Merge adjacent cells not separated by a stroked edge.
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    // A separating rule must cover the midpoint of the shared edge; a rule ending
                    // short of the middle does not split the two cells.
                    double midY = (ys[r] + ys[r + 1]) / 2, midX = (xs[c] + xs[c + 1]) / 2;
                    if (c + 1 < cols && !vs.Any(x => Math.Abs(x.Start.X - xs[c + 1]) <= Tolerance
                        && x.Start.Y <= midY + Tolerance && x.End.Y >= midY - Tolerance))
                        id[Root(r * cols + c)] = Root(r * cols + c + 1);
                    if (r + 1 < rows && !hs.Any(y => Math.Abs(y.Start.Y - ys[r + 1]) <= Tolerance
                        && y.Start.X <= midX + Tolerance && y.End.X >= midX - Tolerance))
                        id[Root(r * cols + c)] = Root((r + 1) * cols + c);
                }
            var cell = new int[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    cell[r, c] = Root(r * cols + c);
            grids.Add(new Grid { Xs = xs, Ys = ys, Cell = cell });
        }
        // Drop a single-cell frame that encloses another grid.
        return grids.Where(g => !grids.Any(o => !ReferenceEquals(o, g) && Contains(o, g) && Distinct(g) <= 1)).ToList();
    }

    /// <summary>Whether <paramref name="inner"/> fits inside <paramref name="outer"/> (tolerance 2pt).</summary>
    internal static bool Contains(Grid inner, Grid outer) =>
        inner.Xs[0] >= outer.Xs[0] - Tolerance && inner.Xs[^1] <= outer.Xs[^1] + Tolerance
        && inner.Ys[0] <= outer.Ys[0] + Tolerance && inner.Ys[^1] >= outer.Ys[^1] - Tolerance;

    /// <summary>Number of distinct cell ids in <paramref name="g"/>.</summary>
    internal static int Distinct(Grid g) => g.Cell.Cast<int>().Distinct().Count();

    /// <summary>Total cell box area out of a table's cells.</summary>
    internal static double Area(IEnumerable<LayoutTableCell> cells) =>
        cells.Sum(c => c.Bounds.Width * c.Bounds.Height);

    private static bool Crosses(PdfRule h, PdfRule v) =>
        v.Start.X >= h.Start.X - Tolerance && v.Start.X <= h.End.X + Tolerance
        && h.Start.Y >= v.Start.Y - Tolerance && h.Start.Y <= v.End.Y + Tolerance;

    private static List<double> Cluster(IEnumerable<double> values)
    {
        var result = new List<double>();
        var group = new List<double>();
        foreach (double value in values.OrderBy(x => x))
        {
            if (group.Count > 0 && value - group[^1] > Tolerance)
            {
                result.Add(group.Average());
                group.Clear();
            }
            group.Add(value);
        }
        if (group.Count > 0) result.Add(group.Average());
        return result;
    }

    /// <summary>Assign each word to a cell; split a grid row where its single-row cells hold several stacked text lines.</summary>
    /// <returns>The cells (merged across absent interior rules).</returns>
    public static LayoutTable FromGrid(Grid grid, IEnumerable<TextLineInfo> lines)
    {
        int cols = grid.Xs.Length - 1;
        var fitted = new List<(TextLineInfo Line, TextWord Word, int Col, double Y)>();
        foreach (var line in lines)
            foreach (var word in line.Words)
            {
                double x = (word.Bounds.Left + word.Bounds.Right) / 2, y = (word.Bounds.Bottom + word.Bounds.Top) / 2;
                // xs is ascending, so this gives the column whose left edge is at or left of the
                // centre. A centre at or past the right edge gives cols and is rejected.
                int col = Array.FindLastIndex(grid.Xs, b => b <= x);
                if (col >= 0 && col < cols && y <= grid.Ys[0] && y >= grid.Ys[^1])
                    fitted.Add((line, word, col, y));
            }
        var (ys, cell) = SplitRows(grid, fitted);
        int rows = ys.Length - 1;
        // ys is descending, so the row is the last edge still at or above the word's centre.
        // Clamping keeps a centre lying exactly on the bottom edge in the last row.
        var words = fitted.Select(w => (Row: Math.Clamp(Array.FindLastIndex(ys, b => b >= w.Y), 0, rows - 1), w.Col, w.Line, w.Word)).ToList();
        // Split a run of same-cell columns where a text-free gap runs its full height: the source
        // rule isn't stroked, so the merge would lose a real column.
        int next = cell.Cast<int>().Max() + 1;
        foreach (int id in cell.Cast<int>().Distinct().ToList())
        {
            int c0 = cols, c1 = -1;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    if (cell[r, c] == id) { c0 = Math.Min(c0, c); c1 = Math.Max(c1, c); }
            // The id covers a single column, so there is no interior edge to split at.
            if (c1 <= c0) continue;
            var current = id;
            for (int c = c0 + 1; c <= c1; c++)
            {
                // No word crosses the dividing line and the lines on both sides keep a font size apart.
                if (!GapAt(words.Where(p => cell[p.Row, p.Col] == current).ToList(), grid.Xs[c]))
                    continue;
                for (int r = 0; r < rows; r++)
                    for (int cc = c; cc < cols; cc++)
                        if (cell[r, cc] == current)
                            cell[r, cc] = next;
                current = next++;
            }
        }
        var byId = words.GroupBy(w => cell[w.Row, w.Col]).ToDictionary(g => g.Key, g => g.Select(w => (w.Line, w.Word)).ToList());
        var result = new List<LayoutTableCell>();
        var seen = new HashSet<int>();
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                int id = cell[r, c];
                // In row-major order the first sight of an id is the top-left corner of its
                // region. Span lengths are counted from there, down column c and along row r.
                if (!seen.Add(id))
                    continue;
                int h = 1, w = 1;
                while (r + h < rows && cell[r + h, c] == id) h++;
                while (c + w < cols && cell[r, c + w] == id) w++;
                // ys[r] is the top edge and ys[r + h] is the bottom edge, since ys descends.
                var bounds = new PdfRectangle(grid.Xs[c], ys[r + h], grid.Xs[c + w], ys[r]);
                result.Add(new LayoutTableCell(byId.TryGetValue(id, out var ws) ? Text(ws) : "", bounds, r, c, h, w));
            }
        return new LayoutTable(rows, cols, result, true);
    }

    /// <summary>Split each grid row at the text lines that fill two or more of its single-row cells;
    /// returns the new row edges and the cell ids per split row.</summary>
    private static (double[] Ys, int[,] Cell) SplitRows(Grid grid, List<(TextLineInfo Line, TextWord Word, int Col, double Y)> words)
    {
        int rows = grid.Ys.Length - 1, cols = grid.Xs.Length - 1, size = rows * cols;
        var ys = new List<double> { grid.Ys[0] };
        var cellRows = new List<int[]>();
        for (int r = 0; r < rows; r++)
        {
            bool SpansOneRow(int c) =>
                (r == 0 || grid.Cell[r - 1, c] != grid.Cell[r, c]) && (r == rows - 1 || grid.Cell[r + 1, c] != grid.Cell[r, c]);
            var inRow = words.Where(w => w.Y <= grid.Ys[r] && w.Y > grid.Ys[r + 1] && SpansOneRow(w.Col))
                             .OrderByDescending(w => w.Y).ToList();
            var textLines = new List<List<(TextLineInfo Line, TextWord Word, int Col, double Y)>>();
            foreach (var item in inRow)
            {
                // Words less than half a font size below the previous line's first word join that
                // line. Otherwise they start a new stacked line.
                if (textLines.Count == 0 || textLines[^1][0].Y - item.Y > 0.5 * item.Word.FontSize)
                    textLines.Add(new List<(TextLineInfo Line, TextWord Word, int Col, double Y)>());
                textLines[^1].Add(item);
            }
            var split = new List<int>();
            for (int n = 0; n < textLines.Count; n++)
            {
                var byCell = textLines[n].GroupBy(w => grid.Cell[r, w.Col]).ToList();
                if (byCell.Count < 2)
                    continue;
                // Two cells with long runs of words on one line: running text, not stacked entries.
                if (byCell.Count(g => g.Count() > 5) >= 2)
                {
                    // Clearing the list leaves this grid row unsplit.
                    split.Clear();
                    break;
                }
                split.Add(n);
            }
            var cuts = new List<double>();
            for (int k = 1; k < split.Count; k++)
                cuts.Add((textLines[split[k] - 1].Min(w => w.Y) + textLines[split[k]].Max(w => w.Y)) / 2);
            for (int s = 0; s <= cuts.Count; s++)
            {
                var ids = new int[cols];
                for (int c = 0; c < cols; c++)
                    ids[c] = SpansOneRow(c) ? grid.Cell[r, c] + s * size : grid.Cell[r, c];
                cellRows.Add(ids);
                ys.Add(s < cuts.Count ? cuts[s] : grid.Ys[r + 1]);
            }
        }
        var cell = new int[cellRows.Count, cols];
        for (int r = 0; r < cellRows.Count; r++)
            for (int c = 0; c < cols; c++)
                cell[r, c] = cellRows[r][c];
        return (ys.ToArray(), cell);
    }

    /// <summary>Whether <paramref name="x"/> is a text-free gap: no word crosses it, and every line with
    /// words on both sides keeps at least a font size between them.</summary>
    private static bool GapAt(List<(int Row, int Col, TextLineInfo Line, TextWord Word)> words, double x)
    {
        bool any = false;
        foreach (var row in words.GroupBy(w => w.Line))
        {
            // A half-unit slack counts a word whose edge just touches the divider as lying on one
            // side.
            var ends = row.Where(w => w.Word.Bounds.Right <= x + 0.5).ToList();
            var starts = row.Where(w => w.Word.Bounds.Left >= x - 0.5).ToList();
            if (ends.Count + starts.Count < row.Count())
                return false; // a word crossing the dividing line
            if (ends.Count == 0 || starts.Count == 0)
                continue; // words on one side only, not evidence
            var end = ends.MaxBy(w => w.Word.Bounds.Right).Word;
            var start = starts.MinBy(w => w.Word.Bounds.Left).Word;
            if (start.Bounds.Left - end.Bounds.Right < Math.Max(end.FontSize, start.FontSize))
                return false; // the gap is text-sized
            any = true;
        }
        return any;
    }

    /// <summary>Whether the assigned table looks like a table rather than prose or a framed block.</summary>
    public static bool IsTable(LayoutTable table)
    {
        var cells = table.Cells.Where(c => c.Text.Length > 0).ToList();
        // Rejects tables with fewer than two text cells, or an average above 60 words per text
        // cell, which is prose. It also rejects tables where under half the text cells are
        // single-column.
        if (cells.Count < 2 || cells.Sum(c => c.Text.Split(' ', '\n').Length) > 60 * cells.Count
            || cells.Count(c => c.ColumnSpan == 1) < 0.5 * cells.Count)
            return false;
        // A text cell spanning several rows and columns over a quarter or more of the table's area
        // is a framed block, not a grid of text cells.
        var area = Area(table.Cells);
        if (cells.Any(c => c.RowSpan >= 2 && c.ColumnSpan >= 2 && Area(new[] { c }) >= 0.25 * area))
            return false;
        var rows = cells.GroupBy(c => c.Row).ToList();
        if (rows.Count < 2)
            return false;
        // The table is accepted when at least half its text rows hold two or more text cells.
        if (rows.Count(g => g.Count() >= 2) >= 0.5 * rows.Count)
            return true;
        // Sparse rows: some row fills every column and nearly all cells are single.
        return table.ColumnCount >= 3 && rows.Any(g => g.Count() == table.ColumnCount)
            && cells.Count(c => c.ColumnSpan == 1 && c.RowSpan == 1) >= 0.9 * cells.Count;
    }

    private static string Text(List<(TextLineInfo Line, TextWord Word)> words)
    {
        var sb = new StringBuilder();
        TextLineInfo? line = null;
        foreach (var (l, w) in words)
        {
            if (line != null)
                sb.Append(ReferenceEquals(l, line) ? ' ' : '\n');
            sb.Append(w.Text);
            line = l;
        }
        return sb.ToString();
    }

    /// <summary>Assign cells from column bands clustered from the fullest rows; a cell reaching over several bands spans those columns.</summary>
    public static LayoutTable FromRows(IReadOnlyList<TextLineInfo> rows)
    {
        var perRow = rows.Select(Cells).ToList();
        int most = perRow.Max(r => r.Count);
        // Column bands come only from the rows with the most cells, so rows with merged or missing
        // cells don't shape them.
        var starts = perRow.Where(r => r.Count == most).SelectMany(r => r).Select(c => (Start: c.Bounds.Left, c.Bounds.Right))
                           .OrderBy(s => s.Start).ToList();
        var bands = new List<(double Left, double Right)>();
        foreach (var (left, right) in starts)
        {
            // Bands are merged when they overlap or sit within Tolerance of each other. For
            // example, 10–40 followed by 41–60 becomes 10–60.
            if (bands.Count > 0 && left <= bands[^1].Right + Tolerance)
                bands[^1] = (bands[^1].Left, Math.Max(bands[^1].Right, right));
            else
                bands.Add((left, right));
        }
        var cells = new List<LayoutTableCell>();
        for (int row = 0; row < perRow.Count; row++)
        {
            var claimed = new List<(string Text, PdfRectangle Bounds, int First, int Last)>();
            foreach (var (text, bounds) in perRow[row])
            {
                int first = bands.FindIndex(c => c.Right >= bounds.Left - Tolerance);
                int last = bands.FindLastIndex(c => c.Left <= bounds.Right + Tolerance);
                // A cell to the right of every band falls back to the first band, and one ending
                // left of its start band spans just that band.
                if (first < 0) first = 0;
                if (last < first) last = first;
                if (claimed.Count > 0 && first <= claimed[^1].Last)
                {
                    // Overlapping spans: trim the previous cell, or start this one after it.
                    var prev = claimed[^1];
                    if (first > prev.First) claimed[^1] = prev with { Last = first - 1 };
                    else if (last > prev.Last) first = prev.Last + 1;
                }
                // If the spans still overlap after trimming, the cell text is joined into the
                // previous cell, which widens to cover both.
                if (claimed.Count > 0 && first <= claimed[^1].Last)
                    claimed[^1] = (claimed[^1].Text + " " + text, PdfTextExtractor.Union(new[] { claimed[^1].Bounds, bounds }), claimed[^1].First, Math.Max(claimed[^1].Last, last));
                else
                    claimed.Add((text, bounds, first, last));
            }
            foreach (var (text, bounds, first, last) in claimed)
                cells.Add(new LayoutTableCell(text, bounds, row, first, 1, last - first + 1));
        }
        // The column count is never below one, even when no bands form.
        return new LayoutTable(perRow.Count, Math.Max(1, bands.Count), cells, false);
    }

    private static List<(string Text, PdfRectangle Bounds)> Cells(TextLineInfo line)
    {
        var cells = new List<(string Text, PdfRectangle Bounds)>();
        TextWord? prev = null;
        foreach (var word in line.Words)
        {
            // Words closer than 1.5 times the larger font size belong to one cell. At size 10, a
            // gap of 14 joins the words, and a gap of 15 starts a new cell.
            if (prev != null && word.Bounds.Left - prev.Bounds.Right < 1.5 * Math.Max(word.FontSize, prev.FontSize))
            {
                var (text, b) = cells[^1];
                cells[^1] = (text + " " + word.Text, new PdfRectangle(b.Left, Math.Min(b.Bottom, word.Bounds.Bottom), word.Bounds.Right, Math.Max(b.Top, word.Bounds.Top)));
            }
            else
                cells.Add((word.Text, word.Bounds));
            prev = word;
        }
        return cells;
    }

    internal sealed class Grid
    {
        public required double[] Xs; // ascending
        public required double[] Ys; // descending
        public required int[,] Cell; // per-cell component id

        public PdfRectangle Bounds => new PdfRectangle(Xs[0], Ys[^1], Xs[^1], Ys[0]);

        public bool Contains(double x, double y) =>
            x >= Xs[0] - Tolerance && x <= Xs[^1] + Tolerance && y >= Ys[^1] - Tolerance && y <= Ys[0] + Tolerance;
    }
}
