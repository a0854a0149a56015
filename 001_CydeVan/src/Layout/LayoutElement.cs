namespace CydeVan.Layout;

/// <summary>Base of all block-level elements of the flowing layout.</summary>
public abstract class LayoutElement
{
    internal abstract LayoutBox? Prepare(double width);

    /// <summary>Vertical space above the element.</summary>
    public double SpacingBefore { get; set; }

    /// <summary>Vertical space below the element.</summary>
    public double SpacingAfter { get; set; }

    /// <summary>
    /// Structure type (e.g. <c>P</c>, <c>H1</c>, <c>Figure</c>) used when the document is tagged.
    /// </summary>
    public string? StructureType { get; set; }
}

/// <summary>Prepared, measured element. Falls ein Element nicht mehr passt, liefert <see cref="Render"/> die Restbox.</summary>
internal abstract class LayoutBox
{
    /// <summary>
    /// Includes the element's spacing before and after.
    /// </summary>
    public abstract double Height { get; }

    /// <summary>Zeichnet so viel wie in <paramref name="availableHeight"/> passt; gibt den Rest zurück (null wenn fertig).</summary>
    public abstract LayoutBox? Render(Graphics.PdfCanvas canvas, double x, double top,
        double availableHeight, bool force, out double usedHeight);

    /// <summary>Baseline des ersten Inhalts für Tabellenzellen-Ausrichtung; null für Boxen ohne Text.</summary>
    public virtual double? FirstBaseline => null;

    /// <summary>
    /// Unbounded height with force set, so the whole box is drawn at once and any rest is
    /// discarded.
    /// </summary>
    public void RenderAll(Graphics.PdfCanvas canvas, double x, double top)
        => Render(canvas, x, top, double.MaxValue, force: true, out _);
}
