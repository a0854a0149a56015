/*
 * Covers the document-level settings that sit in the catalog and trailer. One test sets Info
 * fields, language and an XMP packet, saves, and checks that the save stamped the same
 * modification date into both Info and XMP. It then removes Info to show that values fall back to
 * XMP and are kept once Info is edited again. A second test sets page layout, page mode and viewer
 * preferences, builds a two-level /PageLabels number tree by hand, and reads the labels back page
 * by page.
 */
using System.Text;
using CydeVan;
using CydeVan.IO;
using CydeVan.Objects;
using Xunit;
using static Tests.CydeVanLibrary.DocumentTests;

namespace Tests.CydeVanLibrary;

/// <summary>Document information, XMP metadata, language, viewer settings and page labels.</summary>
public class MetadataTests
{
    /// <summary>
    /// XMP packet carrying a title and its own ModifyDate, so the test can show that a save
    /// overwrites that date and that the title is read from XMP once Info is gone.
    /// </summary>
    private const string Xmp = """
        <?xpacket begin="" id="W5M0MpCehiHzreSzNTczkc9d"?><x:xmpmeta xmlns:x="adobe:ns:meta/"><rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
        <rdf:Description rdf:about="" xmlns:dc="http://purl.org/dc/elements/1.1/" xmlns:xmp="http://ns.adobe.com/xap/1.0/" xmp:ModifyDate="2001-02-03T04:05:06Z">
        <dc:title><rdf:Alt><rdf:li xml:lang="x-default">From XMP</rdf:li></rdf:Alt></dc:title></rdf:Description></rdf:RDF></x:xmpmeta><?xpacket end="w"?>
        """;

    [Fact]
    public void InfoXmpAndLanguageSurviveASaveAndStayInStep()
    {
        using var document = WithPages("x");
        document.Info.Title = "Über ☃";
        document.Info.Author = "Ann";
        document.Info.Keywords = "a, b";
        document.Language = "de-DE";
        document.SetXmpMetadata(Encoding.UTF8.GetBytes(Xmp));
        using var saved = PdfDocument.Open(document.ToArray());
        Assert.Equal(("Über ☃", "Ann", "a, b", "de-DE"), (saved.Info.Title, saved.Info.Author, saved.Info.Keywords, saved.Language));
        // The save stamped the modification date into Info and into the XMP packet alike.
        var modified = saved.Info.ModificationDate!.Value;
        // The stamp is the save's current time, so it is only checked against a window of a few
        // minutes around now.
        Assert.InRange(modified, DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddMinutes(1));
        var xmp = Encoding.UTF8.GetString(saved.GetXmpMetadata()!);
        Assert.Contains("From XMP", xmp);
        // The zzz offset format matches how the date appears in the packet; the XMP ModifyDate
        // must equal the Info date to the second.
        Assert.Contains($"ModifyDate=\"{modified:yyyy-MM-ddTHH:mm:sszzz}\"", xmp);

        // Without an Info dictionary the values come from XMP; the first edit keeps them.
        saved.Trailer.Remove(PdfName.Info);
        // Once Info is gone, Title comes from dc:title and the date from xmp:ModifyDate, compared
        // in UTC so that only the instant matters.
        Assert.Equal(("From XMP", new DateTimeOffset(modified.UtcDateTime, TimeSpan.Zero)), (saved.Info.Title, saved.Info.ModificationDate!.Value.ToUniversalTime()));
        saved.Info.Subject = "subject";
        saved.Info.Producer = "Other";
        // Assigning null removes a value: Title and Language read back as null after the next
        // save.
        saved.Info.Title = null;
        saved.Language = null;
        // UpdateModificationDate false keeps this save from restamping the date; the Producer set
        // above comes back with a suffix the library appends, in Info and in the XMP pdf:Producer
        // element alike.
        using var again = PdfDocument.Open(saved.ToArray(new PdfSaveOptions { UpdateModificationDate = false }));
        Assert.Equal((null, "subject", "Other; modified with miPDFlib", null), (again.Info.Title, again.Info.Subject, again.Info.Producer, again.Language));
        Assert.Contains("<pdf:Producer>Other; modified with miPDFlib</pdf:Producer>", Encoding.UTF8.GetString(again.GetXmpMetadata()!));
    }

    [Fact]
    public void ViewerSettingsAndPageLabelsAreReadBack()
    {
        using var document = WithPages("1", "2", "3", "4", "5", "6");
        // A fresh document reports SinglePage and UseNone and has no page label, since no
        // /PageLabels entry exists yet.
        Assert.Equal((PdfPageLayout.SinglePage, PdfPageMode.UseNone, null), (document.PageLayout, document.PageMode, document.GetPageLabel(1)));
        document.PageLayout = PdfPageLayout.TwoPageRight;
        document.PageMode = PdfPageMode.FullScreen;
        document.ViewerPreferences.FitWindow = true;
        document.ViewerPreferences.HideMenubar = true;
        // Turning HideMenubar back off removes the key rather than writing false, as the
        // ContainsKey check after the save shows.
        document.ViewerPreferences.HideMenubar = false;
        // Labels i, ii, A-8, A-9, then letters from 27 (AA) in a second node, and a bare prefix.
        var label = (string style) => new PdfDictionary { [PdfName.S] = PdfName.Get(style) };
        var prefixed = label("D");
        prefixed.SetText(PdfName.P, "A-");
        prefixed.Set(PdfName.Get("St"), 8);
        var letters = label("A");
        letters.Set(PdfName.Get("St"), 27);
        var bare = new PdfDictionary();
        bare.SetText(PdfName.P, "end");
        // This kid node continues the number tree: index 4 starts letters at 27, and index 5 gives
        // a prefix with no numbering style.
        var kid = new PdfDictionary { [PdfName.Get("Nums")] = new PdfArray(new PdfNumber(4), letters, new PdfNumber(5), bare) };
        document.Catalog[PdfName.Get("PageLabels")] = new PdfDictionary
        {
            [PdfName.Get("Nums")] = new PdfArray(new PdfNumber(0), label("r"), new PdfNumber(2), prefixed),
            [PdfName.Kids] = new PdfArray(document.AddObject(kid)),
        };
        using var saved = PdfDocument.Open(document.ToArray());
        Assert.Equal((PdfPageLayout.TwoPageRight, PdfPageMode.FullScreen), (saved.PageLayout, saved.PageMode));
        // FitWindow is stored, HideMenubar reads false, and its key is gone from the saved
        // dictionary.
        Assert.Equal((true, false, false), (saved.ViewerPreferences.FitWindow, saved.ViewerPreferences.HideMenubar, saved.ViewerPreferences.Dictionary!.ContainsKey(PdfName.Get("HideMenubar"))));
        // Indices 0–1, roman from 1, give i and ii; indices 2–3, decimal from 8 with a prefix,
        // give A-8 and A-9; index 4, letters from 27, gives AA; index 5 gives the bare prefix;
        // page 7 lies beyond the six pages and yields null.
        Assert.Equal(["i", "ii", "A-8", "A-9", "AA", "end", null], Enumerable.Range(1, 7).Select(saved.GetPageLabel));
    }
}
