/*
 * Collects the occupied areas of a page (word bounds, the bounds of drawn images and paths, and
 * visible non-popup annotations with positive width) and subtracts them from the crop box, leaving
 * free rectangles big enough for a block. Each occupied box splits every free rectangle it
 * overlaps into up to four maximal strips. These strips can overlap one another. Strips that are
 * too small are dropped, strips inside a larger one are pruned, and the list is capped by area, so
 * the work stays bounded on busy pages.
 */
using CydeVan.Graphics;
using CydeVan.Objects;
using CydeVan.Text;

namespace CydeVan.Content;

/// <summary>Finds free rectangles to place insertions: text, graphics, form fields, annotations.</summary>
public static class FreeSpaceFinder
{
    private const int MaxCandidates = 2000;

    /// <summary>The free rectangles on a page that fit a block of the given size.</summary>
    public static IReadOnlyList<PdfRectangle> Find(PdfPage page, double minWidth, double minHeight,
        bool includeAnnotations = true)
    {
        var occupied = new List<PdfRectangle>();
        foreach (var word in PdfTextExtractor.ExtractWords(page))
            occupied.Add(word.Bounds);

        // Graphics: the bounds of what a content stream draws (images and paths)
        var walker = new GraphicsWalker
        {
            Image = (_, ctm, _) =>
            {
                // An image fills the unit square in its own space; mapping the four corners
                // through the CTM and taking their extremes gives an axis-aligned box even when
                // the image is rotated. For a CTM that scales by 100×50 and translates by (10,20),
                // the box is 10,20 to 110,70.
                var pts = new[] { ctm.Transform(0, 0), ctm.Transform(1, 0), ctm.Transform(0, 1), ctm.Transform(1, 1) };
                occupied.Add(new PdfRectangle(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y)));
            },
            Path = box => occupied.Add(new PdfRectangle(box.Left - 0.5, box.Bottom - 0.5, box.Right + 0.5, box.Top + 0.5)),
        };
        walker.Walk(page.GetContentBytes(), page.GetInheritable(PdfName.Resources) as PdfDictionary);

        if (includeAnnotations)
        {
            foreach (var annot in page.Annotations)
                if (annot.Subtype != "Popup" && (annot.Flags & AnnotationFlags.Hidden) == 0 && annot.Rect.Width > 0)
                    occupied.Add(annot.Rect);
        }

        return Find(page.CropBox, occupied, minWidth, minHeight);
    }

    /// <summary>The free rectangles inside <paramref name="area"/> that are not covered by
    /// <paramref name="occupied"/>, which fit a block of <paramref name="minWidth"/> × <paramref name="minHeight"/>,
    /// sorted by decreasing area (ties top-to-bottom, then left-to-right).</summary>
    public static IReadOnlyList<PdfRectangle> Find(PdfRectangle area, IEnumerable<PdfRectangle> occupied,
        double minWidth, double minHeight)
    {
        var free = new List<PdfRectangle> { area };
        foreach (var box in occupied)
        {
            // Boxes that lie wholly outside the area, or only touch its edge, cannot cut anything.
            if (box.Right <= area.Left || box.Left >= area.Right || box.Top <= area.Bottom || box.Bottom >= area.Top)
                continue;
            var next = new List<PdfRectangle>(free.Count + 8);
            foreach (var r in free)
            {
                if (box.Left >= r.Right || box.Right <= r.Left || box.Bottom >= r.Top || box.Top <= r.Bottom)
                {
                    next.Add(r);
                    continue;
                }
                // The strips span the full height or width of r, so they overlap. For r =
                // 0,0–100,100 and box 40,40–60,60: left 0–40 and right 60–100 at full height,
                // bottom 0–40 and top 60–100 at full width.
                if (box.Left > r.Left) next.Add(new PdfRectangle(r.Left, r.Bottom, box.Left, r.Top));
                if (box.Right < r.Right) next.Add(new PdfRectangle(box.Right, r.Bottom, r.Right, r.Top));
                if (box.Bottom > r.Bottom) next.Add(new PdfRectangle(r.Left, r.Bottom, r.Right, box.Bottom));
                if (box.Top < r.Top) next.Add(new PdfRectangle(r.Left, box.Top, r.Right, r.Top));
            }
            // Strips only shrink under later boxes, so one that is already too small can be
            // discarded now.
            free = RemoveContained(next.Where(r => r.Width >= minWidth && r.Height >= minHeight).ToList());
            // Keeps only the largest candidates, so later boxes split at most this many
            // rectangles.
            if (free.Count > MaxCandidates)
                free = free.OrderByDescending(r => r.Width * r.Height).Take(MaxCandidates).ToList();
            // Nothing that fits is left, so later boxes cannot change the result.
            if (free.Count == 0)
                break;
        }
        return free.OrderByDescending(r => r.Width * r.Height)
                   .ThenByDescending(r => r.Top).ThenBy(r => r.Left)
                   .ToList();
    }

    private static List<PdfRectangle> RemoveContained(List<PdfRectangle> rects)
    {
        // Sorting by descending area means any rectangle that could contain r is already kept. An
        // exact duplicate is dropped because the copy kept first contains it. The 1e-6 tolerance
        // absorbs floating-point error at shared edges.
        rects.Sort((a, b) => (b.Width * b.Height).CompareTo(a.Width * a.Height));
        var kept = new List<PdfRectangle>(rects.Count);
        foreach (var r in rects)
        {
            bool contained = kept.Any(k => r.Left >= k.Left - 1e-6 && r.Right <= k.Right + 1e-6
                && r.Bottom >= k.Bottom - 1e-6 && r.Top <= k.Top + 1e-6);
            if (!contained)
                kept.Add(r);
        }
        return kept;
    }
}
