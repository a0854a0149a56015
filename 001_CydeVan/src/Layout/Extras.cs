/*
 * Three block elements for the flowing layout: a blank gap, a page-break marker and a full-width
 * rule. Spacer and HorizontalLine each prepare a private box whose Render reports the height it
 * consumed and returns null, so neither ever carries a remainder onto the next page. PageBreak
 * yields no box at all, because its Prepare throws; the layout document has to catch it before
 * preparing.
 */
namespace CydeVan.Layout;

/// <summary>Vertical blank space.</summary>
public sealed class Spacer : LayoutElement
{
    public Spacer(double height) => Height = height;

    public double Height { get; set; }

    /// <summary>
    /// Spacing is folded in at prepare time, so a height of 10 with spacings 2 and 3 gives a 15pt
    /// box that ignores later property changes.
    /// </summary>
    internal override LayoutBox Prepare(double width) => new Box(SpacingBefore + Height + SpacingAfter);

    private sealed class Box(double height) : LayoutBox
    {
        public override double Height => height;
        public override LayoutBox? Render(Graphics.PdfCanvas canvas, double x, double top,
            double availableHeight, bool force, out double usedHeight)
        {
            // A gap at the page bottom is clipped to what is left and returns null, so it never
            // spills onto the next page.
            usedHeight = Math.Min(height, availableHeight);
            return null;
        }
    }
}

/// <summary>Forces a new page.</summary>
public sealed class PageBreak : LayoutElement
{
    internal override LayoutBox Prepare(double width)
        => throw new InvalidOperationException("Page breaks are handled by the layout document.");
}

/// <summary>Horizontal rule across the full width.</summary>
public sealed class HorizontalLine : LayoutElement
{
    public HorizontalLine(double lineWidth = 0.5, Graphics.PdfColor? color = null)
    {
        LineWidth = lineWidth;
        Color = color ?? Graphics.PdfColor.Black;
        SpacingBefore = SpacingAfter = 4;
    }

    public double LineWidth { get; set; }
    public Graphics.PdfColor Color { get; set; }

    internal override LayoutBox Prepare(double width) => new Box(this, width);

    private sealed class Box(HorizontalLine line, double width) : LayoutBox
    {
        /// <summary>
        /// The height is read live from the element, not captured in Prepare.
        /// </summary>
        public override double Height => line.SpacingBefore + line.LineWidth + line.SpacingAfter;
        public override LayoutBox? Render(Graphics.PdfCanvas canvas, double x, double top,
            double availableHeight, bool force, out double usedHeight)
        {
            // y is the stroke's centre, which keeps the stroke's top edge at the spacing: top 700,
            // spacing 4 and width 0.5 give 695.75.
            var y = top - line.SpacingBefore - line.LineWidth / 2;
            if (canvas.IsTagged) canvas.BeginArtifact(Tagging.ArtifactType.Layout);
            canvas.DrawLine(x, y, x + width, y, line.Color, line.LineWidth);
            if (canvas.IsTagged) canvas.EndArtifact();
            // The full height is reported even past availableHeight; force is not consulted.
            usedHeight = Height;
            return null;
        }
    }
}
