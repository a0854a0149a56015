/*
 * Records a vector path as a list of move, line, cubic-curve and close segments, tracking the
 * current point and the start of the current sub-path so each drawing call continues where the
 * previous one ended. Flatten walks the segments, transforms points through a Matrix and splits
 * curves into line points, starting a new sub-path at each move or close. Bounds builds a
 * user-space box that includes interior curve extremes, using CurveExtrema and CurvePoint.
 */
namespace CydeVan.Graphics;

internal sealed class PathGeometry
{
    public enum Kind { Move, Line, Curve, Close }

    public readonly record struct Segment(Kind Kind, double X1, double Y1, double X2 = 0, double Y2 = 0, double X3 = 0, double Y3 = 0);

    public List<Segment> Segments { get; } = [];

    /// <summary>
    /// Origin of the current sub-path, set by MoveTo; Close returns Current here and stores it as
    /// the Close segment's point.
    /// </summary>
    private (double X, double Y) _start;
    public (double X, double Y) Current { get; private set; }

    public bool IsEmpty => Segments.Count == 0;

    public void MoveTo(double x, double y)
    {
        Segments.Add(new Segment(Kind.Move, x, y));
        Current = _start = (x, y);
    }

    public void LineTo(double x, double y)
    {
        // On an empty path an implicit move to Current is recorded first, (0, 0) after
        // construction or Clear, so Flatten finds a Move before any Line or Curve.
        if (Segments.Count == 0) MoveTo(Current.X, Current.Y);
        Segments.Add(new Segment(Kind.Line, x, y));
        Current = (x, y);
    }

    public void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        if (Segments.Count == 0) MoveTo(Current.X, Current.Y);
        Segments.Add(new Segment(Kind.Curve, x1, y1, x2, y2, x3, y3));
        Current = (x3, y3);
    }

    public void Close()
    {
        // Closing an empty path or closing twice in a row adds nothing.
        if (Segments.Count == 0 || Segments[^1].Kind == Kind.Close) return;
        Segments.Add(new Segment(Kind.Close, _start.X, _start.Y));
        Current = _start;
    }

    public void Rectangle(double x, double y, double w, double h)
    {
        MoveTo(x, y); LineTo(x + w, y); LineTo(x + w, y + h); LineTo(x, y + h); Close();
    }

    public void Clear() { Segments.Clear(); Current = _start = (0, 0); }

    /// <summary>Flatten curves to lines in device coordinates; closed flag per sub-path.</summary>
    public List<(List<(double X, double Y)> Points, bool Closed)> Flatten(Matrix matrix, double tolerance)
    {
        var result = new List<(List<(double X, double Y)> Points, bool Closed)>();
        List<(double X, double Y)>? points = null;
        // A point list with fewer than two points, such as a lone move, is dropped.
        void AddOpen() { if (points is { Count: >= 2 }) result.Add((points, false)); }

        foreach (Segment s in Segments)
        {
            switch (s.Kind)
            {
                case Kind.Move:
                    AddOpen();
                    points = [matrix.Transform(s.X1, s.Y1)];
                    break;
                case Kind.Line:
                    points!.Add(matrix.Transform(s.X1, s.Y1));
                    break;
                case Kind.Curve:
                    // The last flattened point, already in device space, serves as the curve's
                    // starting point.
                    FlattenCurve(points!, points![^1], matrix.Transform(s.X1, s.Y1), matrix.Transform(s.X2, s.Y2), matrix.Transform(s.X3, s.Y3), tolerance);
                    break;
                case Kind.Close:
                    if (points is { Count: >= 2 }) result.Add((points, true));
                    // A new list starts at the closed sub-path's start, so drawing that continues
                    // without a move begins there.
                    points = [matrix.Transform(s.X1, s.Y1)];
                    break;
            }
        }
        AddOpen();
        return result;
    }

    /// <summary>Exact bounds in user space (curve extremes included); null when empty.</summary>
    public PdfRectangle? Bounds()
    {
        double left = double.MaxValue, bottom = double.MaxValue, right = double.MinValue, top = double.MinValue;
        void Add(double x, double y)
        {
            left = Math.Min(left, x); right = Math.Max(right, x);
            bottom = Math.Min(bottom, y); top = Math.Max(top, y);
        }
        (double X, double Y) cur = (0, 0);
        foreach (Segment s in Segments)
        {
            if (s.Kind == Kind.Curve)
            {
                // Points at the interior parameters where either coordinate's derivative is zero,
                // plus the end point, give the exact extent; control points are not added.
                foreach (double t in CurveExtrema(cur.X, s.X1, s.X2, s.X3).Concat(CurveExtrema(cur.Y, s.Y1, s.Y2, s.Y3)))
                {
                    (double x, double y) = CurvePoint(cur, (s.X1, s.Y1), (s.X2, s.Y2), (s.X3, s.Y3), t);
                    Add(x, y);
                }
                Add(s.X3, s.Y3); cur = (s.X3, s.Y3);
            }
            else { Add(s.X1, s.Y1); cur = (s.X1, s.Y1); } // move/line end at X1/Y1; close reports _start which is inside bounds
        }
        // With no segments left stays above right, giving null.
        return left <= right ? new PdfRectangle(left, bottom, right, top) : null;
    }

    public static IEnumerable<double> CurveExtrema(double p0, double p1, double p2, double p3)
    {
        // Coefficients of the derivative divided by three, a·t² + b·t + c.
        double a = -p0 + 3 * p1 - 3 * p2 + p3;
        double b = 2 * (p0 - 2 * p1 + p2);
        double c = p1 - p0;
        // A near-zero a leaves a linear equation; for 0, 1, 1, 0 a is 0, b is -2, c is 1, so t =
        // 0.5.
        if (Math.Abs(a) < 1e-12)
        {
            if (Math.Abs(b) > 1e-12) { double t = -c / b; if (t > 0 && t < 1) yield return -c / b; }
            yield break;
        }
        double disc = b * b - 4 * a * c;
        if (disc < 0) yield break;
        double s = Math.Sqrt(disc);
        // Only roots strictly inside 0..1 are returned; the caller adds the end points.
        foreach (double t in new[] { (-b + s) / (2 * a), (-b - s) / (2 * a) })
            if (t > 0 && t < 1) yield return t;
    }

    public static (double X, double Y) CurvePoint((double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, double t)
    {
        double u = 1 - t, a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, d = t * t * t;
        return (a * p0.X + b * p1.X + c * p2.X + d * p3.X, a * p0.Y + b * p1.Y + c * p2.Y + d * p3.Y);
    }

    private static void FlattenCurve(List<(double X, double Y)> points, (double X, double Y) p0, (double X, double Y) p1, (double X, double Y) p2, (double X, double Y) p3, double tolerance)
    {
        // The largest second differences of the control points measure how far the curve bends
        // away from its chord.
        double dx = Math.Max(Math.Abs(p0.X - 2 * p1.X + p2.X), Math.Abs(p1.X - 2 * p2.X + p3.X));
        double dy = Math.Max(Math.Abs(p0.Y - 2 * p1.Y + p2.Y), Math.Abs(p1.Y - 2 * p2.Y + p3.Y));
        double d = Math.Sqrt(dx * dx + dy * dy);
        // For example d = 12 and tolerance 0.25 give sqrt(36) = 6 steps; a zero or non-finite d
        // gives one step, a straight line to p3.
        int steps = d <= 0 || !double.IsFinite(d) ? 1 : (int)Math.Clamp(Math.Ceiling(Math.Sqrt(0.75 * d / tolerance)), 1, 1000);
        // The loop starts at 1 because p0 is already in the list, and the last step lands exactly
        // on p3.
        for (int i = 1; i <= steps; i++)
        {
            double t = i / (double)steps, u = 1 - t, a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, e = t * t * t;
            points.Add((a * p0.X + b * p1.X + c * p2.X + e * p3.X, a * p0.Y + b * p1.Y + c * p2.Y + e * p3.Y));
        }
    }
}
