using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

internal static partial class OfficeExports
{
    private sealed class ScanMarker
    {
        private Rect frame;

        private readonly int width;

        private readonly int height;

        private readonly Lazy<byte[]> pixels;

        public ScanMarker(BitmapSource bitmap, Rect parent)
        {
            frame = parent;
            width = bitmap.PixelWidth;
            height = bitmap.PixelHeight;
            // The pixel copy is deferred until a colour is first asked for, so markers that are
            // never queried do not convert the bitmap.
            pixels = new Lazy<byte[]>(delegate
            {
                FormatConvertedBitmap converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0.0);
                // checked makes an oversized bitmap throw instead of allocating a wrapped length.
                byte[] buffer = new byte[checked(converted.PixelWidth * converted.PixelHeight * 4)];
                converted.CopyPixels(buffer, converted.PixelWidth * 4, 0);
                return buffer;
            });
        }

        internal Color? ColorAt(Rect area)
        {
            // Areas reaching outside the scanned frame are rejected, so sampling always maps
            // inside the bitmap.
            if (!frame.Contains(area))
            {
                return null;
            }

            List<Color> samples = new List<Color>(48);
            // Samples a 6 by 8 grid at interior fractions (i/7, j/9), never on the rectangle
            // edges, giving at most 48 points.
            for (int i = 1; i <= 6; i++)
            {
                for (int j = 1; j <= 8; j++)
                {
                    // Maps the page-relative point into pixel space of the frame; the clamp keeps
                    // rounding at the far edge inside the image.
                    int x = Math.Clamp((int)((area.X + area.Width * j / 9.0 - frame.X) * width / frame.Width), 0, width - 1);
                    int offset = (Math.Clamp((int)((area.Y + area.Height * i / 7.0 - frame.Y) * height / frame.Height), 0, height - 1) * width + x) * 4;
                    byte blue = pixels.Value[offset];
                    byte green = pixels.Value[offset + 1];
                    byte red = pixels.Value[offset + 2];
                    // A sample counts only when it is bright (top channel at least 190), saturated
                    // (channel spread at least 37) and light by the weighted sum 3R+6G+B of at
                    // least 1370, so black text, grey paper and white background are skipped.
                    if (Math.Max(red, Math.Max(green, blue)) >= 190 && Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue)) >= 37 && (3 * red + 6 * green + blue >= 1370))
                    {
                        samples.Add(Color.FromRgb(red, green, blue));
                    }
                }
            }

            // Fewer than 21 coloured samples out of 48 means the area is not mostly highlighted.
            if (samples.Count < 21)
            {
                return null;
            }

            // Picks the sample two thirds of the way up by brightness sum; with 30 samples that is
            // the one at position 20, leaning towards the lighter fill rather than glyph edges.
            Color typical = samples.OrderBy((Color color) => color.R + color.G + color.B).ElementAt(samples.Count * 2 / 3);
            // At least 21 of the samples must lie within a summed channel distance of 68 from the
            // chosen colour, so mixed or noisy areas yield no highlight.
            if (samples.Count((Color color) => Math.Abs(color.R - typical.R) + Math.Abs(color.G - typical.G) + Math.Abs(color.B - typical.B) <= 68) < 21)
            {
                return null;
            }

            return typical;
        }
    }
}
