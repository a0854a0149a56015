using System.Text.RegularExpressions;
using CydeVan.Forms;
using CydeVan.Graphics;
using CydeVan.Objects;

namespace CydeVan.Redaction
{
    /// <summary>
    /// Permanently removes content from PDFs — not just visual covering. Redaction deletes
    /// text glyphs (in their content streams and inside Form XObjects), blacks out or removes
    /// images, removes vector graphics, and deletes intersecting annotations, so the sensitive
    /// data cannot be recovered by copy/paste, search or extraction.
    /// </summary>
    public static class PdfRedactor
    {
        /// <summary>Redacts the given areas (PDF user space) on a page.</summary>
        public static RedactionResult Redact(
            PdfPage page, IEnumerable<PdfRectangle> areas, RedactionOptions? options = null)
        {
            options ??= new RedactionOptions();
            // Zero-width or zero-height areas would delete nothing visible yet still mark the
            // document, so they are dropped before anything is touched.
            var boxes = areas.Where(a => a.Width > 0 && a.Height > 0).ToList();
            var result = new RedactionResult();
            if (boxes.Count == 0) return result;

            // Fonts are prepared before the content is rewritten, because glyph bounds are needed
            // to decide which characters fall inside an area.
            page.Document.PrepareFontsForReading();
            page.Document.MarkRedacted();

            var resources = page.Resources;
            var rewriter = new ContentRedactor(page.Document, boxes, options, result);
            // The rewrite starts from the page's own coordinate space (identity matrix) at nesting
            // depth 0; Form XObjects are reached from here.
            var newContent = rewriter.Rewrite(page.GetContentBytes(), resources, Matrix.Identity, 0);
            // The rewritten stream replaces the original content entirely, so removed glyphs do
            // not survive in an older stream.
            page.SetContent(newContent);

            if (options.RemoveAnnotations)
                RemoveAnnotations(page, boxes, result);

            // The overlay is drawn after content removal so the fill and text are not themselves
            // redacted.
            if (options.FillColor is { } fill || options.OverlayText != null)
            {
                // Drawing into a fresh canvas, which appends a stream of its own, keeps these boxes
                // out of the stream that was just rewritten.
                using var canvas = page.GetCanvas();
                canvas.SaveState();
                foreach (var box in boxes)
                {
                    if (options.FillColor is { } color)
                        canvas.SetFillColor(color).Rectangle(box).Fill();
                    if (options.OverlayText is { Length: > 0 } overlay)
                    {
                        // Largest size that fits both the height and width of the box.
                        double size = Math.Min(box.Height * 0.7,
                            box.Width / Math.Max(1.0, options.OverlayFont.GetTextWidth(overlay, 1)) * 0.9);
                        // Text smaller than 3 points is skipped rather than drawn illegibly.
                        if (size >= 3)
                            canvas.DrawText(
                                overlay, options.OverlayFont, size,
                                x: box.Left + box.Width / 2,
                                y: box.Bottom + (box.Height - options.OverlayFont.CapHeight * size / 1000) / 2,
                                color: options.OverlayTextColor,
                                alignment: TextAlignment.Center);
                    }
                }
                canvas.RestoreState();
            }
            return result;
        }

        /// <summary>
        /// Searches the whole document for text and redacts every match. Matches are found
        /// per page with a small margin, so neighbouring glyphs at the match edges are
        /// removed where they overlap too.
        /// </summary>
        public static RedactionResult RedactText(
            PdfDocument document, string text,
            StringComparison comparison = StringComparison.Ordinal,
            RedactionOptions? options = null) =>
            RedactMatches(document, page => page.FindText(text, comparison), options);

        /// <summary>Searches the whole document for a regex pattern and redacts every match.</summary>
        public static RedactionResult RedactText(
            PdfDocument document, Regex pattern, RedactionOptions? options = null) =>
            RedactMatches(document, page => page.FindText(pattern), options);

        private static RedactionResult RedactMatches(
            PdfDocument document, Func<PdfPage, IReadOnlyList<PdfRectangle>> find,
            RedactionOptions? options)
        {
            var total = new RedactionResult();
            foreach (var page in document.Pages)
            {
                // Each match is padded by half a unit on every side so glyph edges that just touch
                // the match are caught.
                var areas = find(page)
                    .Select(r => new PdfRectangle(r.Left - 0.5, r.Bottom - 0.5,
                                                  r.Right + 0.5, r.Top + 0.5))
                    .ToList();
                // Pages with no matches are left untouched, so the document is only marked
                // redacted where something was found.
                if (areas.Count > 0)
                    total.Add(Redact(page, areas, options));
            }
            return total;
        }

        /// <summary>
        /// Marks a region for later redaction by adding a "Redact" annotation (PDF 32000-1
        /// 12.5.6.23). Marked areas can be permanently redacted with
        /// <see cref="ApplyRedactions(PdfDocument, RedactionOptions)"/>.
        /// </summary>
        public static PdfAnnotation MarkForRedaction(
            PdfPage page, PdfRectangle area, string? overlayText = null)
        {
            var dict = new PdfDictionary();
            dict[PdfName.Subtype] = PdfName.Get("Redact");
            dict[PdfName.Rect] = PdfArray.FromRectangle(area);
            // QuadPoints are listed top-left, top-right, bottom-left, bottom-right, which is the
            // order ApplyRedactions reads back as bounding boxes.
            dict[PdfName.Get("QuadPoints")] = PdfArray.FromNumbers([
                area.Left, area.Top, area.Right, area.Top,
                area.Left, area.Bottom, area.Right, area.Bottom]);
            // IC is the interior fill colour (black) and C the outline colour (red) used when
            // viewers show the mark.
            dict[PdfName.Get("IC")] = PdfArray.FromNumbers([0, 0, 0]);
            dict[PdfName.C] = PdfArray.FromNumbers([1, 0, 0]);
            if (overlayText != null)
                dict.SetText(PdfName.Get("OverlayText"), overlayText);
            // The Print flag makes the mark appear when printed too.
            dict.Set(PdfName.F, (int)AnnotationFlags.Print);
            return page.AddAnnotation(dict);
        }

        /// <summary>
        /// Permanently redacts all "Redact" annotations in the document: their areas are
        /// cleared of content and the annotations are removed.
        /// </summary>
        public static RedactionResult ApplyRedactions(
            PdfDocument document, RedactionOptions? options = null)
        {
            options ??= new RedactionOptions();
            var total = new RedactionResult();

            foreach (var page in document.Pages)
            {
                // The list is copied because annotations are removed from the page inside the
                // loop.
                var marked = page.Annotations.Where(a => a.Subtype == "Redact").ToList();
                if (marked.Count == 0) continue;

                // Region areas may have their own overlay text (from the annotation).
                var regions = new List<(PdfRectangle Box, string? Overlay)>();
                foreach (var annotation in marked)
                {
                    var overlay = annotation.Dictionary.GetText(PdfName.Get("OverlayText"))
                                  ?? options.OverlayText;
                    var quads = annotation.Dictionary.GetArray(PdfName.Get("QuadPoints"));
                    // Each group of eight numbers is one quadrilateral; a trailing partial group
                    // is ignored, and with fewer than eight numbers the annotation's Rect is used
                    // instead.
                    if (quads is { Count: >= 8 })
                    {
                        for (int i = 0; i + 7 < quads.Count; i += 8)
                        {
                            double[] xs =
                            [
                                quads.GetDouble(i), quads.GetDouble(i + 2),
                                quads.GetDouble(i + 4), quads.GetDouble(i + 6),
                            ];
                            double[] ys =
                            [
                                quads.GetDouble(i + 1), quads.GetDouble(i + 3),
                                quads.GetDouble(i + 5), quads.GetDouble(i + 7),
                            ];
                            // A quadrilateral may be rotated, so its axis-aligned bounding box is
                            // redacted, which can cover more than the quad itself.
                            regions.Add((new PdfRectangle(
                                xs.Min(), ys.Min(), xs.Max(), ys.Max()), overlay));
                        }
                    }
                    else
                    {
                        regions.Add((annotation.Rect, overlay));
                    }
                    // The mark is removed before redacting so that the annotation-removal step
                    // does not count it again.
                    page.RemoveAnnotation(annotation);
                }

                // Regions sharing overlay text are redacted in one pass; each distinct text needs
                // its own options, hence one Redact call per group.
                foreach (var group in regions.GroupBy(r => r.Overlay))
                {
                    total.Add(Redact(page, group.Select(r => r.Box).ToList(),
                                     options.WithOverlayText(group.Key)));
                }
            }
            return total;
        }

        private static void RemoveAnnotations(
            PdfPage page, List<PdfRectangle> areas, RedactionResult result)
        {
            var form = page.Document.GetForm();
            // Snapshot of the list, since annotations or whole fields are removed while iterating.
            foreach (var annotation in page.Annotations.ToList())
            {
                if (!areas.Any(a => Intersects(a, annotation.Rect))) continue;

                // A widget linked to a form field is removed by deleting its whole field, which
                // also drops the field's value from the form; widgets with no matching field are
                // removed as plain annotations.
                if (annotation.Subtype == "Widget" && form != null)
                {
                    var field = form.Fields.FirstOrDefault(
                        f => f.Widgets.Any(w => w.Dictionary == annotation.Dictionary));
                    if (field != null)
                    {
                        form.RemoveField(field);
                        result.AnnotationsRemoved++;
                        continue;
                    }
                }
                page.RemoveAnnotation(annotation);
                result.AnnotationsRemoved++;
            }
        }

        /// <summary>
        /// Strict comparisons, so rectangles that only share an edge do not intersect.
        /// </summary>
        internal static bool Intersects(PdfRectangle a, PdfRectangle b) =>
            a.Left < b.Right && b.Left < a.Right && a.Bottom < b.Top && b.Bottom < a.Top;
    }
}
