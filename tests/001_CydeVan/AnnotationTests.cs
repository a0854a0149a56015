/*
 * Builds a page with one annotation of every supported kind, saves it, reopens it and checks each
 * annotation's subtype, its order and its key entries. It then removes one annotation and flattens
 * the others into the page content, checking that the flattened text and image are now read from
 * the page itself. The second test checks that flattening draws only visible appearances, still
 * removes hidden annotations and leaves form widgets in place.
 */
using CydeVan;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.Objects;
using Xunit;

namespace Tests.CydeVanLibrary;

public class AnnotationTests
{
    [Fact]
    public void AnnotationsOfEachKindAreStoredRemovedAndFlattenedIntoTheContent()
    {
        byte[] pdf;
        using (var doc = PdfDocument.Create())
        {
            var page = doc.AddPage();
            var target = doc.AddPage();
            using (var canvas = page.GetCanvas()) canvas.DrawText("Important text, Important again", PdfStandardFont.Helvetica, 12, 72, 700);
            page.AddLink(new PdfRectangle(72, 600, 200, 615), "https://example.org/a");
            page.AddLink(new PdfRectangle(72, 580, 200, 595), target, 500);
            page.AddTextNote(300, 650, "A note", "Ann");
            // HighlightText finds "Important" twice in the drawn line and adds one Highlight
            // annotation per match, which is why the subtype list below holds two Highlight
            // entries.
            Assert.Equal(2, page.HighlightText("Important").Count);
            page.AddTextMarkup(TextMarkupType.StrikeOut, [new PdfRectangle(72, 695, 150, 710)]);
            page.AddFreeText(new PdfRectangle(72, 500, 250, 540), "Free text box", border: PdfColor.Blue);
            page.AddStamp(new PdfRectangle(300, 500, 450, 550), "APPROVED");
            // A 1×1 pixel with 3 components (0, 0, 255). After flattening it is the only image on
            // the page, reported at this stamp's rectangle.
            page.AddImageStamp(new PdfRectangle(300, 400, 340, 440), PdfImage.FromPixels(1, 1, [0, 0, 255], 3));
            page.AddInk([[(72, 300), (100, 330), (130, 300)]]);
            page.AddRectangleAnnotation(new PdfRectangle(72, 200, 150, 250), fill: PdfColor.Yellow);
            page.AddEllipseAnnotation(new PdfRectangle(200, 200, 280, 250));
            page.AddLineAnnotation(300, 200, 400, 250, end: LineEnding.ClosedArrow);
            page.AddFileAttachmentAnnotation(450, 300, "data.csv", "a,b\n1,2"u8.ToArray(), "text/csv", "numbers", new AnnotationOptions { Author = "Bob" });
            pdf = doc.ToArray();
        }
        using var saved = PdfDocument.Open(pdf);
        var first = saved.GetPage(1);
        var annotations = first.Annotations;
        // The list keeps the order in which the annotations were added. The text stamp and the
        // image stamp both report the subtype Stamp.
        Assert.Equal(["Link", "Link", "Text", "Highlight", "Highlight", "StrikeOut", "FreeText", "Stamp", "Stamp", "Ink", "Square", "Circle", "Line", "FileAttachment"],
            annotations.Select(a => a.Subtype));
        Assert.Equal("https://example.org/a", annotations[0].Uri);
        // The internal link's Dest array starts with the reference of the target page, which is
        // page 2 in the reopened document.
        Assert.Equal(saved.GetPage(2).Reference, annotations[1].Dictionary.GetArray(PdfName.Dest)![0]);
        Assert.Equal(("A note", "Ann"), (annotations[2].Contents, annotations[2].Author));
        var quad = annotations[3].Dictionary.GetArray(PdfName.Get("QuadPoints"))!;
        // The first highlight's QuadPoints run from x = 72 to 72 plus the Helvetica width of
        // "Important" at 12 points, so each highlight covers exactly the matched word.
        Assert.Equal([72, 72 + PdfStandardFont.Helvetica.GetTextWidth("Important", 12)], new[] { quad.GetDouble(0, 0), quad.GetDouble(2, 0) });
        // InkList holds one path. Its three points are stored as six numbers, an x and a y for
        // each.
        Assert.Equal(6, annotations[9].Dictionary.GetArray(PdfName.Get("InkList"))!.Get(0) is PdfArray ink ? ink.Count : 0);
        // The attached bytes sit in the embedded-file stream F of the EF dictionary inside the
        // annotation's file specification FS.
        var file = annotations[13].Dictionary.GetDictionary(PdfName.Get("FS"))!.GetDictionary(PdfName.Get("EF"))!.GetStream(PdfName.F)!;
        Assert.Equal(("a,b\n1,2", "Bob"), (System.Text.Encoding.ASCII.GetString(file.GetBytes()), annotations[13].Author));

        // Before flattening, the stamp's "APPROVED" exists only in its appearance, so page text
        // extraction does not see it.
        Assert.True(first.RemoveAnnotation(annotations[2]));
        Assert.DoesNotContain("APPROVED", first.ExtractText());
        // After the text note is removed, 13 annotations remain. The filter skips only the
        // FileAttachment, so 12 are flattened and taken off the page.
        Assert.Equal(12, first.FlattenAnnotations(a => a.Subtype != "FileAttachment"));
        Assert.Equal("FileAttachment", Assert.Single(first.Annotations).Subtype);
        using var flat = PdfDocument.Open(saved.ToArray());
        // The free text and stamp appearances are now part of the page content and come out as
        // their own lines. The other flattened appearances contribute no text.
        Assert.Equal(["Important text, Important again", "Free text box", "APPROVED"], flat.GetPage(1).ExtractText().Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(new PdfRectangle(300, 400, 340, 440), Assert.Single(flat.GetPage(1).ExtractImages()).Bounds);
    }

    [Fact]
    public void FlatteningDrawsOnlyVisibleAppearancesAndLeavesFormWidgets()
    {
        using var doc = PdfDocument.Create();
        var page = doc.AddPage();
        page.AddFreeText(new PdfRectangle(72, 700, 250, 740), "Shown");
        page.AddFreeText(new PdfRectangle(72, 600, 250, 640), "Hidden").Flags |= AnnotationFlags.Hidden;
        page.AddLink(new PdfRectangle(72, 500, 250, 540), "https://example.org");
        doc.GetOrCreateForm().AddTextField(page, "name", new PdfRectangle(72, 400, 250, 420), "Field value");
        // The visible free text, the hidden free text and the link are removed, which makes 3. The
        // hidden one is not drawn, so only "Shown" appears in the text, and the form field's
        // Widget stays.
        Assert.Equal(3, page.FlattenAnnotations());
        Assert.Equal("Widget", Assert.Single(page.Annotations).Subtype);
        Assert.Equal("Shown", page.ExtractText().Trim());
    }
}
