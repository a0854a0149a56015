using CydeVan.Fonts;
using CydeVan.Graphics;

namespace CydeVan.Redaction
{
    /// <summary>Options controlling what redaction removes and how the overlay looks.</summary>
    public sealed class RedactionOptions
    {
        /// <summary>
        /// RGB color drawn over each redacted area, or <c>null</c> to remove without covering.
        /// Defaults to solid black.
        /// </summary>
        public PdfColor? FillColor { get; set; } = PdfColor.Black;

        /// <summary>
        /// Replacement text drawn centered over each fill, or <c>null</c> for none. When
        /// applying Redact annotations, an annotation's own overlay text takes precedence
        /// and this value is used only for annotations that carry none.
        /// </summary>
        public string? OverlayText { get; set; }

        /// <summary>
        /// Returns the same instance when the overlay text is unchanged, so groups that keep the
        /// caller's text share one options object. Any new option must be copied here too, or it
        /// reverts to its default for annotation groups.
        /// </summary>
        internal RedactionOptions WithOverlayText(string? overlayText) =>
            overlayText == OverlayText ? this : new RedactionOptions
            {
                FillColor = FillColor,
                OverlayText = overlayText,
                OverlayFont = OverlayFont,
                OverlayTextColor = OverlayTextColor,
                RemoveAnnotations = RemoveAnnotations,
                RemoveVectorGraphics = RemoveVectorGraphics,
                GlyphOverlapThreshold = GlyphOverlapThreshold
            };

        /// <summary>Font used for the overlay text.</summary>
        public PdfFont OverlayFont { get; set; } = PdfStandardFont.Helvetica;

        /// <summary>Color of the overlay text.</summary>
        public PdfColor OverlayTextColor { get; set; } = PdfColor.White;

        /// <summary>Also remove annotations intersecting the redacted areas (form widgets are removed from their form).</summary>
        public bool RemoveAnnotations { get; set; } = true;

        /// <summary>Also remove vector (path) graphics that intersect the areas.</summary>
        public bool RemoveVectorGraphics { get; set; } = true;

        /// <summary>
        /// Minimum fraction of a glyph's bounding box that must intersect an area for the
        /// glyph to be removed. Lower values are stricter (more text removed).
        /// </summary>
        public double GlyphOverlapThreshold { get; set; } = 0.3;
    }
}
