using CydeVan.Graphics;

namespace CydeVan.Content;

/// <summary>The kind of a path segment.</summary>
public enum PdfPathSegmentKind
{
    MoveTo,
    LineTo,
    CurveTo,
    ClosePath,
}

/// <summary>The rule that decides which areas a path fills or clips.</summary>
public enum PdfFillRule
{
    NonZeroWinding,
    EvenOdd,
}

/// <summary>One segment of a subpath in page space. For lines, moves and closes the control points
/// repeat <paramref name="Point"/>; for curves they are the two Bézier control points.</summary>
public readonly record struct PdfPathSegment(PdfPathSegmentKind Kind, (double x, double y) Point,
    (double x, double y) Control1, (double x, double y) Control2);

/// <summary>A connected run of segments, starting with a move.</summary>
public sealed class PdfSubpath
{
    public PdfSubpath(IReadOnlyList<PdfPathSegment> segments) => Segments = segments;

    public IReadOnlyList<PdfPathSegment> Segments { get; }

    /// <summary>True when any segment is a Bézier curve.</summary>
    public bool IsCurved => Segments.Any(s => s.Kind == PdfPathSegmentKind.CurveTo);

    /// <summary>True when the subpath ends with a close.</summary>
    public bool IsClosed => Segments.Count > 0 && Segments[^1].Kind == PdfPathSegmentKind.ClosePath;
}

/// <summary>A painted (or clipping) path of a page, in page space, with the graphics state it was painted with.</summary>
public sealed class PdfPath
{
    public PdfPath(IReadOnlyList<PdfSubpath> subpaths) => Subpaths = subpaths;

    public IReadOnlyList<PdfSubpath> Subpaths { get; }
    public PdfRectangle Bounds { get; init; }
    public bool IsFilled { get; init; }
    public bool IsStroked { get; init; }
    public bool IsClipping { get; init; }
    public PdfFillRule FillRule { get; init; }
    /// <summary>Null when the path is not filled or the fill is a pattern.</summary>
    public PdfColor? FillColor { get; init; }
    /// <summary>Null when the path is not stroked or the stroke is a pattern.</summary>
    public PdfColor? StrokeColor { get; init; }
    public double FillOpacity { get; init; } = 1;
    public double StrokeOpacity { get; init; } = 1;
    /// <summary>The line width in page units.</summary>
    public double LineWidth { get; init; }
    public LineCap LineCap { get; init; }
    public LineJoin LineJoin { get; init; }
    public double[] DashArray { get; init; } = [];
    public double DashPhase { get; init; }
}

/// <summary>A straight horizontal or vertical line on a page, from a stroked segment or a thin or
/// edged filled box; <see cref="Start"/> is the lower or left end.</summary>
public sealed class PdfRule
{
    public (double X, double Y) Start { get; init; }
    public (double X, double Y) End { get; init; }
    public bool IsHorizontal { get; init; }
    public double Thickness { get; init; }
    /// <summary>True when the rule is the edge of a filled box rather than a drawn line.</summary>
    public bool IsEdgeOfFill { get; init; }
    public double Length => Math.Sqrt((End.X - Start.X) * (End.X - Start.X) + (End.Y - Start.Y) * (End.Y - Start.Y));
}

/// <summary>Which paths are collected from a page.</summary>
public sealed class PathExtractionOptions
{
    /// <summary>Also collect paths in optional content that is hidden.</summary>
    public bool IncludeHiddenLayers { get; set; }
    /// <summary>Also collect paths that only clip (<c>W n</c>).</summary>
    public bool IncludeClippingPaths { get; set; }
    /// <summary>Also collect the paths of visible annotation appearances.</summary>
    public bool IncludeAnnotations { get; set; }
}

/// <summary>Vector graphics of a page: ruling lines for table and form detection.</summary>
public static class PdfGraphicsExtractor
{
    /// <summary>The horizontal and vertical rules drawn on <paramref name="page"/>, joined where they touch.</summary>
    public static IReadOnlyList<PdfRule> ExtractRules(PdfPage page, bool includeHiddenLayers = false)
        => RuleCollector.FromPage(page, includeHiddenLayers);
}
