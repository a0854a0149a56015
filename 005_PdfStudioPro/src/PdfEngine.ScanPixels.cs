/*
 * Analyses and edits a page image held as a 32-bit BGR byte buffer. It estimates ink and paper
 * colors by sampling pixels, finds picture-like regions on a coarse tile grid, paints regions over
 * with the surrounding paper color, and wraps the buffer as a frozen bitmap. Rectangles arrive
 * normalized to 0..1 of the page and are converted to pixel rectangles by PixelBounds. Brightness
 * uses a 0..2550 scale, which all thresholds below share. PaperTone samples a ring just outside a
 * rectangle, and ReadInk, FindIllustrations and Clear compare against it or paint with it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using CydeVan.Fonts.TrueType;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;

namespace PdfStudioPro;

internal static partial class PdfEngine
{
    private sealed partial class ScanPixels
    {
        internal static Int32Rect PixelBounds(int width, int height, Rect area, int padding)
        {
            // Leading edges are floored and trailing edges ceiled so partly covered pixels count,
            // then clamped so the box is never empty or outside the image; for example width 200,
            // Left .1, Right .3, padding 2 gives left 18, right 62, width 44.
            var left = Math.Clamp((int)Math.Floor(area.Left * width) - padding, 0, width - 1);
            var top = Math.Clamp((int)Math.Floor(area.Top * height) - padding, 0, height - 1);
            var right = Math.Clamp((int)Math.Ceiling(area.Right * width) + padding, left + 1, width);
            var bottom = Math.Clamp((int)Math.Ceiling(area.Bottom * height) + padding, top + 1, height);
            return new(left, top, right - left, bottom - top);
        }
        internal Color ReadInk(Rect region)
        {
            var b = PixelBounds(region, 0);
            var paper = PaperTone(b);
            var samples = new List<Color>();
            // Samples a grid of about 14 rows by 30 columns, with the step never below 1 for small
            // regions.
            for (var y = b.Y; y < b.Y + b.Height; y += Math.Max(1, b.Height / 14))
            for (var x = b.X; x < b.X + b.Width; x += Math.Max(1, b.Width / 30)) samples.Add(Read(x, y));
            // Takes the sample ranked at one twenty-fourth of the list by contrast with the paper
            // rather than the most extreme one, so a few stray pixels cannot decide the color;
            // with 420 samples that is index 17.
            var strongest = samples.OrderByDescending(pixel => Math.Abs(Brightness(paper) - Brightness(pixel))).ElementAt(samples.Count / 24);
            // Contrast under 350 means no usable ink, so dark paper (brightness at most 1275) gets
            // white and light paper gets black.
            return Math.Abs(Brightness(paper) - Brightness(strongest)) >= 350 ? strongest : Brightness(paper) <= 1275 ? Colors.White : Colors.Black;
        }
        /// <summary>
        /// Runs lazily as an iterator, so nothing is scanned until enumeration starts; cancellation
        /// is checked once per tile row and once per candidate region.
        /// </summary>
        internal IEnumerable<Rect> FindIllustrations(Rect[] excluded, CancellationToken cancellation)
        {
            // Tiles are about 24 pixels wide, but each axis keeps between 6 and 85 tiles.
            var tilesAcross = Math.Clamp(width / 24, 6, 85);
            var tilesDown = Math.Clamp(height / 24, 6, 85);
            var active = new bool[tilesDown, tilesAcross];
            var paper = Brightness(PaperTone(new(0, 0, width, height)));
            for (var tileY = 0; tileY < tilesDown; tileY++)
            {
                cancellation.ThrowIfCancellationRequested();
                for (var tileX = 0; tileX < tilesAcross; tileX++)
                {
                    var tile = new Rect((double)tileX / tilesAcross, (double)tileY / tilesDown, 1.0 / tilesAcross, 1.0 / tilesDown);
                    // Tiles touching an excluded rectangle stay inactive, so they cannot join a
                    // region.
                    if (excluded.Any(tile.IntersectsWith)) continue;
                    var bounds = PixelBounds(tile, 0);
                    var markedSamples = 0;
                    var darkest = 2550;
                    var brightest = 0;
                    // Probes 16 points at the interior fifths of the tile, away from its edges.
                    for (var yi = 1; yi <= 4; yi++) for (var xi = 1; xi <= 4; xi++)
                    {
                        var x = bounds.X + bounds.Width * xi / 5;
                        var y = bounds.Y + bounds.Height * yi / 5;
                        var p = Read(x, y);
                        var luma = Brightness(p);
                        // A sample is marked when it is colorful (channel spread over 33) or far
                        // from the paper brightness (difference over 550).
                        if (Math.Max(p.R, Math.Max(p.G, p.B)) - Math.Min(p.R, Math.Min(p.G, p.B)) > 33 || Math.Abs(luma - paper) > 550) markedSamples++;
                        darkest = Math.Min(darkest, luma);
                        brightest = Math.Max(brightest, luma);
                    }
                    // Needs at least 7 of 16 marked samples and either a brightness range over 330
                    // or 13 or more marked samples, so flat tinted areas must be densely covered.
                    active[tileY, tileX] = markedSamples >= 7 && (brightest - darkest > 330 || markedSamples >= 13);
                }
            }
            for (var start_y = 0; start_y < tilesDown; start_y++) for (var start_x = 0; start_x < tilesAcross; start_x++)
            {
                if (!active[start_y, start_x]) continue;
                cancellation.ThrowIfCancellationRequested();
                var queue = new Queue<(int X, int Y)>();
                var count = 0;
                int minX = start_x, maxX = start_x, minY = start_y, maxY = start_y;
                // Clearing the flag on enqueue puts each tile in one region only, and the outer
                // loop then skips it.
                void Add(int x, int y) { if (x >= 0 && x < tilesAcross && y >= 0 && y < tilesDown && active[y, x]) { active[y, x] = false; queue.Enqueue((x, y)); } }
                Add(start_x, start_y);
                while (queue.TryDequeue(out var tile))
                {
                    count++;
                    minX = Math.Min(minX, tile.X); maxX = Math.Max(maxX, tile.X); minY = Math.Min(minY, tile.Y); maxY = Math.Max(maxY, tile.Y);
                    Add(tile.X - 1, tile.Y); Add(tile.X + 1, tile.Y); Add(tile.X, tile.Y - 1); Add(tile.X, tile.Y + 1);
                }
                var area = new Rect((double)minX / tilesAcross, (double)minY / tilesDown, (double)(maxX - minX + 1) / tilesAcross, (double)(maxY - minY + 1) / tilesDown);
                // Rejects components with fewer than 8 tiles, narrower or shorter than 3.2% of the
                // page, covering 72% or more of it, or filling under 40% of their tile box (a 5 by
                // 4 box needs 8 tiles); it also rejects any that overlap an excluded rectangle by
                // more than a negligible area.
                if (count < 8 || area.Width < .032 || area.Height < .032 || area.Width * area.Height >= .72 || count < (maxX - minX + 1) * (maxY - minY + 1) * .4 || excluded.Any(region => { var overlap = Rect.Intersect(area, region); return !overlap.IsEmpty && overlap.Width * overlap.Height > 1e-06; })) continue;
                yield return area;
            }
        }
        private Color PaperTone(Int32Rect area)
        {
            var samples = new List<Color>();
            for (var x = area.X; x < area.X + area.Width; x += Math.Max(1, area.Width / 28))
            {
                samples.Add(Read(x, Math.Max(0, area.Y - 2)));
                // Reads two rows beyond the area's last row, clamped to the image like the other
                // ring samples.
                samples.Add(Read(x, Math.Min(height - 1, area.Y + area.Height + 1)));
            }
            for (var y = area.Y; y < area.Y + area.Height; y += Math.Max(1, area.Height / 10))
            {
                samples.Add(Read(Math.Max(0, area.X - 2), y));
                samples.Add(Read(Math.Min(width - 1, area.X + area.Width + 1), y));
            }
            // Picks the 75th-percentile brightness, so lighter ring pixels win and ink crossing
            // the ring is outvoted.
            return samples.OrderBy(Brightness).ElementAt(samples.Count * 3 / 4);
        }
        internal void Clear(Rect region, int padding = 2)
        {
            var bounds = PixelBounds(region, padding);
            // Paper is sampled before painting, from just outside the padded box.
            var paper = PaperTone(bounds);
            for (var y = bounds.Y; y < bounds.Y + bounds.Height; y++) for (var x = bounds.X; x < bounds.X + bounds.Width; x++)
            {
                var offset = y * stride + x * 4;
                // Writes only the B, G and R bytes and leaves the fourth byte, which Bgr32
                // ignores.
                pixels[offset] = paper.B; pixels[offset + 1] = paper.G; pixels[offset + 2] = paper.R;
            }
        }
        internal BitmapSource ToBitmap()
        {
            var bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, pixels, stride);
            // Freezing makes the bitmap immutable, so it can be used from other threads.
            bitmap.Freeze();
            return bitmap;
        }

        private Color Read(int x, int y)
        {
            var offset = y * stride + x * 4;
            // Bytes are stored blue first, and rows advance by stride rather than width times 4.
            return Color.FromRgb(pixels[offset + 2], pixels[offset + 1], pixels[offset]);
        }
        /// <summary>
        /// Weights 3, 6 and 1 sum to 10, so results run from 0 to 2550, with green weighted most.
        /// </summary>
        private static int Brightness(Color color) => color.R * 3 + color.G * 6 + color.B;
    }
    /// <summary>Char-segmentation result: one spreadsheet cell's ink box + glyph color and style flags.</summary>
    internal readonly record struct SpreadsheetInk(Rect Area, uint Color, bool Bold, bool Italic);
    internal sealed record TableTarget(string Id, RecognizedTable Layout);
    /// <summary>One layout item's source-block indices plus its combined bounds (flow mapper atom).</summary>
    internal sealed record FlowItem(int[] Indices, Rect Bounds);

    /// <summary>One text tool's target plus the column and following blocks of its flow.</summary>
    internal sealed record TextFlow(TextTarget Style, Rect Column, FlowItem[] Following, bool FixedRegion = false, Rect? ResizeLimit = null);

    /// <summary>One paragraph with the lines it spans, so the editor preview can draw it full width across them.</summary>
    private sealed partial record FlowTextPage(Rect Area, string[] Lines, string EditableContent, InlineRow[] InlineRows = null, InlineParagraph[] InlineParagraphs = null);
}
