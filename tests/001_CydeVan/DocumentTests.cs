/*
 * WithPages and Texts are shared helpers, also used by the encryption tests, that build a document
 * with one text per page and read the trimmed text of each page back. The tests open documents
 * from a path, lazily from a file, from a stream and from bytes. They check that a damaged
 * cross-reference table is repaired and reported through diagnostics, that new pages take their
 * sizes and info, and that saves work with the various options, including incremental updates that
 * keep the original bytes.
 */
using CydeVan;
using CydeVan.Fonts;
using CydeVan.IO;
using Xunit;

namespace Tests.CydeVanLibrary;

/// <summary>Opening, creating and saving documents.</summary>
public class DocumentTests
{
    /// <summary>A new document with one page per text, each page showing its text.</summary>
    internal static PdfDocument WithPages(params string[] texts)
    {
        var document = PdfDocument.Create();
        foreach (var text in texts)
            document.AddPage().GetCanvas().DrawText(text, PdfStandardFont.Helvetica, 12, 72, 720).Flush();
        return document;
    }

    internal static string[] Texts(PdfDocument document) =>
        document.Pages.Select(p => p.ExtractText().Trim()).ToArray();

    [Fact]
    public void OpensFromFileStreamBytesAndLazilyAndRepairsADamagedFile()
    {
        byte[] bytes;
        using (var document = WithPages("alpha", "beta")) bytes = document.ToArray();
        string path = Path.Combine(Path.GetTempPath(), $"open-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, bytes);
        try
        {
            using (var fromFile = PdfDocument.Open(path)) Assert.Equal(["alpha", "beta"], Texts(fromFile));
            // ReadFromFile reads objects from the file as they are needed. Saving back to the same
            // path must still work, and the open document must then show the saved state.
            using (var lazy = PdfDocument.Open(path, new PdfOpenOptions { ReadFromFile = true }))
            {
                Assert.Equal(["alpha", "beta"], Texts(lazy));
                // Saving over the file that is still being read lazily.
                lazy.RemovePage(0);
                lazy.Save(path);
                Assert.Equal(["beta"], Texts(lazy));
            }
            using (var resaved = PdfDocument.Open(path)) Assert.Equal(["beta"], Texts(resaved));
            // Four junk bytes come before the PDF, and the stream is positioned just after them.
            var stream = new MemoryStream([.. "junk"u8, .. bytes]) { Position = 4 };
            using (var fromStream = PdfDocument.Open(stream)) Assert.Equal(["alpha", "beta"], Texts(fromStream));
            using (var fromBytes = PdfDocument.Open(bytes)) Assert.False(fromBytes.WasRepaired);
        }
        finally { File.Delete(path); }

        // A wrong startxref offset: the objects are found by scanning, and the caller is told.
        var text = System.Text.Encoding.Latin1.GetString(bytes);
        int at = text.LastIndexOf("startxref\n", StringComparison.Ordinal) + "startxref\n".Length;
        // The original offset digits after "startxref" are trimmed and replaced with 999, which
        // points at the wrong place.
        var damaged = System.Text.Encoding.Latin1.GetBytes(text[..at] + "999" + text[at..].TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9'));
        var reported = new List<PdfDiagnostic>();
        using var repaired = PdfDocument.Open(damaged, new PdfOpenOptions { OnDiagnostic = reported.Add });
        Assert.True(repaired.WasRepaired);
        Assert.Equal(["alpha", "beta"], Texts(repaired));
        Assert.Contains(reported, d => d.Code == "XrefRepaired" && d.Severity == PdfDiagnosticSeverity.Warning);
        // Every diagnostic passed to OnDiagnostic is also kept, in the same order, on the
        // document's Diagnostics list.
        Assert.Equal(reported, repaired.Diagnostics);
        Assert.Throws<PdfParseException>(() => PdfDocument.Open("not a pdf at all"u8.ToArray()));

        // A page object that is not where the table says is read as null and reported with its number.
        using var broken = PdfDocument.Open(System.Text.Encoding.Latin1.GetBytes(text.Replace("\n4 0 obj", "\n4 0 xbj")));
        Assert.Equal(["beta"], Texts(broken));
        Assert.Contains(broken.Diagnostics, d => d.Code == "ObjectUnreadable" && d.ObjectNumber == 4);
    }

    [Fact]
    public void CreatesADocumentWhosePagesHaveTheRequestedSizes()
    {
        byte[] bytes;
        using (var document = PdfDocument.Create())
        {
            document.AddPage();
            document.AddPage(new PdfRectangle(0, 0, 300, 200));
            bytes = document.ToArray();
        }
        using var saved = PdfDocument.Open(bytes);
        Assert.Equal(2, saved.PageCount);
        // A page added without a size is A4.
        Assert.Equal(PageSize.A4, saved.GetPage(1).MediaBox);
        Assert.Equal((300, 200), (saved.GetPage(2).Width, saved.GetPage(2).Height));
        Assert.Equal("miPDFlib", saved.Info.Producer);
        // The creation date is the time the document was created, checked against a window of a
        // few minutes around now.
        Assert.InRange(saved.Info.CreationDate!.Value, DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddMinutes(1));
    }

    [Fact]
    public void SavesFullyIncrementallyWithObjectStreamsAndCompression()
    {
        using var document = WithPages("alpha");
        string lines = string.Concat(Enumerable.Repeat("72 72 m 144 144 l S\n", 5));
        // The content is appended uncompressed, so its operators can be found in the saved bytes
        // when compression is turned off.
        document.GetPage(1).AppendContent(System.Text.Encoding.ASCII.GetBytes(lines), compress: false);
        var plain = System.Text.Encoding.Latin1.GetString(document.ToArray(new PdfSaveOptions { CompressUncompressedStreams = false, Version = "1.4" }));
        Assert.StartsWith("%PDF-1.4", plain);
        Assert.Contains(lines, plain);
        Assert.DoesNotContain("/ObjStm", plain);
        // Object streams need PDF 1.5, so the requested version 1.4 is raised to 1.5 in the
        // header. The catalog then sits inside an object stream and the content is compressed.
        byte[] packed = document.ToArray(new PdfSaveOptions { UseObjectStreams = true, Version = "1.4" });
        var packedText = System.Text.Encoding.Latin1.GetString(packed);
        Assert.StartsWith("%PDF-1.5", packedText);
        Assert.Contains("/ObjStm", packedText);
        Assert.DoesNotContain("/Type/Catalog", packedText);
        Assert.DoesNotContain("72 72 m", packedText);

        // An incremental update appends to the original bytes, which still hold the first revision.
        using var opened = PdfDocument.Open(packed);
        opened.AddPage().GetCanvas().DrawText("beta", PdfStandardFont.Helvetica, 12, 72, 720).Flush();
        byte[] updated = opened.ToArray(new PdfSaveOptions { Incremental = true });
        var stream = new MemoryStream();
        opened.Save(stream, new PdfSaveOptions { Incremental = true });
        foreach (var revision in new[] { updated, stream.ToArray() })
        {
            // Both incremental outputs, from ToArray and from Save to a stream, start with the
            // exact bytes that were opened.
            Assert.Equal(packed, revision[..packed.Length]);
            using var reopened = PdfDocument.Open(revision);
            Assert.Equal(["alpha", "beta"], Texts(reopened));
        }
    }
}
