/*
 * Runs page-level edits and multi-document page operations, then checks the result after each
 * save. The first test inserts, removes, moves and reorders pages, with the page order traced in
 * the trailing comments. It also sets rotation and page boxes, checks how they are normalised and
 * clipped, and checks the errors for a bad index and a bad angle. The second test merges, splits,
 * extracts and imports pages. It then places a rotated page as a form template and checks where
 * its text lands.
 */
using CydeVan;
using Xunit;
using static Tests.CydeVanLibrary.DocumentTests;

namespace Tests.CydeVanLibrary;

/// <summary>Page organisation: insert, remove, move, reorder, rotate, boxes; merge, split, import.</summary>
public class PageTests
{
    [Fact]
    public void InsertsRemovesMovesReordersRotatesAndSetsBoxes()
    {
        using var document = WithPages("a", "b", "c", "d");
        document.InsertPage(1, new PdfRectangle(0, 0, 100, 100));   // a _ b c d
        document.RemovePage(3);                                     // a _ b d
        document.MovePage(0, 3);                                    // _ b d a
        // ReorderPages takes zero-based source indices and may repeat one: index 1 appears twice,
        // so b shows at positions 2 and 5.
        document.ReorderPages([3, 1, 2, 0, 1]);                     // a b d _ b
        var page = document.GetPage(1);
        // A rotation of -90 is normalised and reads back as 270.
        page.Rotation = -90;
        page.MediaBox = new PdfRectangle(0, 0, 600, 800);
        // The crop box is clipped to the media box, so 900 becomes 600, giving 550 wide by 350
        // tall; with rotation 270, Width and Height swap to 350 and 550.
        page.CropBox = new PdfRectangle(50, 50, 900, 400);
        page.TrimBox = new PdfRectangle(60, 60, 500, 390);
        using var saved = PdfDocument.Open(document.ToArray());
        Assert.Equal(["a", "b", "d", "", "b"], Texts(saved));
        var first = saved.GetPage(1);
        Assert.Equal(270, first.Rotation);
        Assert.Equal(new PdfRectangle(50, 50, 600, 400), first.CropBox);
        Assert.Equal((350, 550), (first.Width, first.Height));
        Assert.Equal(new PdfRectangle(60, 60, 500, 390), first.TrimBox);
        // With no bleed box set, BleedBox falls back to the crop box.
        Assert.Equal(first.CropBox, first.BleedBox);
        // The inserted blank page keeps its 100-point square size and is now at position 4.
        Assert.Equal(100, saved.GetPage(4).Width);
        // The repeated page becomes a separate page object, not a second reference to the same
        // one.
        Assert.NotEqual(saved.GetPage(2).Reference, saved.GetPage(5).Reference);
        // Index 5 lies past the last of five pages.
        Assert.Throws<ArgumentOutOfRangeException>(() => saved.MovePage(0, 5));
        // Only right-angle rotations are accepted.
        Assert.Throws<ArgumentException>(() => first.Rotation = 45);
    }

    [Fact]
    public void MergesSplitsExtractsImportsAndPlacesAPageAsATemplate()
    {
        using var one = WithPages("one", "two");
        using var three = WithPages("three");
        using var merged = PdfDocument.Merge([one, three]);
        Assert.Equal(["one", "two", "three"], Texts(PdfDocument.Open(merged.ToArray())));

        // Splitting every two pages yields a part of two pages and a part of one.
        var parts = merged.Split(2).ToList();
        Assert.Equal([["one", "two"], ["three"]], parts.Select(p => Texts(PdfDocument.Open(p.ToArray()))));
        using var extracted = merged.ExtractPages([3, 1]);
        Assert.Equal(["three", "one"], Texts(PdfDocument.Open(extracted.ToArray())));

        // Page 2 of the first document goes to the front, then the document's own page 2 is
        // appended as a copy: two, three, three.
        three.ImportPages(one, [2], insertIndex: 0);
        three.ImportPage(three.GetPage(2));
        Assert.Equal(["two", "three", "three"], Texts(PdfDocument.Open(three.ToArray())));

        // The template keeps the source page's rotation undone: drawn at half size it shows the same text.
        one.GetPage(1).Rotation = 90;
        using var target = PdfDocument.Create();
        var template = target.ImportPageAsTemplate(one.GetPage(1));
        // The template's box equals the rotated page's displayed size, with width and height
        // swapped against the unrotated media box.
        Assert.Equal((one.GetPage(1).Width, one.GetPage(1).Height), (template.BBox.Width, template.BBox.Height));
        double width = template.BBox.Width / 2, height = template.BBox.Height / 2;
        target.AddPage().GetCanvas().DrawXObject(template, 0, 0, width, height).Flush();
        var placed = PdfDocument.Open(target.ToArray()).GetPage(1);
        Assert.Equal("one", placed.ExtractText().Trim());
        // Text drawn across the top left of the portrait page reads downwards at the top right.
        var hit = placed.FindText("one").Single();
        // The text that ran along the top left of the unrotated page now runs downwards near the
        // right edge of the half-size placement. It is taller than wide, right of three quarters
        // of the width and in the upper half.
        Assert.True(hit.Height > hit.Width && hit.Left > width * 0.75 && hit.Right < width && hit.Bottom > height / 2, hit.ToString());
    }
}
