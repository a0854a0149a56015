/*
 * Holds print-side and scan-side helpers of the PDF engine: a print source that opens a document
 * once and opens a page again for each call, the records that carry inline text layout, and a
 * pixel buffer for scanned bitmaps. Every PrintSource member, including construction and disposal,
 * runs under the shared Gate lock, so its native calls are serialized with any other code that
 * takes the same lock. Each page handle is created and disposed within one call, inside the lock.
 * ScanPixels copies a bitmap once into a 32-bit byte buffer.
 */
using CydeVan;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

internal static partial class PdfEngine
{
    private sealed partial record ScanContent
    {
        /// <summary>
        /// Lets a ScanContent be split into its four parts by tuple-style deconstruction. The
        /// arrays are handed out by reference, not copied.
        /// </summary>
        public void Deconstruct(out ScanSource Source,
            out ImageRecognition.TextLine[][] Paragraphs, out RecognizedTable[] Tables,
            out Rect[] Figures)
        {
            Source = this.Source;
            Paragraphs = this.Paragraphs;
            Tables = this.Tables;
            Figures = this.Figures;
        }
    }

    /// <summary>Document geometry for print handoff, without rendering page raster.</summary>
    internal sealed class PrintSource : IDisposable
    {
        /// <summary>
        /// Opened in the constructor, owned by this instance and released only in Dispose. Every
        /// use happens under Gate.
        /// </summary>
        private readonly Document document;

        internal PrintSource(string path, string? password = null)
        {
            lock (Gate)
                document = new Document(path, password);
        }

        internal bool HasForms
        {
            get
            {
                // In the Pdfium API a form type of zero means the document has no interactive
                // form, so any other value counts as having forms.
                lock (Gate)
                    return Pdfium.FPDF_GetFormType(document.Handle) != 0;
            }
        }

        internal Size Dimensions(int index)
        {
            lock (Gate)
            {
                // The page exists only for this call and is disposed before the lock is released.
                using var page = new Page(document, index);
                return ReadPageSize(page);
            }
        }

        internal void RenderToDevice(int index, nint dc, int x, int y,
            int width, int height, bool grayscale = false)
        {
            lock (Gate)
            {
                using var page = new Page(document, index);
                // Annotations in print mode, optionally grayscale.
                Require(FPDF_RenderPage(dc, page.Handle, x, y, width, height, 0,
                    2049 | (grayscale ? 8 : 0)));
            }
        }

        internal PageImage Render(int index, PdfPrintLayout layout,
            PdfPrintScale scaling)
        {
            lock (Gate)
            {
                using var page = new Page(document, index);
                var size = ReadPageSize(page);
                // The page size is in points, and the placed area comes back in 96-per-inch units
                // for the chosen scaling.
                var area = layout.Place(size, scaling);
                // The area is in 96-per-inch units and the page size in points, so 300 / 96 = 3.125
                // gives 300 dpi; e.g. a 612-point page placed 816 wide gives zoom 4.17.
                double zoom = 3.125 * area.Width / size.Width;
                return RenderPage(document, page, zoom, 5000, "", true);
            }
        }

        public void Dispose()
        {
            lock (Gate)
                document.Dispose();
        }
    }

    private sealed record ScanLayers(nint[] Images, nint[] HiddenText);

    internal sealed record InlineFont(string Family, double Points, byte R, byte G, byte B,
        bool Bold, bool Italic);

    internal sealed record InlineRun(string Text, InlineFont Font);

    internal sealed record InlineParagraph(InlineRun[] Runs, BoxAlignment Alignment,
        double Gap = 0, double Leading = 0, bool PreserveLeading = false);

    internal sealed record InlinePiece(InlineRun Run, double Width);

    internal sealed record InlineRow(InlinePiece[] Pieces, double Height, double Baseline,
        double Before, double Indent, BoxAlignment Alignment, int Paragraph)
    {
        /// <summary>
        /// Joins the run texts in order with no separator.
        /// </summary>
        internal string Text => string.Concat(Pieces.Select(piece => piece.Run.Text));

        /// <summary>
        /// Vertical space this row takes, including the gap before it. For example, Height 14 and
        /// Before 6 gives 20.
        /// </summary>
        internal double Advance => Height + Before;
    }

    private sealed partial class ScanPixels
    {
        private readonly int width;
        private readonly int height;
        private readonly int stride;
        private readonly byte[] pixels;

        internal ScanPixels(BitmapSource source)
        {
            // Converting every input to Bgr32 first gives all source formats the same 4-byte pixel
            // layout, so the stride and buffer size below hold for any bitmap.
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgr32, null, 0);
            width = converted.PixelWidth;
            height = converted.PixelHeight;
            // 32-bit formats are packed, so `width * 4` is the row stride.
            stride = checked(width * 4);
            // Checked arithmetic throws OverflowException for an oversized image instead of
            // wrapping to a small buffer.
            pixels = new byte[checked(stride * height)];
            converted.CopyPixels(pixels, stride, 0);
        }

        /// <summary>
        /// Passes this bitmap's own width and height to the static overload.
        /// </summary>
        internal Int32Rect PixelBounds(Rect area, int padding) =>
            PixelBounds(width, height, area, padding);
    }
}
