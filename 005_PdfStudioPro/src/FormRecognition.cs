/*
 * Finds fillable areas on a rendered page and returns them as Field records in fractional page
 * coordinates, which are turned into page units by multiplying by page.Width or page.Height.
 * Detect makes three passes in a fixed order. Runs of "_" glyphs become text fields labelled from
 * the text to their left. Outlined empty squares found with OpenCV contours become check boxes
 * labelled from the text to their right. When a PdfPage is given, empty rows of ruled tables
 * become one field per cell. A later pass skips any area whose center already lies inside an
 * earlier field, so earlier passes win overlaps, and LikelyForm then judges the finished list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using CydeVan;
using CydeVan.Content;
using OpenCvSharp;
using static PdfStudioPro.PdfEngine;
using System.Threading;
using Rect = System.Windows.Rect;
using Point = System.Windows.Point;

namespace PdfStudioPro
{
    internal static class FormRecognition
    {
        /// <summary>True when the areas registered during analysis are genuinely a form (so that a
        /// printed document with the odd tiny box is not proposed as a form).</summary>
        internal static bool LikelyForm(Field[] fields) =>
            fields.Count(field => !field.CheckBox) >= 5 ||
            fields.Length >= 4 && fields.Any(field => field.Slots > 0) && fields.Any(field => field.CheckBox) ||
            fields.Count(field => field.CheckBox) >= 5;

        /// <summary>
        /// Checks the token once per glyph here and once per contour in DetectCheckBoxes. Results
        /// are sorted into bands 4 units tall and then by left edge, and capped at 240. Example:
        /// tops at 100.4 and 101.6 units both round to band 25, so the left-hand field comes first.
        /// </summary>
        internal static Field[] Detect(PageImage page, TextGlyph[] glyphs, CancellationToken token, PdfPage pdf = null)
        {
            // Used for labels, the overlap tests and the table tests; marker characters are left
            // out so they never join a label.
            var text = glyphs.Where(glyph => !glyph.Invisible && glyph.Text is not ("_" or "|" or "│")).ToArray();
            var result = new List<Field>();
            // Holds the current run of consecutive marker glyphs in glyph order; Flush turns one
            // run into at most one field and empties the list.
            var markers = new List<TextGlyph>();
            void Flush()
            {
                if (markers.Count == 0) return;
                var rules = markers.Where(glyph => glyph.Text == "_").ToArray();
                var digits = markers.Where(glyph => glyph.Text != "_").ToArray();
                markers.Clear();
                // Needs at least three underscores. With 3 to 33 strokes and at least two
                // underscores per gap between them, slots is strokes minus one: 6 strokes and 10
                // underscores give 5 slots, while 6 strokes and 9 underscores give none.
                if (rules.Length < 3) return;
                // Slots separated by a vertical stroke: the row counts them from its drawing.
                var slots = digits.Length is >= 3 and <= 33 && rules.Length >= (digits.Length - 1) * 2
                    ? digits.Length - 1 : 0;
                // The flush covers the entire run; when there are slots, restrict the marker to the
                // strokes themselves.
                var bounds = rules.Select(glyph => glyph.Bounds).Aggregate(Rect.Union);
                // Rules narrower than 10 page units are dropped.
                if (bounds.Width * page.Width < 10) return;
                // The entry area is the strip just above the rule.
                var bottom = Math.Min(1, bounds.Bottom);
                if (slots > 0)
                {
                    // With slots, the field spans from the center of the first stroke to the
                    // center of the last.
                    bounds.X = Center(digits[0].Bounds).X;
                    bounds.Width = Center(digits[^1].Bounds).X - Center(digits[0].Bounds).X;
                }
                // The strip is 10.5 units tall and ends at the rule's bottom; it is clamped at 0,
                // and the next line keeps it inside the page horizontally.
                var top = Math.Max(0, bottom - 10.5 / page.Height);
                bounds = new Rect(Math.Max(0, bounds.Left), top, Math.Min(1 - bounds.Left, bounds.Width), bottom - top);
                // Skips degenerate strips and strips whose center already falls in an earlier
                // field.
                if (bounds.Width <= 0 || bounds.Height <= 0 || result.Any(field => field.Bounds.Contains(Center(bounds)))) return;
                var label = Label(bounds);
                if (label.Length == 0)
                {
                    // Without a label only a wide rule right below text or below another wide field counts.
                    var above = text.Where(glyph => bounds.Top - glyph.Bounds.Bottom is > 0 and < 0.031 &&
                                                    Math.Abs(glyph.Bounds.Left - bounds.Left) < 0.055).ToArray();
                    // An unlabelled rule must cover at least 0.54 of the page width and have
                    // either left-aligned text up to 0.031 above it or a wide field up to 0.026
                    // above it.
                    if (bounds.Width < 0.54 || above.Length == 0 && !result.Any(field =>
                            field.Bounds.Width > 0.54 && bounds.Top - field.Bounds.Bottom is > 0 and < 0.026)) return;
                    label = UiText.Get("Descrizione");
                }
                // Rules whose label starts with "Firma" or contains "Dichiarante" produce no
                // field.
                if (label.StartsWith("Firma", StringComparison.OrdinalIgnoreCase) ||
                    label.Contains("Dichiarante", StringComparison.OrdinalIgnoreCase)) return;
                result.Add(new Field(label, bounds, false, slots));
            }
            // Collects glyphs whose center lies within 5.2 units of the area's center line and
            // that sit wholly left of the area, or wholly right when after is set. It walks
            // outward from the area's edge: the nearest glyph may be up to 29 units away, each
            // later one 8, and at most 48 are taken. Example: a glyph 20 units away is kept, and a
            // following gap of 10 units stops the walk.
            string Label(Rect area, bool after = false)
            {
                var glyphs = text.Where(glyph => Math.Abs(Center(glyph.Bounds).Y - Center(area).Y) * page.Height <= 5.2 &&
                                                 (after ? glyph.Bounds.Left >= area.Right - 0.001 :
                                                          glyph.Bounds.Right <= area.Left + 0.001)).OrderBy(glyph => glyph.Bounds.Left).ToArray();
                var scanned = after ? glyphs.AsEnumerable() : glyphs.Reverse();
                var selected = new List<TextGlyph>();
                var cursor = after ? area.Right : area.Left;
                foreach (var glyph in scanned)
                {
                    var gap = (after ? glyph.Bounds.Left - cursor : cursor - glyph.Bounds.Right) * page.Width;
                    if (gap > (selected.Count == 0 ? 29 : 8)) break;
                    if (selected.Count >= 48) break;
                    selected.Add(glyph);
                    cursor = after ? glyph.Bounds.Right : glyph.Bounds.Left;
                }
                // Glyphs are put back in reading order and joined, with a space wherever the glyph
                // carries a separator or the gap exceeds 1.8 units.
                var ordered = selected.OrderBy(glyph => glyph.Bounds.Left).ToArray();
                var raw = new System.Text.StringBuilder();
                for (var index = 0; index < ordered.Length; index++)
                {
                    if (index > 0 && (ordered[index].Separator.Length > 0 ||
                                      (ordered[index].Bounds.Left - ordered[index - 1].Bounds.Right) * page.Width > 1.8))
                        raw.Append(' ');
                    raw.Append(ordered[index].Text);
                }
                var candidate = raw.ToString().Trim(' ', '/', ';', ':', ',', '|', '.');
                // Text without any letter counts as no label: empty for fields on the left, a
                // generic check-box name for fields on the right.
                return candidate.Any(char.IsLetter) ? candidate : after ? UiText.Get("Casella di spunta") : "";
            }

            // Iterates the full glyph list rather than text, because the markers must be seen
            // here.
            foreach (var glyph in glyphs.Where(glyph => !glyph.Invisible))
            {
                token.ThrowIfCancellationRequested();
                if (glyph.Text is "_" or "|" or "│")
                {
                    if (markers.Count > 0)
                    {
                        var previous = markers[^1].Bounds;
                        var gap = (glyph.Bounds.Left - previous.Right) * page.Width;
                        // The run breaks when a marker overlaps the previous one by more than 3
                        // units, leaves a gap over 5 units, or has a bottom edge more than 5 units
                        // off.
                        if (gap < -3 || gap > 5 || Math.Abs(glyph.Bounds.Bottom - previous.Bottom) * page.Height > 5) Flush();
                    }
                    markers.Add(glyph);
                    continue;
                }
                // Any visible non-marker glyph ends the current run.
                Flush();
            }
            // Flushes a run that reaches the end of the glyph list.
            Flush();

            foreach (var box in DetectCheckBoxes(page, token))
            {
                if (result.Any(field => field.Bounds.Contains(Center(box)))) continue;
                // A square largely covered by a letter or digit is part of the text, not a box.
                if (text.Any(glyph => glyph.Text.Any(char.IsLetterOrDigit) && OverlapsGlyph(box, glyph.Bounds))) continue;
                result.Add(new Field(Label(box, true), box, true));
            }

            // Tables drawn with rules: every column of the header row must hold text; the cells of the
            // rows without text become fields.
            if (pdf != null && text.Length > 0)
                foreach (var grid in VectorGrids(pdf, page))
                {
                    // Cell spans between neighbouring column edges and row edges; row 0 is the
                    // header.
                    Rect Cell(int row, int col) =>
                        new(new Point(grid.X[col], grid.Y[row]), new Point(grid.X[col + 1], grid.Y[row + 1]));
                    var columns = grid.X.Length - 1;
                    // Every header cell must contain, at least 8% in from its edges, the center of
                    // a glyph with a letter.
                    if (!Enumerable.Range(0, columns).Select(col => text.Any(glyph =>
                            Inside(Cell(0, col), Center(glyph.Bounds), 0.08) && glyph.Text.Any(char.IsLetter))).ToArray().All(found => found))
                        continue;
                    var fields = new List<Field>();
                    // Rows with any glyph center inside them, 4% in from the row's edges, are left
                    // alone.
                    for (var row = 1; row < grid.Y.Length - 1; row++)
                    {
                        if (text.Any(glyph => Inside(new Rect(new Point(grid.X[0], grid.Y[row]),
                                new Point(grid.X[^1], grid.Y[row + 1])), Center(glyph.Bounds), 0.04))) continue;
                        for (var col = 0; col < columns; col++)
                        {
                            var cell = Cell(row, col);
                            // Cells under 25 by 10 units are skipped, and the remaining ones are
                            // shrunk by 1.5 and 1 units per side so the field sits inside the
                            // drawn lines.
                            if (cell.Width * page.Width < 25 || cell.Height * page.Height < 10) continue;
                            if (result.Any(field => cell.Contains(Center(field.Bounds)))) continue;
                            cell.Inflate(-1.5 / page.Width, -1 / page.Height);
                            fields.Add(new Field(UiText.Format($"Tabella, riga {row}, colonna {col + 1}"), cell));
                        }
                    }
                    // A grid is kept only if it yields at least as many fields as it has columns.
                    if (fields.Count >= columns) result.AddRange(fields);
                }
            return result.OrderBy(field => Math.Round(field.Bounds.Top * page.Height / 4)).ThenBy(field => field.Bounds.Left).Take(240).ToArray();
        }

        private static Point Center(Rect rect) => new(rect.Left + rect.Width / 2, rect.Top + rect.Height / 2);

        /// <summary>
        /// Asymmetric: the shared area is measured against the first rectangle only, which is why
        /// VectorGrids calls it both ways.
        /// </summary>
        private static bool OverlapsGlyph(Rect box, Rect glyph)
        {
            var common = Rect.Intersect(box, glyph);
            return !common.IsEmpty && common.Width * common.Height >= box.Width * box.Height * .27;
        }

        /// <summary>Tables drawn with rules, in fractional page coordinates: each tuple holds the column edges
        /// and the row edges of one grid.</summary>
        private static IEnumerable<(double[] X, double[] Y)> VectorGrids(PdfPage pdf, PageImage page)
        {
            // Each rule's segment is normalized to a rectangle and mapped to view coordinates;
            // empty results are dropped.
            var areas = PdfGraphicsExtractor.ExtractRules(pdf).Select(rule => ProfessionalPdf.ViewRect(pdf,
                new PdfRectangle(Math.Min(rule.Start.X, rule.End.X), Math.Min(rule.Start.Y, rule.End.Y),
                    Math.Max(rule.Start.X, rule.End.X), Math.Max(rule.Start.Y, rule.End.Y)))).Where(area => !area.IsEmpty).ToArray();
            // Horizontal rules are at least 55 units long and under 1 unit thick; vertical rules
            // are at least 22 long and under 1 thick.
            var horizontal = areas.Where(rule => rule.Width * page.Width >= 55 && rule.Height * page.Height < 1).ToArray();
            var vertical = areas.Where(rule => rule.Height * page.Height >= 22 && rule.Width * page.Width < 1).ToArray();
            var seen = new List<Rect>();
            foreach (var line in horizontal)
            {
                var xTolerance = 2.4 / page.Width;
                var yTolerance = 3.3 / page.Height;
                // The row edges are the tops of horizontal rules whose two ends match this line
                // within 2.4 units, merged within 3.3 units.
                var edgesY = Group(horizontal.Where(rule => Math.Abs(rule.Left - line.Left) <= xTolerance &&
                                                            Math.Abs(rule.Right - line.Right) <= xTolerance)
                    .Select(rule => rule.Top).Order().ToArray(), yTolerance);
                // Each drawn grid is a separate run of edges: a run stops where the gap between two edges
                // is too wide.
                for (var first = 0; first + 2 < edgesY.Length;)
                {
                    var last = first;
                    while (last + 1 < edgesY.Length && (edgesY[last + 1] - edgesY[last]) * page.Height <= 65) last++;
                    var y = edgesY[first..(last + 1)];
                    first = last + 1;
                    // Three to 41 edges, so 2 to 40 rows including the header.
                    if (y.Length < 3 || y.Length > 41) continue;
                    // Each grid is reported just once.
                    var span = new Rect(new Point(line.Left, y[0]), new Point(line.Right, y[^1]));
                    if (seen.Any(searched => OverlapsGlyph(span, searched) && OverlapsGlyph(searched, span) &&
                        Math.Abs(span.Left - searched.Left) < xTolerance && Math.Abs(span.Right - searched.Right) < xTolerance)) continue;
                    // The column edges are vertical rules inside the line's span that reach from
                    // the first row edge to the last.
                    var x = Group(vertical.Where(rule => rule.Left >= line.Left - xTolerance && rule.Left <= line.Right + xTolerance &&
                                                         rule.Top <= y[0] + yTolerance && rule.Bottom >= y[^1] - yTolerance)
                        .Select(rule => rule.Left).Order().ToArray(), xTolerance);
                    // There must be 2 to 21 column edges, and the outermost ones must meet the
                    // line's ends.
                    if (x.Length < 2 || x.Length > 21 || Math.Abs(x[0] - line.Left) > xTolerance || Math.Abs(x[^1] - line.Right) > xTolerance) continue;
                    seen.Add(span);
                    yield return (x, y);
                }
            }
        }

        /// <summary>Sorted values, keeping only the first of each run that lies within a tolerance.</summary>
        internal static double[] Group(double[] sorted, double tolerance)
        {
            // Each value is compared with the last kept value, not with its neighbour. Example:
            // 1.0, 1.2, 1.5, 3 with tolerance 0.3 keep 1.0, 1.5 and 3.
            var result = new List<double>();
            foreach (var value in sorted)
                if (result.Count == 0 || value - result[^1] > tolerance) result.Add(value);
            return result.ToArray();
        }

        /// <summary>
        /// Strict test that keeps the point an inset fraction of the rectangle's size away from
        /// every edge.
        /// </summary>
        private static bool Inside(Rect rect, Point point, double inset) =>
            point.X > rect.Left + inset * rect.Width && point.X < rect.Right - inset * rect.Width &&
            point.Y > rect.Top + inset * rect.Height && point.Y < rect.Bottom - inset * rect.Height;

        /// <summary>Only outlined empty squares, compact and roughly square, as pure raster detection.</summary>
        private static IEnumerable<Rect> DetectCheckBoxes(PageImage page, CancellationToken token)
        {
            var converted = new FormatConvertedBitmap(page.Bitmap, System.Windows.Media.PixelFormats.Gray8, null, 0);
            var width = converted.PixelWidth;
            var height = converted.PixelHeight;
            var pixels = new byte[width * height];
            // A corner passes if its own pixel is darker than 238, or if both its inward
            // horizontal and vertical neighbours are, so a corner gap of one pixel is tolerated.
            bool BorderVisible(OpenCvSharp.Rect box)
            {
                var left = box.X;
                var top = box.Y;
                var right = box.Right - 1;
                var bottom = box.Bottom - 1;
                bool Corner(int x, int y, int dx, int dy) => pixels[y * width + x] < 238 ||
                                                            pixels[y * width + x + dx] < 238 && pixels[(y + dy) * width + x] < 238;
                return Corner(left, top, 1, 1) && Corner(right, top, -1, 1) && Corner(left, bottom, 1, -1) && Corner(right, bottom, -1, -1);
            }
            // Samples a 3 by 3 grid at 2/6 to 4/6 of the box and allows at most one sample darker
            // than 216.
            bool InteriorBlank(OpenCvSharp.Rect box)
            {
                var darkInterior = 0;
                for (var y = 2; y <= 4; y++)
                for (var x = 2; x <= 4; x++)
                    if (pixels[(box.Y + box.Height * y / 6) * width + box.X + box.Width * x / 6] < 216) darkInterior++;
                return darkInterior <= 1;
            }
            converted.CopyPixels(pixels, width, 0);
            using var source = new Mat(height, width, MatType.CV_8UC1);
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, source.Data, pixels.Length);
            using var binary = new Mat();
            // BinaryInv makes pixels of 238 or less white and lighter ones black, so ink becomes
            // the foreground for the contour search.
            Cv2.Threshold(source, binary, 238, 255, ThresholdTypes.BinaryInv);
            // Only outer contours are returned, so a square nested inside another outline is not
            // seen on its own.
            Cv2.FindContours(binary, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
            var candidates = new List<Rect>();
            // Widest first, so a containing box is kept before any smaller box centered inside it.
            foreach (var contour in contours.OrderByDescending(contour => Cv2.BoundingRect(contour).Width))
            {
                token.ThrowIfCancellationRequested();
                var box = Cv2.BoundingRect(contour);
                var boxWidth = box.Width * page.Width / width;
                var boxHeight = box.Height * page.Height / height;
                // Boxes must be 3.1 to 11.5 page units on each side, with a width-to-height ratio
                // of 0.78 to 1.28.
                if (boxWidth < 3.1 || boxWidth > 11.5 || boxHeight < 3.1 || boxHeight > 11.5) continue;
                var ratio = boxWidth / boxHeight;
                if (ratio is < .78 or > 1.28) continue;
                // The contour must fill at least 65% of its bounding rectangle, which rejects
                // shapes that are not rectangular.
                if (Cv2.ContourArea(contour) < box.Width * box.Height * .65) continue;
                if (!BorderVisible(box) || !InteriorBlank(box)) continue;
                var bounds = new Rect((double)box.X / width, (double)box.Y / height, (double)box.Width / width, (double)box.Height / height);
                if (!candidates.Any(existing => existing.Contains(Center(bounds)))) candidates.Add(bounds);
            }
            return candidates;
        }
        /// <summary>
        /// Bounds are page fractions; Slots counts the cells of a slotted rule and is 0 otherwise.
        /// </summary>
        internal sealed record Field(string Label, Rect Bounds, bool CheckBox = false, int Slots = 0);
    }
}
