/*
 * Straightens a scanned page image in two phases. Detect shrinks the image to gray, finds an Otsu
 * threshold, then looks for a large bright region fully inside the frame and takes its four
 * extreme pixels as page corners; if none qualifies, it estimates a small text-line tilt instead.
 * Apply then takes that ScanCorrection and resamples the full-size image, through a perspective
 * map for corners or a plain rotation for tilt. It then brightens each area of the result by its
 * own gain. Corners are normalized to 0..1 throughout, so one correction found on the reduced copy
 * fits the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro
{
    /// <summary>Quattro angoli normalizzati del contorno del foglio (da 0 a 1, orario).</summary>
    internal readonly record struct ScanCorners(Point TopLeft, Point TopRight, Point BottomRight, Point BottomLeft)
    {
        /// <summary>
        /// Corners covering the whole image; Apply falls back to these when the correction has
        /// none, and the resulting perspective map is the identity.
        /// </summary>
        internal static ScanCorners Full { get; } =
            new ScanCorners(new Point(0, 0), new Point(1, 0), new Point(1, 1), new Point(0, 1));

        /// <summary>
        /// Any index other than 0, 1 or 2 yields BottomLeft, so callers cycling with % 4 always
        /// land on a corner.
        /// </summary>
        internal Point this[int index] => index switch
        {
            0 => TopLeft,
            1 => TopRight,
            2 => BottomRight,
            _ => BottomLeft
        };

        /// <summary>
        /// Returns a copy with one corner replaced, using the same index order as the indexer; the
        /// original value is unchanged.
        /// </summary>
        internal ScanCorners Move(int index, Point point) => index switch
        {
            0 => this with { TopLeft = point },
            1 => this with { TopRight = point },
            2 => this with { BottomRight = point },
            _ => this with { BottomLeft = point }
        };

        internal bool IsValid
        {
            get
            {
                // Each pass checks one corner's range and the turn made at the following corner,
                // so all four turns are covered once.
                for (int i = 0; i < 4; i++)
                {
                    var p = this[i];
                    if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || p.X < 0 || p.X > 1 || p.Y < 0 || p.Y > 1)
                        return false;
                    // In image coordinates with y pointing down, a positive cross product means a
                    // clockwise turn; for Full each turn gives 1. Requiring at least 0.006 rejects
                    // concave, self-crossing, counter-clockwise or nearly collapsed shapes.
                    if (Vector.CrossProduct(this[(i + 1) % 4] - p, this[(i + 2) % 4] - this[(i + 1) % 4]) < 0.006)
                        return false;
                }
                return true;
            }
        }
    }

    internal readonly record struct ScanCorrection(ScanCorners? Corners, double Tilt)
    {
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is true when corners exist and differ from
        /// Full, or when the tilt is at least 0.2 degrees in either direction.
        /// </summary>
        internal bool ChangesGeometry => Corners is { } corners && corners != ScanCorners.Full || Math.Abs(Tilt) >= 0.2;
    }

    internal static class ScanRestoration
    {
        /// <summary>
        /// Cerca il contorno del documento leggendo i toni di grigio: la macchia chiara collegata più ampia,
        /// con una soglia calcolata (Otsu), da cui si ricava il quadrilatero. Se non si trova il foglio,
        /// si stima l’inclinazione delle righe di testo.
        /// </summary>
        internal static ScanCorrection Detect(BitmapSource image, CancellationToken cancellation)
        {
            const int maximum = 650;
            // Only shrinks: a 2600×1300 image gets scale 0.25 and becomes 650×325, while a 500×400
            // image is used as is.
            double scale = Math.Min(1, maximum / (double)Math.Max(image.PixelWidth, image.PixelHeight));
            var small = new FormatConvertedBitmap(scale < 1
                    ? new TransformedBitmap(image, new ScaleTransform(scale, scale))
                    : image,
                PixelFormats.Gray8, null, 0);
            int width = small.PixelWidth;
            int height = small.PixelHeight;
            byte[] gray = new byte[width * height];
            // Gray8 uses one byte per pixel, so the stride equals the width.
            small.CopyPixels(gray, width, 0);

            // The default correction has no corners and zero tilt.
            if (width < 25 || height < 25)
                return default;

            int cutoff = Threshold(gray);
            var paper = FindPaper(gray, width, height, cutoff, cancellation);
            // Tilt is only estimated when no paper outline was found; a found outline always
            // carries tilt 0.
            return paper is { } corners
                ? new ScanCorrection(corners, 0)
                : new ScanCorrection(null, DetectTilt(gray, width, height, cutoff, cancellation));
        }

        /// <summary>
        /// Otsu's method returns the gray level i that best splits pixels into values ≤ i and
        /// values &gt; i, by maximizing between-class variance.
        /// </summary>
        private static int Threshold(byte[] gray)
        {
            int[] histogram = new int[256];
            double total = 0;
            foreach (byte value in gray)
            {
                histogram[value]++;
                total += value;
            }

            // 127 is returned unchanged when no split ever has both classes non-empty, such as an
            // image of a single gray value.
            int background = 0, threshold = 127;
            double bestBetweenClassVariance = 0, backgroundTotal = 0;
            // Stopping at 254 keeps the upper class from ever being empty by construction, since
            // 255 would put every pixel in the lower class.
            for (int i = 0; i < 255; i++)
            {
                background += histogram[i];
                backgroundTotal += histogram[i] * i;
                int foreground = gray.Length - background;
                if (background == 0 || foreground == 0)
                    continue;
                double difference = backgroundTotal / background - (total - backgroundTotal) / foreground;
                // The product of the two class counts and the squared difference of their means,
                // left without dividing by the pixel count because only the ordering of variances
                // matters.
                double variance = (double)background * foreground * difference * difference;
                if (variance > bestBetweenClassVariance)
                {
                    bestBetweenClassVariance = variance;
                    threshold = i;
                }
            }
            return threshold;
        }

        /// <summary>
        /// Breadth-first flood fill over pixels brighter than a threshold, with four-way
        /// neighbours. For each region it keeps the pixels that are extreme along x+y and x−y as
        /// corner guesses. The largest accepted quadrilateral across all regions and thresholds
        /// wins.
        /// </summary>
        private static ScanCorners? FindPaper(byte[] gray, int width, int height, int cutoff,
            CancellationToken cancellation)
        {
            var visited = new bool[gray.Length];
            var queue = new int[gray.Length];
            // Divides by width−1 and height−1 so the last pixel column and row map to exactly 1;
            // Detect guarantees both exceed 24.
            Point ToPoint(int cell) => new Point((cell % width) / (double)(width - 1), (cell / width) / (double)(height - 1));

            // A region must hold at least 19% of all pixels to be considered.
            int minimumSize = (int)(gray.Length * 0.19);
            double bestAreaRatio = 0;
            ScanCorners? result = null;
            // Three thresholds around the Otsu value, deduplicated. For cutoff 150 these are 150,
            // 128 and 165; for cutoff 10 they are 10 and 15 twice, which collapses to two.
            foreach (int threshold in new[] { cutoff, Math.Max(15, cutoff - 22), Math.Min(240, cutoff + 15) }.Distinct())
            {
                // visited must be reset for each threshold, or regions found at the previous level
                // would be skipped.
                Array.Clear(visited);
                for (int start = 0; start < gray.Length; start++)
                {
                    // Cancellation is checked once per image row of start positions.
                    if (start % width == 0)
                        cancellation.ThrowIfCancellationRequested();
                    if (visited[start] || gray[start] <= threshold)
                        continue;

                    visited[start] = true;
                    int tail = 1;
                    // Marks a pixel as it is queued, so no pixel is queued twice and the shared
                    // queue array, sized to the pixel count, cannot overflow.
                    void Add(int index)
                    {
                        if (!visited[index] && gray[index] > threshold)
                        {
                            visited[index] = true;
                            queue[tail++] = index;
                        }
                    }
                    queue[0] = start;
                    int topLeft = start, topRight = start, bottomRight = start, bottomLeft = start;
                    int minimumSum = int.MaxValue, maximumSum = int.MinValue;
                    int minimumDifference = int.MaxValue, maximumDifference = int.MinValue;
                    bool touchesEdge = false;

                    for (int head = 0; head < tail; head++)
                    {
                        int cell = queue[head];
                        int y = cell / width, x = cell % width;
                        // Top-left has the smallest x+y and bottom-right the largest, while
                        // top-right has the largest x−y and bottom-left the smallest.
                        int sum = x + y, difference = x - y;
                        if (sum < minimumSum)
                        {
                            minimumSum = sum;
                            topLeft = cell;
                        }
                        if (sum > maximumSum)
                        {
                            maximumSum = sum;
                            bottomRight = cell;
                        }
                        if (difference > maximumDifference)
                        {
                            maximumDifference = difference;
                            topRight = cell;
                        }
                        if (difference < minimumDifference)
                        {
                            minimumDifference = difference;
                            bottomLeft = cell;
                        }
                        touchesEdge |= x == 0 || y == 0 || x == width - 1 || y == height - 1;
                        if (x > 0) Add(cell - 1); if (x + 1 < width) Add(cell + 1);
                        if (y > 0) Add(cell - width); if (y + 1 < height) Add(cell + width);
                    }

                    // A region touching the border is rejected, so the page must sit wholly inside
                    // the frame against a darker surround.
                    if (touchesEdge || tail < minimumSize)
                        continue;
                    var candidate = new ScanCorners(ToPoint(topLeft), ToPoint(topRight), ToPoint(bottomRight), ToPoint(bottomLeft));
                    if (!candidate.IsValid)
                        continue;
                    // Half the absolute cross product of the diagonals gives the area of a convex
                    // quadrilateral. In normalized units this is the fraction of the image
                    // covered.
                    double quadrilateralArea = Math.Abs(Vector.CrossProduct(
                        candidate.BottomRight - candidate.TopLeft,
                        candidate.BottomLeft - candidate.TopRight)) * 0.5;
                    // Cover must lie between 25% and 97% of the image. The region must fill at
                    // least 53% of the quadrilateral, which rules out thin diagonal shapes whose
                    // extremes span a large area. It must also beat the best area so far.
                    if (quadrilateralArea < 0.25 || quadrilateralArea > 0.97 || tail < quadrilateralArea * gray.Length * 0.53 ||
                        quadrilateralArea <= bestAreaRatio)
                        continue;
                    double horizontal = ((candidate.TopRight - candidate.TopLeft).Length +
                                         (candidate.BottomRight - candidate.BottomLeft).Length) / 2;
                    double vertical = ((candidate.BottomRight - candidate.TopRight).Length +
                                       (candidate.BottomLeft - candidate.TopLeft).Length) / 2;
                    // Average opposite side lengths must each reach 40% of the image extent.
                    if (horizontal < 0.4 || vertical < 0.4)
                        continue;
                    bestAreaRatio = quadrilateralArea;
                    result = candidate;
                }
            }
            return result;
        }

        /// <summary>
        /// Estimates the skew of text lines from a projection profile of dark pixels. It returns an
        /// angle in half-degree steps, or 0 when no angle is clearly better than none.
        /// </summary>
        private static double DetectTilt(byte[] gray, int width, int height, int cutoff, CancellationToken cancellation)
        {
            var marks = new List<Point>();
            // Samples every second pixel in the central 80% of each axis and stores offsets from
            // the image centre.
            for (int y = height / 10; y < height * 9 / 10; y += 2)
                for (int x = width / 10; x < width * 9 / 10; x += 2)
                    if (gray[y * width + x] <= Math.Min(160, cutoff))
                        marks.Add(new Point(x - width * 0.5, y - height * 0.5));
            // Too few marks give no reliable profile, and too many suggest dark areas rather than
            // text; 0 means no rotation.
            if (marks.Count < 200 || marks.Count > gray.Length * 0.035)
                return 0;

            // Marks lie within 40% of each half-size from the centre, so rotated row offsets stay
            // well inside height+width bins once shifted by half the length.
            int[] rows = new int[height + width];
            double Score(double angle)
            {
                cancellation.ThrowIfCancellationRequested();
                Array.Clear(rows);
                double radians = angle * Math.PI / 180;
                double cos = Math.Cos(radians), sin = Math.Sin(radians);
                foreach (var point in marks)
                    rows[(int)Math.Round(point.Y * cos + point.X * sin) + rows.Length / 2]++;
                double result = 0;
                foreach (int value in rows)
                    result += (double)value * value;
                // The sum of squared bin counts grows when marks pile into few rows, as happens
                // when the angle matches the text lines.
                return result;
            }
            // Tries −6 to +6 degrees in 0.5 steps. The zero angle is scored once beforehand as the
            // baseline.
            double flat = Score(0), best = flat, bestAngle = 0;
            for (int halfDegrees = -12; halfDegrees <= 12; halfDegrees++)
            {
                if (halfDegrees == 0)
                    continue;
                double angle = halfDegrees / 2.0;
                double value = Score(angle);
                if (value > best)
                {
                    best = value;
                    bestAngle = angle;
                }
            }
            // Requires an 18% gain over the unrotated score. The strict < 6 test means ±6 is never
            // returned, so the largest result is ±5.5.
            return best > flat * 1.18 && Math.Abs(bestAngle) < 6 ? bestAngle : 0;
        }

        /// <summary>
        /// Resamples the whole image into a new frozen Bgr32 bitmap whose longest side is at most
        /// maxDimension, then equalizes its brightness.
        /// </summary>
        internal static BitmapSource Apply(BitmapSource image, ScanCorrection correction, int maxDimension,
            CancellationToken cancellation)
        {
            var source = new FormatConvertedBitmap(image, PixelFormats.Bgr32, null, 0);
            int width = source.PixelWidth, height = source.PixelHeight;
            // Le distanze tra angoli normalizzati si misurano in pixel della sorgente.
            double Distance(Point a, Point c) => new Vector((a.X - c.X) * width, (a.Y - c.Y) * height).Length;
            byte[] pixels = new byte[width * height * 4];
            source.CopyPixels(pixels, width * 4, 0);

            // Invalid corners raise an exception with a localized message, and no partial result
            // is produced.
            ScanCorners corners = correction.Corners ?? ScanCorners.Full;
            if (!corners.IsValid)
                throw new ArgumentException(UiText.Get("Sistema i quattro angoli seguendo il contorno del foglio."));

            var mapper = new Perspective(corners);
            // Output size comes from the average lengths of opposite sides in source pixels. With
            // Full corners this is exactly the source width and height.
            double sourceWidth = (Distance(corners.TopLeft, corners.TopRight) +
                                  Distance(corners.BottomLeft, corners.BottomRight)) * 0.5;
            double sourceHeight = (Distance(corners.TopLeft, corners.BottomLeft) +
                                   Distance(corners.TopRight, corners.BottomRight)) * 0.5;

            // Tilt is used only when no corners are given, so a correction never combines both.
            double angle = correction.Corners is null ? correction.Tilt * Math.PI / 180 : 0;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            // Bounding box of the page rotated by the tilt, so rotated corners are not cut off.
            double boundsWidth = sourceWidth * Math.Abs(cos) + sourceHeight * Math.Abs(sin);
            double boundsHeight = sourceWidth * Math.Abs(sin) + sourceHeight * Math.Abs(cos);
            // Never enlarges: with maxDimension 1000 and bounds 2000×1500 the scale is 0.5, giving
            // 1000×750.
            double scale = Math.Min(1, maxDimension / Math.Max(boundsWidth, boundsHeight));
            // At least 2 pixels per side, because u and v divide by outputWidth−1 and
            // outputHeight−1.
            int outputWidth = Math.Max(2, (int)Math.Round(boundsWidth * scale));
            int outputHeight = Math.Max(2, (int)Math.Round(boundsHeight * scale));
            byte[] result = new byte[outputWidth * outputHeight * 4];

            for (int row = 0; row < outputHeight; row++)
            {
                cancellation.ThrowIfCancellationRequested();
                double v = row / (double)(outputHeight - 1);
                for (int column = 0; column < outputWidth; column++)
                {
                    double u = column / (double)(outputWidth - 1);
                    Point sample;
                    if (angle == 0)
                    {
                        sample = mapper.Map(u, v);
                    }
                    else
                    {
                        // Centres the output pixel in bounding-box units, rotates it by the tilt,
                        // and renormalizes by the source size. Points falling outside the page
                        // become white in CopyInterpolated.
                        double x = (u - 0.5) * boundsWidth, y = (v - 0.5) * boundsHeight;
                        sample = new Point((x * cos + y * sin) / sourceWidth + 0.5,
                                           (-x * sin + y * cos) / sourceHeight + 0.5);
                    }
                    CopyInterpolated(pixels, width, height, sample, result, (row * outputWidth + column) * 4);
                }
            }

            // Tones are adjusted after all geometry is resampled, so the gains are measured on the
            // final page.
            ImproveTones(result, outputWidth, outputHeight, cancellation);
            var corrected = BitmapSource.Create(outputWidth, outputHeight, 96, 96, PixelFormats.Bgr32,
                null, result, outputWidth * 4);
            // Freezing makes the bitmap read-only and usable from other threads, which matters
            // because the method accepts a cancellation token.
            corrected.Freeze();
            return corrected;
        }

        /// <summary>
        /// Projective map from the unit square to the four corners. Map(0,0) gives TopLeft,
        /// Map(1,0) gives TopRight and Map(0,1) gives BottomLeft.
        /// </summary>
        private readonly struct Perspective
        {
            private readonly Point origin, uVector, vVector;
            private readonly double g, h;

            internal Perspective(ScanCorners points)
            {
                Point a = points.TopLeft, b = points.TopRight, c = points.BottomRight, d = points.BottomLeft;
                // g and h measure how far the quadrilateral is from a parallelogram. For a
                // parallelogram, difference is zero, so both are 0 and the map becomes affine.
                Vector ux = b - c, vx = d - c, difference = a - b + (c - d);
                double denominator = Vector.CrossProduct(ux, vx);
                g = Vector.CrossProduct(difference, vx) / denominator;
                h = Vector.CrossProduct(ux, difference) / denominator;
                origin = a;
                // Scaled by (1+g) and (1+h) so that, after the division in Map, the edges end
                // exactly on TopRight and BottomLeft.
                uVector = new Point(b.X * (1 + g) - a.X, b.Y * (1 + g) - a.Y);
                vVector = new Point(d.X * (1 + h) - a.X, d.Y * (1 + h) - a.Y);
            }

            internal Point Map(double u, double v)
            {
                // The shared projective divisor; for Full corners it is always 1.
                double scale = 1 + g * u + h * v;
                return new Point((origin.X + uVector.X * u + vVector.X * v) / scale,
                                 (origin.Y + uVector.Y * u + vVector.Y * v) / scale);
            }
        }

        /// <summary>
        /// Bilinear sampling of the four nearest source pixels at a normalized position, writing
        /// blue, green and red at offset; the fourth byte is left untouched.
        /// </summary>
        private static void CopyInterpolated(byte[] source, int width, int height, Point sample,
            byte[] result, int offset)
        {
            // Positions outside the image become white.
            if (sample.X < 0 || sample.X > 1 || sample.Y < 0 || sample.Y > 1)
            {
                result[offset] = result[offset + 1] = result[offset + 2] = 255;
                return;
            }
            double px = sample.X * (width - 1);
            double py = sample.Y * (height - 1);
            int x0 = (int)px, y0 = (int)py;
            // Clamped so a sample at exactly 1 reuses the last column or row.
            int x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
            double tx = px - x0, ty = py - y0;
            int o00 = (y0 * width + x0) * 4, o10 = (y0 * width + x1) * 4;
            int o01 = (y1 * width + x0) * 4, o11 = (y1 * width + x1) * 4;
            for (int channel = 0; channel < 3; channel++)
            {
                double value = (source[o00 + channel] * (1 - tx) + source[o10 + channel] * tx) * (1 - ty) +
                               (source[o01 + channel] * (1 - tx) + source[o11 + channel] * tx) * ty;
                result[offset + channel] = (byte)Math.Clamp((int)Math.Round(value), 0, 255);
            }
        }

        /// <summary>
        /// Evens out uneven lighting. Each cell of an up-to-8×8 grid gets a gain that lifts its
        /// bright tone toward white, and the gains are blended smoothly between cell centres before
        /// contrast is stretched.
        /// </summary>
        private static void ImproveTones(byte[] pixels, int width, int height, CancellationToken cancellation)
        {
            const int divisions = 8;
            // Smaller images use fewer cells, so every cell spans at least one row and column.
            int columns = Math.Min(divisions, width), rows = Math.Min(divisions, height);
            double[,] scales = new double[rows, columns];
            var histogram = new int[256];
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    Array.Clear(histogram);
                    int count = 0;
                    // Every third pixel in both directions is sampled; each cell still gets at
                    // least one sample.
                    for (int y = row * height / rows; y < (row + 1) * height / rows; y += 3)
                        for (int x = column * width / columns; x < (column + 1) * width / columns; x += 3)
                        {
                            int offset = (y * width + x) * 4;
                            // Integer luminance with weights summing to 256, so >> 8 keeps it
                            // within 0..255.
                            int gray = (77 * pixels[offset + 2] + 150 * pixels[offset + 1] + 29 * pixels[offset]) >> 8;
                            histogram[gray]++; count++;
                        }
                    // brightTone ends at the 88th-percentile luminance of the cell.
                    int brightTone = 0, seen = 0;
                    while (brightTone < 255 && (seen += histogram[brightTone]) < count * 0.88) brightTone++;
                    // Gain lifts that tone to 249: a tone of 166 gives 1.5. Gains never darken and
                    // never exceed 2.5. Max(…, 1) avoids dividing by zero for an all-black cell.
                    scales[row, column] = Math.Clamp(249.0 / Math.Max(brightTone, 1), 1, 2.5);
                }
            }
            for (int y = 0; y < height; y++)
            {
                cancellation.ThrowIfCancellationRequested();
                // Maps the pixel to grid coordinates whose integer values fall on cell centres,
                // clamped so border pixels take the edge cell's gain.
                double gridY = Math.Clamp((y + 0.5) * rows / height - 0.5, 0, rows - 1);
                int top = (int)gridY, bottom = Math.Min(top + 1, rows - 1);
                for (int x = 0; x < width; x++)
                {
                    double gridX = Math.Clamp((x + 0.5) * columns / width - 0.5, 0, columns - 1);
                    int left = (int)gridX, right = Math.Min(left + 1, columns - 1);
                    // Bilinear blend of the four surrounding cell gains avoids visible steps at
                    // cell borders.
                    double scale = Lerp(Lerp(scales[top, left], scales[top, right], gridX - left),
                                        Lerp(scales[bottom, left], scales[bottom, right], gridX - left), gridY - top);
                    int offset = (y * width + x) * 4;
                    // After the gain, 15 is subtracted and the result stretched, so 15 becomes 0
                    // and 248 becomes 255, with values beyond clamped.
                    for (int channel = 0; channel < 3; channel++)
                        pixels[offset + channel] = (byte)Math.Clamp((int)Math.Round((pixels[offset + channel] * scale - 15) * 1.094420600858369), 0, 255);
                }
            }
        }

        /// <summary>
        /// Linear interpolation: t = 0 gives a and t = 1 gives b.
        /// </summary>
        private static double Lerp(double a, double b, double t) => a + (b - a) * t;
    }
}
