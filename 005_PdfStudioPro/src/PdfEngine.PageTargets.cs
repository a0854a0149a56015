/*
 * Defines three data shapes used by PdfEngine: page decoration settings, text glyphs with bounds,
 * and image targets. PageDecorations keeps explicit backing fields behind its positional
 * properties, so its init setters and Deconstruct use the same storage.
 */
using CydeVan;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;

namespace PdfStudioPro;

internal static partial class PdfEngine
{
    internal sealed partial record PageDecorations(string Watermark, int WatermarkedPages, int? NumberedFrom, int FirstNumber)
    {
        /// <summary>
        /// Seeded from the primary constructor parameters; a with expression copies these fields
        /// before running any init setters.
        /// </summary>
        private string watermark = Watermark;
        private int watermarkedPages = WatermarkedPages;
        private int? numberedFrom = NumberedFrom;
        private int firstNumber = FirstNumber;

        public string Watermark { get => watermark; init => watermark = value; }

        public int WatermarkedPages { get => watermarkedPages; init => watermarkedPages = value; }

        public int? NumberedFrom { get => numberedFrom; init => numberedFrom = value; }

        public int FirstNumber { get => firstNumber; init => firstNumber = value; }

        /// <summary>
        /// Outputs values in constructor order, so positional patterns line up with the four
        /// parameters.
        /// </summary>
        public void Deconstruct(out string Watermark, out int WatermarkedPages, out int? NumberedFrom, out int FirstNumber)
        {
            Watermark = this.Watermark;
            WatermarkedPages = this.WatermarkedPages;
            NumberedFrom = this.NumberedFrom;
            FirstNumber = this.FirstNumber;
        }
    }

    /// <summary>
    /// Only Bounds is required; the strings default to empty and the flags to false.
    /// </summary>
    internal readonly record struct TextGlyph(
        Rect Bounds,
        string Text = "",
        string Separator = "",
        bool Movable = false,
        bool Invisible = false);

    /// <summary>
    /// A reference record, unlike TextGlyph, so copies share the same Children array.
    /// </summary>
    internal record ImageTarget(
        int Index,
        Rect Bounds,
        int[]? Children = null,
        bool IsIllustration = false,
        Rect? ScanRegion = null,
        ImageFrame? Frame = null,
        bool LineShape = false);
}
