/*
 * Builds a one-page document with an added dictionary linked from the catalog, saves it, then
 * reopens it and edits it. The edits replace that object and import a dictionary graph from a
 * second document. The test checks the object numbering after a full save, that adding the same
 * object twice gives the same reference, and that referencing a foreign object fails until it is
 * imported. It also checks that both incremental and full saves keep the edits.
 */
using CydeVan;
using CydeVan.IO;
using CydeVan.Objects;
using Xunit;
using static Tests.CydeVanLibrary.DocumentTests;

namespace Tests.CydeVanLibrary;

/// <summary>Catalog, trailer and indirect objects.</summary>
public class LowLevelObjectTests
{
    [Fact]
    public void AddsReplacesAndImportsObjectsThatSurviveFullAndIncrementalSaves()
    {
        byte[] original;
        using (var created = WithPages("x"))
        {
            var note = new PdfDictionary();
            note.SetText(PdfName.Get("Text"), "first");
            var reference = created.AddObject(note);
            // Adding the same dictionary again returns the identical reference instance, so an
            // object is registered only once per document.
            Assert.Same(reference, created.AddObject(note));
            Assert.Equal(reference, created.GetReference(note));
            created.Catalog[PdfName.Get("Note")] = reference;
            // Nothing points at this dictionary, so the object numbering checked after reopening
            // does not include it.
            created.AddObject(new PdfDictionary()); // unreachable: left out of a full save
            original = created.ToArray();
        }
        using var document = PdfDocument.Open(original);
        Assert.Same(document.Catalog, document.Trailer.GetDictionary(PdfName.Root));
        var noteReference = (PdfReference)document.Catalog[PdfName.Get("Note")]!;
        var numbers = document.GetObjectNumbers().ToList();
        // The reopened objects are numbered densely from 1, so with N objects the numbers are
        // exactly 1..N and number N+1 resolves to null.
        Assert.Equal(Enumerable.Range(1, numbers.Count), numbers);
        Assert.Equal("first", ((PdfDictionary)document.GetObject(noteReference.ObjectNumber)!).GetText(PdfName.Get("Text")));
        Assert.Null(document.GetObject(numbers.Count + 1));

        var replacement = new PdfDictionary();
        replacement.SetText(PdfName.Get("Text"), "second");
        document.ReplaceObject(noteReference, replacement);
        Assert.Same(replacement, noteReference.Resolve());

        // An object of another document must be imported before it is referenced.
        using var other = PdfDocument.Create();
        var foreign = new PdfDictionary { [PdfName.Get("Child")] = other.AddObject(new PdfString("deep")) };
        document.Catalog[PdfName.Get("Foreign")] = other.AddObject(foreign);
        // Saving fails while the catalog points at an object owned by the other document;
        // ImportObject copies it here, along with the child it references.
        Assert.Throws<PdfException>(() => document.ToArray());
        document.Catalog[PdfName.Get("Foreign")] = document.AddObject(document.ImportObject(foreign));

        byte[] updated = document.ToArray(new PdfSaveOptions { Incremental = true });
        foreach (var bytes in new[] { updated, document.ToArray() })
        {
            using var saved = PdfDocument.Open(bytes);
            Assert.Equal("second", saved.Catalog.GetDictionary(PdfName.Get("Note"))!.GetText(PdfName.Get("Text")));
            Assert.Equal("deep", saved.Catalog.GetDictionary(PdfName.Get("Foreign"))!.GetText(PdfName.Get("Child")));
        }
        // An incremental save appends after the original bytes, so cutting it back to the original
        // length yields the earlier revision with the old note text.
        using var first = PdfDocument.Open(updated[..original.Length]);
        Assert.Equal("first", first.Catalog.GetDictionary(PdfName.Get("Note"))!.GetText(PdfName.Get("Text")));
    }
}
