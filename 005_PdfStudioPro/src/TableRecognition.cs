/*
 * Finds ruled tables in a page image and describes them as normalized grids. FindAll shrinks and
 * grays the bitmap, then FindRules picks out long dark horizontal and vertical strokes. Strokes
 * that touch are grouped into connected clusters, and each cluster is filtered into an X/Y edge
 * grid. RecognizedTable carries such a grid with its cell text and merged spans. It checks itself
 * against the same size limits FindAll applies.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

/// <summary>
/// A merged cell whose top-left grid cell is (Row, Column) and which covers Rows by Columns grid
/// cells.
/// </summary>
internal sealed record TableSpan(int Row, int Column, int Rows, int Columns);

/// <summary>
/// X and Y are ascending edge positions as page fractions, so n edges bound n-1 cells, and Cells is
/// indexed [row][column].
/// </summary>
internal sealed record RecognizedTable(
  double[] X,
  double[] Y,
  string[][] Cells,
  TableSpan[]? Spans = null,
  bool Bordered = true)
{
  /// <summary>
  /// Assumes ascending edges, so the first and last entries are the outer border.
  /// </summary>
  internal Rect Bounds => new(new Point(X[0], Y[0]), new Point(X[^1], Y[^1]));

  /// <summary>
  /// Allows 2 to 20 columns, 2 to 40 rows and at most 240 cells, the same limits FindAll enforces,
  /// and cell text up to 500 characters with newline as the only control character.
  /// </summary>
  internal bool IsValid =>
    X is { Length: >= 3 and <= 21 } &&
    Y is { Length: >= 3 and <= 41 } &&
    ValidEdges(X) &&
    ValidEdges(Y) &&
    (X.Length - 1) * (Y.Length - 1) <= 240 &&
    Cells?.Length == Y.Length - 1 &&
    Cells.All(row => row?.Length == X.Length - 1 &&
      row.All(value => value is not null &&
        value.Length <= 500 &&
        value.All(c => !char.IsControl(c) || c == '\n'))) &&
    ValidSpans();

  private bool ValidSpans()
  {
    var occupied = new HashSet<(int Row, int Column)>();
    foreach (var span in Spans ?? Array.Empty<TableSpan>())
    {
      // A span must end inside the grid. With 4 Y edges (3 rows), Row 1 with Rows 2 passes and
      // Rows 3 fails. The long casts keep huge values from wrapping around.
      if (span is null ||
        span.Row < 0 || span.Column < 0 ||
        span.Rows < 1 || span.Columns < 1 ||
        span.Rows >= Y.Length || span.Columns >= X.Length ||
        span.Row + (long)span.Rows >= Y.Length ||
        span.Column + (long)span.Columns >= X.Length)
        return false;
      // Each grid cell may belong to at most one span, so overlapping spans fail.
      for (int r = span.Row; r < span.Row + span.Rows; r++)
        for (int c = span.Column; c < span.Column + span.Columns; c++)
          if (!occupied.Add((r, c))) return false;
    }
    return true;
  }

  /// <summary>
  /// Yields one rectangle per visible cell. A span (0,0,1,2) gives cell (0,0) the box X[0]..X[2],
  /// and cell (0,1) is skipped as covered.
  /// </summary>
  internal IEnumerable<(Rect Bounds, string Text, int Row)> Regions()
  {
    var spans = Spans ?? Array.Empty<TableSpan>();
    for (int r = 0; r < Cells.Length; r++)
      for (int c = 0; c < Cells[r].Length; c++)
      {
        var span = spans.FirstOrDefault(item =>
          r >= item.Row && r < item.Row + item.Rows &&
          c >= item.Column && c < item.Column + item.Columns);
        if (span is null || (r == span.Row && c == span.Column))
          yield return (new Rect(
            new Point(X[c], Y[r]),
            new Point(X[c + (span?.Columns ?? 1)], Y[r + (span?.Rows ?? 1)])),
            Cells[r][c], r);
      }
  }

  /// <summary>
  /// Edges must be finite, lie in [0,1] and increase by more than 0.001 each step.
  /// </summary>
  private static bool ValidEdges(double[] edges) =>
    edges.All(value => double.IsFinite(value) && value is >= 0 and <= 1) &&
    edges.Zip(edges.Skip(1), (before, after) => after - before).All(delta => delta > 0.001);
}

internal static class TableRecognition
{
  /// <summary>
  /// Position is the scanned row (or column) index, and From..To is the inclusive ink extent along
  /// it.
  /// </summary>
  private readonly record struct Rule(int Position, int From, int To);

  internal static IReadOnlyList<(double[] X, double[] Y)> FindAll(
    BitmapSource source,
    CancellationToken cancellation)
  {
    // Caps the longer side at 1700 pixels. A 3400x2000 page scales by 0.5, while smaller pages are
    // left as they are.
    var scale = Math.Min(1, 1700 / (double)Math.Max(source.PixelWidth, source.PixelHeight));
    if (scale < 1) source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
    var converted = new FormatConvertedBitmap(source, PixelFormats.Gray8, null, 0);
    int width = converted.PixelWidth, height = converted.PixelHeight;
    // Gray8 uses one byte per pixel, so the stride equals width.
    var pixels = new byte[checked(width * height)];
    converted.CopyPixels(pixels, width, 0);

    var horizontal = FindRules(pixels, width, height, true, cancellation);
    var vertical = FindRules(pixels, width, height, false, cancellation);
    if (horizontal.Count is < 3 or > 150 || vertical.Count is < 3 or > 150)
      return Array.Empty<(double[], double[])>();

    // Crossings are computed once (O(H*V)); flood fill then only ORs precomputed rows.
    var crossings = horizontal.Select(h => vertical.Select(v =>
      h.From - 4 <= v.Position && h.To + 4 >= v.Position &&
      v.From - 4 <= h.Position && v.To + 4 >= h.Position).ToArray()).ToArray();
    // Holds horizontal-rule indices already assigned to a cluster, so each cluster is built once.
    var visited = new HashSet<int>();
    var grids = new List<(double[] X, double[] Y)>();
    for (int start = 0; start < horizontal.Count; start++)
    {
      cancellation.ThrowIfCancellationRequested();
      if (visited.Contains(start)) continue;
      var rows = new HashSet<int> { start };
      var columns = new HashSet<int>();
      var queue = new Queue<int>();
      queue.Enqueue(start);
      visited.Add(start);
      // Breadth-first search alternates between sides: each horizontal adds the verticals it
      // crosses, and each new vertical pulls in every horizontal crossing it.
      while (queue.TryDequeue(out int h))
        for (int v = 0; v < vertical.Count; v++)
          if (crossings[h][v] && columns.Add(v))
            for (int candidate = 0; candidate < horizontal.Count; candidate++)
              if (crossings[candidate][v] && rows.Add(candidate))
              {
                visited.Add(candidate);
                queue.Enqueue(candidate);
              }

      // Even a well-formed grid needs most crossings. With 10 columns, each row must hit at least
      // 9 of them, and with 3 columns it must hit all 3.
      if (rows.Count is < 3 or > 41 || columns.Count is < 3 or > 21 ||
        (rows.Count - 1) * (columns.Count - 1) > 240) continue;
      // Grid-shaped regions cluster elements (chart + caption, photo + text): every
      // remaining row and column needs most intersections.
      if (rows.Any(r => columns.Count(c => crossings[r][c]) < Math.Max(3, Math.Ceiling(columns.Count * 0.9))) ||
        columns.Any(c => rows.Count(r => crossings[r][c]) < Math.Max(3, Math.Ceiling(rows.Count * 0.9))))
        continue;
      var xPixels = columns.Select(c => vertical[c].Position).Order().ToArray();
      var yPixels = rows.Select(r => horizontal[r].Position).Order().ToArray();
      // A minimum column width keeps body text from forming a bordered grid
      // (body-text columns read ~8-11px apart, real cells 12px and up).
      if (xPixels.Zip(xPixels.Skip(1), (l, r) => r - l).Any(gap => gap < 12)) continue;
      // Rows may sit closer than columns, but anything below 9 pixels is rejected.
      if (yPixels.Zip(yPixels.Skip(1), (t, b) => b - t).Any(gap => gap < 9)) continue;
      // Divides by the scaled image size, so the fractions do not depend on the scaling step.
      grids.Add((xPixels.Select(n => n / (double)width).ToArray(),
        yPixels.Select(n => n / (double)height).ToArray()));
    }
    // Orders tables top to bottom, then left to right.
    return grids.OrderBy(grid => grid.Y[0]).ThenBy(grid => grid.X[0]).ToArray();
  }

  private static List<Rule> FindRules(
    byte[] pixels, int width, int height, bool horizontal, CancellationToken cancellation)
  {
    int lineCount = horizontal ? height : width, length = horizontal ? width : height;
    // On a 1700-pixel line, a rule needs at least 188 pixels of ink. Short lines still need 30.
    int minimum = Math.Max(30, length / 9);
    var raw = new List<Rule>();
    for (int line = 0; line < lineCount; line++)
    {
      cancellation.ThrowIfCancellationRequested();
      int from = -1, last = -1;
      for (int cross = 0; cross <= length; cross++)
      {
        // A gray value below 158 counts as ink. The extra step at cross == length acts as a
        // sentinel that flushes a run reaching the edge.
        bool ink = cross < length &&
          pixels[horizontal ? line * width + cross : cross * width + line] < 158;
        if (ink)
        {
          if (from < 0) from = cross;
          last = cross;
        }
        else if (from >= 0 && (cross >= length || cross - last > 2))
        {
          // Gaps of up to two light pixels are bridged, and a third light pixel ends the run.
          if (last - from >= minimum) raw.Add(new(line, from, last));
          from = -1;
        }
      }
    }

    var merged = new List<Rule>();
    while (raw.Count > 0)
    {
      var current = raw[0];
      var run = current;
      raw.RemoveAt(0);
      // Raw rules are ordered by line, so adjacent-line strokes with ends within 9 pixels chain
      // into one thick run.
      for (int i = 0; i < raw.Count && raw[i].Position <= run.Position + 2; i++)
      {
        var next = raw[i];
        if (Math.Abs(next.From - run.From) <= 9 && Math.Abs(next.To - run.To) <= 9)
        {
          run = new(next.Position,
            Math.Min(run.From, next.From), Math.Max(run.To, next.To));
          raw.RemoveAt(i--);
        }
      }
      if (run.Position - current.Position < 12)
        merged.Add(run with { Position = (current.Position + run.Position) / 2 });
    }
    return merged;
  }
}
