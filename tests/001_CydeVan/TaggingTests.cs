/*
 * Builds a PDF/UA-1 document with a structure tree, a role-mapped heading, a paragraph, a figure
 * with alternate text, a pagination artifact and a link. It checks that the UA check passes before
 * and after saving, and that the root's kids appear in the expected order. It then adds untagged
 * text, a figure without alternate text and a heading that skips a level, and checks that the UA
 * check reports each of them.
 */
using CydeVan;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Objects;
using CydeVan.Tagging;
using Xunit;

namespace Tests.CydeVanLibrary;

/// <summary>Tagging and PDF/UA.</summary>
public class TaggingTests
{
    [Fact]
    public void TaggedDocumentPassesTheUACheckUntilContentBreaksIt()
    {
        var serif = PdfTrueTypeFont.FromFile(FontTests.FreeSerif);
        byte[] pdf;
        using (var document = PdfDocument.Create())
        {
            document.Info.Title = "Report";
            document.Language = "en-US";
            document.UAConformance = PdfUAConformance.PdfUA1;
            var tree = document.StructureTree!;
            // The custom type Heading is mapped to H1, the level the later skipped-heading message
            // compares against.
            tree.MapRole("Heading", "H1");
            var page = document.AddPage();
            var heading = tree.Root.AddChild("Heading");
            var paragraph = tree.Root.AddChild("P");
            var figure = tree.Root.AddChild("Figure", "A black square");
            using (var canvas = page.GetCanvas())
            {
                // The page number is marked as a pagination artifact, so it needs no structure
                // element.
                canvas.Artifact(c => c.DrawText("Page 1", serif, 8, 72, 800), ArtifactType.Pagination);
                canvas.Tag(heading, c => c.DrawText("Title", serif, 18, 72, 720));
                canvas.Tag(paragraph, c => c.DrawText("Body text", serif, 12, 72, 700));
                canvas.Tag(figure, c => c.SetFillColor(PdfColor.Black).Rectangle(new PdfRectangle(72, 600, 120, 650)).Fill());
            }
            // The link gets its own Link structure element, the fourth child of the root.
            page.AddLink(new PdfRectangle(72, 400, 200, 420), "https://example.org");
            Assert.Empty(document.CheckPdfUA());
            pdf = document.ToArray();
        }

        using var saved = PdfDocument.Open(pdf);
        Assert.True(saved.IsTagged);
        Assert.Empty(saved.CheckPdfUA());
        // On an already tagged document, EnableTagging returns the existing tree with its Document
        // root.
        var root = saved.EnableTagging().Root;
        Assert.Equal("Document", root.Type);
        var kids = root.Dictionary.GetArray(PdfName.K)!.Select(k => ((PdfDictionary)k.Resolve()!).GetName(PdfName.S)!.Value);
        Assert.Equal(["Heading", "P", "Figure", "Link"], kids);
        // The artifact text is still extracted, so it is stripped before comparing.
        Assert.Equal("Title\nBody text", saved.GetPage(1).ExtractText().Replace("Page 1", "").Trim());

        // untagged text, a figure without alternate text and a skipped heading level
        using (var canvas = saved.GetPage(1).GetCanvas())
        {
            canvas.DrawText("stray", serif, 12, 72, 500);
            canvas.Tag(root.AddChild("Figure"), c => c.Rectangle(new PdfRectangle(72, 300, 90, 320)).Fill());
            // A figure without alternate text and an H3 after the mapped H1 each add one message.
            canvas.Tag(root.AddChild("H3"), c => c.DrawText("Sub", serif, 12, 72, 250));
        }
        // The stray text is the single content operation that is neither tagged nor an artifact.
        Assert.Equal(["page 1: 1 content operation(s) are neither tagged nor marked as artifact.",
            "Figure element without alternate text (/Alt).", "Heading level skipped: H3 follows H1."], saved.CheckPdfUA());
    }
}
