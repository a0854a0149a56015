/*
 * Checks the bookmark tree and optional content layers. Bookmarks are added, removed, closed and
 * styled, and their Count values are checked. Two named destinations are added: one through the
 * /Names tree and one through the old /Dests dictionary. A page is then moved, and the test checks
 * that every bookmark follows its page object. Layers are shown to drop their text from extraction
 * when hidden, and to take their visibility from the /ON list once the base state is OFF.
 */
using CydeVan;
using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Objects;
using CydeVan.Text;
using Xunit;
using static Tests.CydeVanLibrary.DocumentTests;

namespace Tests.CydeVanLibrary;

/// <summary>Bookmarks and optional content (layers).</summary>
public class OutlineLayerTests
{
    [Fact]
    public void BookmarksKeepTheirTreeCountsAndTargetPages()
    {
        using var document = WithPages("1", "2", "3");
        Assert.False(document.HasOutlines);
        var root = document.Outlines;
        var one = root.AddChild("One", document.GetPage(1));
        one.AddChild("One.a", document.GetPage(2), top: 500);
        one.AddChild("One.b", null);
        var two = root.AddChild("Two", document.GetPage(3));
        // A child added and removed at once leaves no trace and is not counted below.
        root.AddChild("Three", document.GetPage(1)).Remove();
        two.Color = PdfColor.Rgb(1, 0, 0);
        two.Bold = two.Italic = true;
        two.Italic = false;
        // Count totals the open descendants: One, its two children and Two make 4.
        Assert.Equal(4, root.Dictionary.GetInt(PdfName.Count));
        one.IsOpen = false;
        // Closing One makes its Count negative, minus its two hidden children, and takes them out
        // of the root's total, leaving 2.
        Assert.Equal((-2, 2), (one.Dictionary.GetInt(PdfName.Count), root.Dictionary.GetInt(PdfName.Count)));
        // Named destinations: a string through a GoTo action and the /Names tree, a name through /Dests.
        var named = root.AddChild("Named", null);
        named.Dictionary[PdfName.Get("A")] = new PdfDictionary { [PdfName.S] = PdfName.Get("GoTo"), [PdfName.Get("D")] = new PdfString("there") };
        var leaf = new PdfDictionary { [PdfName.Get("Names")] = new PdfArray(new PdfString("there"), new PdfArray(document.GetPage(3).Reference!, PdfName.Get("Fit"))) };
        document.Catalog[PdfName.Get("Names")] = new PdfDictionary { [PdfName.Dests] = new PdfDictionary { [PdfName.Kids] = new PdfArray(document.AddObject(leaf)) } };
        root.AddChild("Legacy", null).Dictionary[PdfName.Dest] = PdfName.Get("old");
        document.Catalog[PdfName.Dests] = new PdfDictionary { [PdfName.Get("old")] = new PdfDictionary { [PdfName.Get("D")] = new PdfArray(document.GetPage(2).Reference!, PdfName.Get("Fit")) } };
        // Moving index 2 to 0 gives old pages in the order 3, 1, 2; bookmarks point at page
        // objects, so their page numbers shift with them.
        document.MovePage(2, 0);

        using var saved = PdfDocument.Open(document.ToArray());
        // The presence of outlines makes the saved document open with the outline panel, though
        // PageMode was never set.
        Assert.Equal(PdfPageMode.UseOutlines, saved.PageMode);
        var top = saved.Outlines.Children;
        Assert.Equal(["One", "Two", "Named", "Legacy"], top.Select(o => o.Title));
        // One targeted old page 1, now 2; Two old page 3, now 1; Named resolves through the /Names
        // tree to old page 3, now 1; Legacy resolves through /Dests to old page 2, now 3.
        Assert.Equal([2, 1, 1, 3], top.Select(o => o.PageNumber));
        Assert.Equal([("One.a", (int?)3), ("One.b", null)], top[0].Children.Select(o => (o.Title, o.PageNumber)));
        // Bold and Italic were set together, then Italic was cleared; red gives C1 1 and C2 0.
        Assert.Equal((false, true, false, 1.0, 0.0), (top[0].IsOpen, top[1].Bold, top[1].Italic, top[1].Color!.Value.C1, top[1].Color!.Value.C2));

        foreach (var item in top) item.Remove();
        Assert.False(saved.HasOutlines);
        // Removing every item also drops the root's Count key.
        Assert.False(saved.Outlines.Dictionary.ContainsKey(PdfName.Count));
    }

    [Fact]
    public void LayersHideTheirContentAndFollowTheBaseState()
    {
        using var document = PdfDocument.Create();
        var shown = document.AddLayer("Shown");
        var hidden = document.AddLayer("Hidden", visible: false);
        using (var canvas = document.AddPage().GetCanvas())
        {
            canvas.Layer(shown, c => c.DrawText("visible", PdfStandardFont.Helvetica, 12, 72, 720));
            // BeginLayer and EndLayer bracket content the same way as the Layer callback, so
            // "secret" belongs to the hidden layer.
            canvas.BeginLayer(hidden).DrawText("secret", PdfStandardFont.Helvetica, 12, 72, 700).EndLayer();
        }
        hidden.IsLocked = true;

        using var saved = PdfDocument.Open(document.ToArray());
        var visibleOnly = new TextExtractionOptions { IncludeHiddenLayers = false };
        // With IncludeHiddenLayers false, text in layers that are off is dropped, leaving only
        // "visible".
        Assert.Equal("visible", saved.GetPage(1).ExtractText(visibleOnly).Trim());
        Assert.Equal([("Shown", true, false), ("Hidden", false, true)], saved.Layers.Select(l => (l.Name, l.IsVisible, l.IsLocked)));

        // With base state OFF only the layers named in /ON show.
        saved.Catalog.GetDictionary(PdfName.Get("OCProperties"))!.GetDictionary(PdfName.Get("D"))![PdfName.Get("BaseState")] = PdfName.Get("OFF");
        // Shown now reads as hidden too, so it was not listed in /ON; it was visible only through
        // the default state.
        Assert.Equal([false, false], saved.Layers.Select(l => l.IsVisible));
        // Switching a layer on under base state OFF makes it visible, and its text is extracted
        // again.
        saved.Layers[1].IsVisible = true;
        Assert.Equal([false, true], saved.Layers.Select(l => l.IsVisible));
        Assert.Equal("secret", saved.GetPage(1).ExtractText(visibleOnly).Trim());
    }
}
