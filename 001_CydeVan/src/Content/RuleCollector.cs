/*
 * Turns a page's vector paths into horizontal and vertical rule lines. Each path from
 * PathCollector is read through its straight subpaths only. Stroked segments become rules with the
 * path's line width. A filled axis-aligned rectangle becomes either one centered rule, when a side
 * is at most Thin, or four zero-thickness edge rules, when it covers less than half the crop box
 * area. AddSegment keeps only near-axis segments, and Join then merges touching, collinear pieces
 * of each orientation into the returned list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CydeVan.Content;

internal static class RuleCollector
{
    /// <summary>
    /// Largest side, in page units, at which a filled rectangle counts as a single rule line.
    /// </summary>
    private const double Thin = 3;
    /// <summary>
    /// Tolerance for equal coordinates: a segment whose ends differ by at most this along one axis
    /// counts as horizontal or vertical.
    /// </summary>
    private const double Straight = .5;

    public static List<PdfRule> FromPage(PdfPage page, bool includeHiddenLayers)
    {
        var paths = PathCollector.Collect(page, new PathExtractionOptions { IncludeHiddenLayers = includeHiddenLayers });
        var rules = new List<PdfRule>();
        var box = page.CropBox;
        foreach (var p in paths)
        {
            if (p.IsFilled) Fill(p, box, rules);
            if (p.IsStroked) Stroke(p, rules);
        }
        return Join(rules);
    }

    /// <summary>
    /// ClosePath segments are dropped, so a closed subpath yields only its explicit vertices;
    /// Stroke restores the closing edge by wrapping the index.
    /// </summary>
    private static List<(double X, double Y)> Points(PdfSubpath sub) =>
        sub.Segments.Where(s => s.Kind != PdfPathSegmentKind.ClosePath).Select(s => s.Point).ToList();

    private static void Stroke(PdfPath path, List<PdfRule> rules)
    {
        foreach (var sub in path.Subpaths.Where(s => !s.IsCurved))
        {
            var pts = Points(sub);
            // With 4 vertices, a closed subpath gives 4 segments, the last running from pts[3]
            // back to pts[0]; an open one gives 3.
            int n = sub.IsClosed ? pts.Count : pts.Count - 1;
            for (int i = 0; i < n; i++)
                AddSegment(rules, pts[i], pts[(i + 1) % pts.Count], path.LineWidth, false);
        }
    }

    private static void Fill(PdfPath path, PdfRectangle page, List<PdfRule> rules)
    {
        foreach (var sub in path.Subpaths.Where(s => !s.IsCurved))
        {
            // Example: a filled 10 by 2 box at (0,0) has height under Thin, so it becomes one
            // horizontal rule from x 0 to 10 at y 1 with thickness 2. Boxes of half the page area
            // or more, such as a page background, add nothing.
            if (!IsRectangle(Points(sub), out var r)) continue;
            // thin box - a single rule along the long direction
            if (r.Width <= Thin && r.Height > r.Width)
                AddSegment(rules, ((r.Left + r.Right) / 2, r.Bottom), ((r.Left + r.Right) / 2, r.Top), r.Width, false);
            else if (r.Height <= Thin)
                AddSegment(rules, (r.Left, (r.Bottom + r.Top) / 2), (r.Right, (r.Bottom + r.Top) / 2), r.Height, false);
            // a box smaller than half the page - its edges count as rules
            else if (r.Width * r.Height < .5 * page.Width * page.Height)
            {
                // Edge rules get thickness 0 and IsEdgeOfFill set, which keeps them
                // distinguishable from drawn lines after Join.
                AddSegment(rules, (r.Left, r.Bottom), (r.Right, r.Bottom), 0, true);
                AddSegment(rules, (r.Left, r.Top), (r.Right, r.Top), 0, true);
                AddSegment(rules, (r.Left, r.Bottom), (r.Left, r.Top), 0, true);
                AddSegment(rules, (r.Right, r.Bottom), (r.Right, r.Top), 0, true);
            }
        }
    }

    private static bool IsRectangle(List<(double X, double Y)> points, out PdfRectangle r)
    {
        r = default;
        // A closing point within Straight of the first is dropped, so both 4- and 5-point outlines
        // of a box are accepted.
        var pts = points.Count == 5 && Math.Abs(points[4].X - points[0].X) < Straight
            && Math.Abs(points[4].Y - points[0].Y) < Straight
            ? points.Take(4).ToList() : points;
        if (pts.Count != 4) return false;
        for (int i = 0; i < 4; i++)
        {
            var (a, b) = (pts[i], pts[(i + 1) % 4]);
            // Each side must keep one coordinate within Straight; a slanted side rejects the
            // shape.
            if (Math.Abs(a.X - b.X) > Straight && Math.Abs(a.Y - b.Y) > Straight) return false;
        }
        r = new PdfRectangle(pts.Min(q => q.X), pts.Min(q => q.Y), pts.Max(q => q.X), pts.Max(q => q.Y));
        // Boxes with zero width or height are rejected.
        return r.Width > 0 && r.Height > 0;
    }

    // Only strictly horizontal / vertical segments become rules; diagonal
    // segments are ignored.
    private static void AddSegment(List<PdfRule> rules, (double X, double Y) a, (double X, double Y) b,
        double width, bool edge)
    {
        var dx = Math.Abs(a.X - b.X);
        var dy = Math.Abs(a.Y - b.Y);
        // Segments shorter than 1 unit are discarded; the rule sits at the average of the two
        // near-equal coordinates.
        if (dy <= Straight && dx >= 1)
        {
            var y = (a.Y + b.Y) / 2;
            rules.Add(new PdfRule { Start = (Math.Min(a.X, b.X), y), End = (Math.Max(a.X, b.X), y), IsHorizontal = true, Thickness = width, IsEdgeOfFill = edge });
        }
        else if (dx <= Straight && dy >= 1)
        {
            var x = (a.X + b.X) / 2;
            rules.Add(new PdfRule { Start = (x, Math.Min(a.Y, b.Y)), End = (x, Math.Max(a.Y, b.Y)), IsHorizontal = false, Thickness = width, IsEdgeOfFill = edge });
        }
    }

    public static List<PdfRule> Join(List<PdfRule> rules)
    {
        var result = new List<PdfRule>();
        foreach (var group in rules.GroupBy(r => r.IsHorizontal))
        {
            bool horizontal = group.Key;
            double Coord(PdfRule r) => horizontal ? r.Start.Y : r.Start.X;
            double Lo(PdfRule r) => horizontal ? r.Start.X : r.Start.Y;
            double Hi(PdfRule r) => horizontal ? r.End.X : r.End.Y;
            // Sorting by the cross coordinate lets the inner scan stop at the first rule more than
            // 1 unit away.
            var list = group.OrderBy(Coord).ThenBy(Lo).ToList();
            var used = new bool[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                if (used[i]) continue;
                var seed = list[i];
                double coord = Coord(seed), lo = Lo(seed), hi = Hi(seed), width = seed.Thickness;
                bool edge = seed.IsEdgeOfFill;
                bool extended = true;
                // The scan repeats because widening lo..hi can reach rules that were skipped
                // earlier in the same pass.
                while (extended)
                {
                    extended = false;
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        if (Coord(list[j]) - coord > 1) break; // sorted - the rest are further
                        // Rules join when they lie within 1 unit across and their spans overlap or
                        // leave a gap of at most 1. For example, y 100 with x 0–50 and y 100.4
                        // with x 50.5–80 merge into y 100 with x 0–80.
                        if (used[j] || Lo(list[j]) > hi + 1 || Hi(list[j]) < lo - 1) continue;
                        lo = Math.Min(lo, Lo(list[j]));
                        hi = Math.Max(hi, Hi(list[j]));
                        width = Math.Max(width, list[j].Thickness);
                        // The merged rule keeps the seed's coordinate and the widest thickness,
                        // and it counts as a fill edge only if every piece was one.
                        edge = edge && list[j].IsEdgeOfFill;
                        used[j] = extended = true;
                    }
                }
                result.Add(horizontal
                    ? new PdfRule { Start = (lo, coord), End = (hi, coord), IsHorizontal = true, Thickness = width, IsEdgeOfFill = edge }
                    : new PdfRule { Start = (coord, lo), End = (coord, hi), IsHorizontal = false, Thickness = width, IsEdgeOfFill = edge });
            }
        }
        return result;
    }
}
