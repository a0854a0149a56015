/*
 * Deep-copies objects from a source document into a target document. Each indirect object or
 * stream becomes one new target object that every later reference reuses, while direct
 * dictionaries and arrays are copied inline. References to page dictionaries are redirected to
 * target pages given to RegisterPage, so pages must be registered before any content pointing at
 * them is imported; an unregistered page becomes null. Structure-tree links are dropped
 * throughout.
 */
using CydeVan.Objects;

namespace CydeVan;

internal sealed class ObjectImporter
{
    private static readonly PdfName StructParents = PdfName.Get("StructParents");
    private static readonly PdfName StructParent = PdfName.Get("StructParent");

    private readonly PdfDocument _target;
    /// <summary>
    /// Keyed by the identity of the resolved source object, so two references to the same object
    /// share one copy.
    /// </summary>
    private readonly Dictionary<PdfObject, PdfReference> _copied = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<PdfDictionary, PdfReference> _pages = new(ReferenceEqualityComparer.Instance);

    public ObjectImporter(PdfDocument target)
    {
        _target = target;
    }

    public void RegisterPage(PdfDictionary sourcePage, PdfReference targetPage)
    {
        _pages[sourcePage] = targetPage;
    }

    /// <summary>Copies a page dictionary, flattening inheritable attributes onto the copy.</summary>
    public PdfDictionary ImportPageDictionary(PdfPage source)
    {
        var dict = new PdfDictionary();
        foreach (var (key, value) in source.Dictionary)
        {
            // These keys point at source-document structures such as its page tree and structure
            // tree, so they are not carried over.
            if (key == PdfName.Parent || key == StructParents || key == PdfName.Get("B") || key == PdfName.Get("PieceInfo"))
            {
                continue;
            }

            dict[key] = Import(value);
        }

        // The copy has no parent to inherit from, so values found on ancestors are written onto
        // the page itself unless the page already sets them.
        foreach (var key in PdfPage.InheritableKeys)
        {
            if (!dict.ContainsKey(key) && source.GetInheritable(key) is { } inherited)
            {
                dict[key] = Import(inherited);
            }
        }

        // A MediaBox is always present on the result, taken from source.MediaBox when neither the
        // page nor its ancestors supplied one.
        if (!dict.ContainsKey(PdfName.MediaBox))
        {
            dict[PdfName.MediaBox] = PdfArray.FromRectangle(source.MediaBox);
        }

        return dict;
    }

    public bool TryGetPage(PdfDictionary sourcePage, out PdfReference target) => _pages.TryGetValue(sourcePage, out target!);

    public bool TryGetCopy(PdfObject source, out PdfReference target) => _copied.TryGetValue(source, out target!);

    public PdfObject Import(PdfObject obj)
    {
        switch (obj)
        {
            case PdfReference r:
                // The reference is resolved first, so the memo is keyed by the object and not by
                // the reference.
                return ImportIndirect(r.Resolve());
            case PdfStream s:
                // A stream held directly is still turned into a new indirect target object.
                return ImportIndirect(s);
            case PdfDictionary d:
                return CopyDictionary(d);
            case PdfArray a:
                var items = new PdfArray();
                foreach (var item in a)
                {
                    items.Add(Import(item));
                }

                return items;
            default:
                return obj.Clone();
        }
    }

    private PdfObject ImportIndirect(PdfObject source)
    {
        if (source is PdfNull)
        {
            return PdfNull.Instance;
        }

        // A reference to a page of the source document becomes a reference to the copy of that page.
        if (source is PdfDictionary dict && source is not PdfStream && dict.IsType(PdfName.Page))
        {
            return _pages.TryGetValue(dict, out var page) ? page : PdfNull.Instance;
        }

        if (_copied.TryGetValue(source, out var existing))
        {
            return existing;
        }

        // The reference is reserved and memoized before the contents are copied, so a cycle
        // leading back to this object returns this reference instead of recursing forever; the
        // empty placeholder is replaced once the copy is built.
        var reference = _target.AddObject(new PdfDictionary());
        _copied[source] = reference;
        PdfObject copy = source switch
        {
            PdfStream s => CopyStream(s),
            PdfDictionary d => CopyDictionary(d),
            PdfArray => Import(source),
            _ => source.Clone(),
        };

        _target.ReplaceObject(reference, copy);
        return reference;
    }

    private PdfDictionary CopyDictionary(PdfDictionary d)
    {
        var result = new PdfDictionary();
        foreach (var (key, value) in d)
        {
            if (key == StructParent)
            {
                continue; // belongs to the source document's structure tree
            }

            result[key] = Import(value);
        }

        return result;
    }

    private PdfStream CopyStream(PdfStream s)
    {
        var copy = new PdfStream();
        foreach (var (key, value) in s)
        {
            // Length is not copied from the source dictionary; the stream's data is carried over
            // separately below.
            if (key == PdfName.Length || key == StructParents)
            {
                continue;
            }

            copy[key] = Import(value);
        }

        copy.CopyRawDataFrom(s);
        return copy;
    }
}
