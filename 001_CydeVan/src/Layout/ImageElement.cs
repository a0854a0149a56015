/*
 * Places an image as a block element. Prepare resolves the size from Width, Height and the image's
 * aspect ratio, then clamps it to the available width. The box renders the image aligned: when it
 * does not fit, it defers to a new page unless forced, and shrinks to fit when forced. DrawFigure
 * wraps the drawing call either as a tagged figure or as an artifact.
 */
using CydeVan.Graphics;
using CydeVan.Images;

namespace CydeVan.Layout;

/// <summary>An image scaled to a width (aspect preserved when only one of width/height is given).</summary>
public sealed class ImageElement : LayoutElement
{
    public ImageElement(PdfImage image, double? width = null, double? height = null)
    {
        Image = image;
        Width = width;
        Height = height;
    }

    public PdfImage Image { get; }
    public double? Width { get; set; }
    public double? Height { get; set; }
    public TextAlignment Alignment { get; set; }

    /// <summary>Alternative text (<c>/Alt</c>) for tagged documents.</summary>
    public string? AlternateText { get; set; }

    /// <summary>Marks the image as artifact (<c>/Artifact</c>) for tagged documents.</summary>
    public bool IsDecorative { get; set; }

    /// <summary>Draws the image's content, tagged as a figure or, when decorative, as an artifact.</summary>
    internal static void DrawFigure(Graphics.PdfCanvas canvas, LayoutElement element, string? alternateText, bool decorative,
        double x, double y, double w, double h, Action draw)
    {
        var structureParent = canvas.StructureParent;
        // A figure tag needs a structure parent and a non-decorative image; otherwise the image
        // becomes an artifact on tagged canvases and is drawn plainly elsewhere.
        if (structureParent != null && !decorative)
        {
            var figure = structureParent.AddChild(element.StructureType ?? "Figure", alternateText);
            // The bounding box runs from the bottom-left corner (x, y) to the top-right corner.
            figure.SetAttribute("Layout", "BBox",
                Objects.PdfArray.FromNumbers([x, y, x + w, y + h]));
            canvas.BeginTag(figure);
            draw();
            canvas.EndTag();
            return;
        }

        if (canvas.IsTagged)
        {
            canvas.BeginArtifact(Tagging.ArtifactType.Layout);
            draw();
            canvas.EndArtifact();
        }
        else
        {
            draw();
        }
    }

    internal override LayoutBox Prepare(double available)
    {
        double width, height;
        // Width 200 with AspectRatio 2 gives height 100; with neither size set, 400×300 pixels
        // become 300×225pt.
        if (Width is { } w && Height is { } h) { width = w; height = h; }
        else if (Width is { } wOnly) { width = wOnly; height = wOnly / Image.AspectRatio; }
        else if (Height is { } hOnly) { height = hOnly; width = hOnly * Image.AspectRatio; }
        else { width = Image.Width * 0.75; height = Image.Height * 0.75; }   // default: 1px = 0.75pt

        // Both dimensions scale, explicit ones included: 600×300 with 450 available becomes
        // 450×225.
        if (width > available)
        {
            height *= available / width;
            width = available;
        }

        return new Box(this, width, height, available);
    }

    private sealed class Box : LayoutBox
    {
        private readonly ImageElement _e;
        private readonly double _w;
        private readonly double _h;
        private readonly double _available;
        public Box(ImageElement e, double w, double h, double available)
        {
            _e = e;
            _w = w;
            _h = h;
            _available = available;
        }

        public override double Height => _e.SpacingBefore + _h + _e.SpacingAfter;

        public override LayoutBox? Render(Graphics.PdfCanvas canvas, double x, double top,
            double availableHeight, bool force, out double usedHeight)
        {
            // Height includes both spacings; returning itself unused tells the caller to start a
            // new page and retry.
            if (Height > availableHeight && !force)
            {
                usedHeight = 0;
                return this;
            }

            var w = _w;
            var h = _h;
            // When forced, the image shrinks to fit below the spacing, with a floor of 0.01: 300
            // available, spacing 10 and height 580 give a factor of 0.5.
            if (force && _e.SpacingBefore + h > availableHeight && availableHeight > 0)
            {
                var shrink = Math.Max(0.01, (availableHeight - _e.SpacingBefore) / h);
                w *= shrink;
                h *= shrink;
            }

            // Alignment offsets within the width Prepare received, using the possibly shrunk
            // width.
            var offsetX = _e.Alignment switch
            {
                TextAlignment.Center => (_available - w) / 2,
                TextAlignment.Right => _available - w,
                _ => 0
            };

            var ix = x + offsetX;
            // Page y grows upward, so iy is the image's bottom edge.
            var iy = top - _e.SpacingBefore - h;

            DrawFigure(canvas, _e, _e.AlternateText, _e.IsDecorative, ix, iy, w, h,
                () => canvas.DrawImage(_e.Image, ix, iy, w, h));

            // The full height is capped at what is available, yet never less than spacing plus
            // image, so a forced image still reports its drawn extent.
            usedHeight = Math.Min(_e.SpacingBefore + h + _e.SpacingAfter,
                Math.Max(availableHeight, _e.SpacingBefore + h));
            return null;
        }
    }
}
