using CydeVan.Graphics;

namespace CydeVan.Signatures;

/// <summary>
/// A captured pen sample: coordinates in the signature bounds' own units
/// (origin at the top-left corner of the signature box), with an optional pen
/// pressure in 0..1 (1 when the device reports none).
/// </summary>
public readonly record struct InkPoint(double X, double Y, double Pressure = 1);

/// <summary>
/// Renders captured pen strokes onto a canvas. The strokes are drawn with round
/// caps and joins, and the width follows the pen pressure: a single-point stroke
/// becomes a dot.
/// </summary>
public static class InkRenderer
{
    /// <summary>
    /// Draws the strokes in <paramref name="color"/> with pressure-modulated width
    /// between <paramref name="minWidth"/> and <paramref name="maxWidth"/> PDF units.
    /// </summary>
    /// <param name="topLeftHeight">
    /// The canvas height when the strokes use top-left origin coordinates; the
    /// canvas is then flipped so that (0,0) is the top-left corner.
    /// Omit (<c>null</c>) when strokes are already in the canvas' own bottom-left
    /// PDF coordinates.
    /// </param>
    public static void Draw(PdfCanvas canvas,
        IEnumerable<IReadOnlyList<InkPoint>> strokes,
        PdfColor? color = null, double minWidth = 0.35, double maxWidth = 2.4,
        double? topLeftHeight = null)
    {
        // Dark blue by default.
        PdfColor c = color ?? PdfColor.Rgb(0, 0, 0.5450980392156862);
        // Pressure is clamped, so out-of-range device values stay within minWidth..maxWidth; with
        // the defaults, pressure 0.5 gives 0.35 + 2.05 * 0.5 = 1.375.
        double Width(double pressure) =>
            minWidth + (maxWidth - minWidth) * Math.Clamp(pressure, 0, 1);

        // Saving state keeps the flip, colours, caps and widths from leaking into later drawing
        // after RestoreState.
        canvas.SaveState();
        // The matrix (1,0,0,-1,0,h) maps y to h - y, so a point at top-left y = 0 lands at the top
        // of a canvas of height h.
        if (topLeftHeight is { } height)
            canvas.Transform(1, 0, 0, -1, 0, height);
        // Round caps and joins throughout.
        canvas.SetStrokeColor(c).SetFillColor(c)
              .SetLineCap(LineCap.Round).SetLineJoin(LineJoin.Round);
        foreach (var stroke in strokes)
        {
            if (stroke.Count == 0)
                continue;
            // A single point has no segment to stroke, so a filled circle of half the pen width
            // stands in for it.
            if (stroke.Count == 1)
            {
                var only = stroke[0];
                // A single point becomes a solid filled dot.
                double radius = Width(only.Pressure) / 2;
                canvas.Circle(only.X, only.Y, radius).Fill(false);
                continue;
            }
            // Widths are rounded to 2 decimals so that consecutive equal widths
            // set the line width only once.
            double previous = -1;
            for (int i = 1; i < stroke.Count; i++)
            {
                var a = stroke[i - 1];
                var b = stroke[i];
                // Each segment uses the mean pressure of its two ends; for example pressures 0.2
                // and 0.6 give 0.4, which is 1.17 with the default widths.
                double width = Math.Round(Width((a.Pressure + b.Pressure) / 2), 2);
                // Previous starts at -1, which no clamped width can equal, so the first segment
                // always sets the width.
                if (width != previous)
                {
                    canvas.SetLineWidth(width);
                    previous = width;
                }
                // Each segment is stroked separately so it can carry its own width; round caps
                // hide the seams between them.
                canvas.MoveTo(a.X, a.Y).LineTo(b.X, b.Y).Stroke();
            }
        }
        canvas.RestoreState();
    }
}
