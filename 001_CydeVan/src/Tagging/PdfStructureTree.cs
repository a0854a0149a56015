/*
 * Loads the catalog's structure tree root or creates one, reads any existing parent tree into a
 * sorted map from integer key to owner, and sets the catalog's MarkInfo Marked flag. Elements are
 * built through CreateElement. Marked-content and annotation registrations draw keys from one
 * shared counter and mark the tree dirty. Each page keeps one key whose value is an array of owner
 * references indexed by MCID, cached per page dictionary. When the document is about to save, the
 * map is written back as a flat number tree together with the next free key.
 */
using CydeVan.Objects;

namespace CydeVan.Tagging;

/// <summary>The mutable logical structure tree of a <see cref="PdfDocument"/>.</summary>
public sealed class PdfStructureTree
{
    private readonly PdfDocument _document;
    private readonly PdfDictionary _root;
    /// <summary>
    /// Keys are StructParent or StructParents integers. Values are either a page's owner array or a
    /// single element reference. The sorted order makes Nums come out in ascending key order.
    /// </summary>
    private readonly SortedDictionary<int, PdfObject> _parentTree = new();
    /// <summary>
    /// Keyed by the identity of the page dictionary, so two PdfPage objects over the same
    /// dictionary share one owner array.
    /// </summary>
    private readonly Dictionary<PdfDictionary, PageMarks> _pages = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The next unused parent-tree key, shared by page allocations and annotation allocations.
    /// </summary>
    private int _nextKey;
    /// <summary>
    /// Set by every registration so that WriteParentTree rebuilds the number tree.
    /// </summary>
    private bool _dirty;

    internal const string Pdf20Namespace = "http://iso.org/pdf2/ssn";

    internal PdfStructureTree(PdfDocument document)
    {
        _document = document;
        var catalog = document.Catalog;
        if (catalog.GetDictionary(PdfName.Get("StructTreeRoot")) is { } existing)
        {
            _root = existing;
            if (existing.GetDictionary(PdfName.Get("ParentTree")) is { } parentTree)
                ReadNumberTree(parentTree, 0);
            // Takes the larger of the stored next key and one past the highest key read, so a
            // stale stored value cannot cause collisions. For example, a stored 3 with keys 0 to 7
            // gives 8.
            _nextKey = Math.Max(existing.GetInt(PdfName.Get("ParentTreeNextKey"), 0), _parentTree.Count == 0 ? 0 : _parentTree.Keys.Max() + 1);
            // A lone referenced kid, bare or in a one-element array, is reused as the root
            // element. Otherwise a new Document element is added beside the existing kids.
            Root = FindDocumentElement() ?? CreateRootElement();
        }
        else
        {
            _root = new PdfDictionary(PdfName.Get("StructTreeRoot"));
            catalog[PdfName.Get("StructTreeRoot")] = document.AddObject(_root);
            Root = CreateRootElement();
        }

        var markInfo = catalog.GetDictionary(PdfName.Get("MarkInfo"));
        if (markInfo == null) catalog[PdfName.Get("MarkInfo")] = markInfo = new PdfDictionary();
        markInfo.Set(PdfName.Get("Marked"), true);
        // The parent tree is only serialized at save time, after all registrations are done.
        document.BeforeSave += _ => WriteParentTree();
    }

    /// <summary>The document root structure element.</summary>
    public PdfStructureElement Root { get; }

    /// <summary>The structure tree root dictionary.</summary>
    public PdfDictionary Dictionary => _root;

    /// <summary>
    /// Walks K depth-first from the root without recursion. It adds the PDF 2.0 namespace to PDF
    /// 2.0 types that lack NS. The visited set stops cycles, and depth grows only through element
    /// dictionaries, not arrays. The namespace object is created only when the first match is
    /// found.
    /// </summary>
    internal void UsePdf20Namespace()
    {
        PdfReference? ns = null;
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<(PdfObject Node, int Depth)>();
        var rootKids = _root.Get(PdfName.K);
        if (rootKids != null) stack.Push((rootKids, 0));
        while (stack.Count > 0)
        {
            var (node, depth) = stack.Pop();
            if (depth > 100) continue;
            switch (node.Resolve())
            {
                case PdfArray array:
                    foreach (var child in array) stack.Push((child, depth));
                    break;
                case PdfDictionary dictionary:
                {
                    var type = dictionary.GetName(PdfName.S);
                    // Entries without S, such as MCR or OBJR dictionaries, are skipped, as are
                    // elements already handled.
                    if (type == null || !visited.Add(dictionary)) break;
                    if (!dictionary.ContainsKey(PdfName.Get("NS")) && StructureType.IsPdf20Type(type.Value))
                        dictionary[PdfName.Get("NS")] = ns ??= GetNamespace(Pdf20Namespace);
                    if (dictionary.Get(PdfName.K) is { } kids) stack.Push((kids, depth + 1));
                    break;
                }
            }
        }
    }

    internal PdfReference GetNamespace(string uri)
    {
        var namespaces = _root.GetArray(PdfName.Get("Namespaces"));
        if (namespaces == null) _root[PdfName.Get("Namespaces")] = namespaces = [];
        // Only indirect entries are matched, so a direct namespace dictionary with the same URI
        // does not prevent a new one from being added.
        foreach (var item in namespaces)
            if (item is PdfReference reference && reference.Resolve() is PdfDictionary { } dictionary && dictionary.GetText(PdfName.Get("NS")) == uri)
                return reference;
        var ns = new PdfDictionary(PdfName.Get("Namespace"));
        ns.SetText(PdfName.Get("NS"), uri);
        var created = _document.AddObject(ns);
        namespaces.Add(created);
        return created;
    }

    /// <summary>Maps a custom structure type to a standard target role in <c>RoleMap</c>.</summary>
    public void MapRole(string customType, string standardType)
    {
        var roles = _root.GetDictionary(PdfName.Get("RoleMap"));
        if (roles == null) _root[PdfName.Get("RoleMap")] = roles = new PdfDictionary();
        // A later call for the same custom type overwrites the earlier mapping.
        roles[PdfName.Get(customType)] = PdfName.Get(standardType);
    }

    private PdfStructureElement CreateRootElement()
    {
        var document = CreateElement("Document", null);
        // K may be an array, a single object or absent, and each branch keeps the existing kids.
        if (_root.Get(PdfName.K) is PdfArray array) array.Add(document.Reference);
        else if (_root[PdfName.K] is { } existing) _root[PdfName.K] = new PdfArray(existing, document.Reference);
        else _root[PdfName.K] = document.Reference;
        return document;
    }

    private PdfStructureElement? FindDocumentElement()
    {
        var kids = _root[PdfName.K];
        // A one-element array is unwrapped so that it is treated like a single reference.
        if (kids is PdfArray { Count: 1 } array) kids = array[0];
        return kids is PdfReference reference && reference.Resolve() is PdfDictionary dictionary ? new(this, dictionary, reference) : null;
    }

    internal PdfStructureElement CreateElement(string type, PdfStructureElement? parent)
    {
        var dictionary = new PdfDictionary(PdfName.Get("StructElem")) { [PdfName.S] = PdfName.Get(type) };
        var reference = _document.AddObject(dictionary);
        // A top-level element's parent is the tree root's reference.
        dictionary[PdfName.P] = parent?.Reference ?? _document.GetReference(_root);
        return new(this, dictionary, reference);
    }

    internal int AddMarkedContent(PdfStructureElement element, PdfPage page)
    {
        var marks = GetPageMarks(page);
        // The MCID is the current length of the page's owner array, so a page's MCIDs run 0, 1, 2
        // and so on, and each one's array index equals its value.
        var mcid = marks.Owners.Count;
        marks.Owners.Add(element.Reference);
        var kids = element.Kids();
        // The first page an element receives becomes its Pg. Later content on that same page
        // (matched by object number only) is added as a bare integer. Content on any other page
        // needs an MCR dictionary with an explicit Pg.
        if (element.Dictionary[PdfName.Get("Pg")] == null)
        {
            element.Dictionary[PdfName.Get("Pg")] = page.Reference;
            kids.Add(new PdfNumber(mcid));
        }
        else if (element.Dictionary[PdfName.Get("Pg")] is PdfReference pageReference &&
                 pageReference.ObjectNumber == page.Reference.ObjectNumber)
        {
            kids.Add(new PdfNumber(mcid));
        }
        else
        {
            var markedRef = new PdfDictionary(PdfName.Get("MCR"));
            markedRef[PdfName.Get("Pg")] = page.Reference;
            markedRef.Set(PdfName.Get("MCID"), mcid);
            kids.Add(markedRef);
        }
        _dirty = true;
        return mcid;
    }

    internal void AddObjectReference(PdfStructureElement element, PdfAnnotation annotation, PdfPage page)
    {
        if (annotation.Reference == null)
            throw new ArgumentException("The annotation must be an indirect object.");
        var objectReference = new PdfDictionary(PdfName.Get("OBJR"));
        objectReference[PdfName.Get("Obj")] = annotation.Reference;
        objectReference[PdfName.Get("Pg")] = page.Reference;
        element.Kids().Add(objectReference);
        if (element.Dictionary[PdfName.Get("Pg")] == null)
            element.Dictionary[PdfName.Get("Pg")] = page.Reference;
        // Each annotation uses its own key, whose value is the element reference itself rather
        // than an array.
        var key = _nextKey++;
        annotation.Dictionary.Set(PdfName.Get("StructParent"), key);
        _parentTree[key] = element.Reference;
        _dirty = true;
    }

    internal void SetMarkedContentOwner(PdfPage page, int mcid, PdfReference element)
    {
        // Pads the array with nulls so the index exists. For example, count 2 and mcid 4 adds
        // three nulls, then index 4 is replaced.
        var owners = GetPageMarks(page).Owners;
        while (owners.Count <= mcid) owners.Add(PdfNull.Instance);
        owners[mcid] = element;
        _dirty = true;
    }

    internal void SetAnnotationOwner(PdfDictionary annotation, PdfReference element)
    {
        var key = _nextKey++;
        annotation.Set(PdfName.Get("StructParent"), key);
        _parentTree[key] = element;
        _dirty = true;
    }

    private PageMarks GetPageMarks(PdfPage page)
    {
        if (_pages.TryGetValue(page.Dictionary, out var marks)) return marks;
        PdfArray? owners = null;
        int key;
        // Reuses the page's existing StructParents key when the parent tree holds it. If that
        // value is not an array, a fresh empty array replaces it under the same key.
        if (page.Dictionary.Get(PdfName.Get("StructParents")) is PdfNumber { } existing &&
            _parentTree.TryGetValue(existing.IntValue, out var existingOwners))
        {
            key = existing.IntValue;
            owners = existingOwners.Resolve() as PdfArray;
        }
        else
        {
            key = _nextKey++;
        }
        if (owners == null)
        {
            owners = [];
            _parentTree[key] = owners;
        }
        page.Dictionary.Set(PdfName.Get("StructParents"), key);
        marks = new(key, owners);
        _pages[page.Dictionary] = marks;
        return marks;
    }

    private void ReadNumberTree(PdfDictionary node, int depth)
    {
        // Flattens the number tree through Nums pairs and Kids, stopping below depth 32. An odd
        // trailing entry is ignored, a repeated key keeps the last value, and values are stored
        // unresolved.
        if (depth > 32) return;
        if (node.GetArray(PdfName.Get("Nums")) is { } entries)
        {
            for (var i = 0; i + 1 < entries.Count; i += 2)
                if (entries[i].Resolve() is PdfNumber { } key)
                    _parentTree[key.IntValue] = entries[i + 1];
        }
        if (node.GetArray(PdfName.Kids) is { } kids)
            foreach (var kid in kids)
                if (kid.Resolve() is PdfDictionary child)
                    ReadNumberTree(child, depth + 1);
    }

    private void WriteParentTree()
    {
        // Rebuilding is skipped only when nothing changed and a ParentTree already exists.
        if (!_dirty && _root.ContainsKey(PdfName.Get("ParentTree"))) return;
        var nums = new PdfArray();
        foreach (var (key, value) in _parentTree)
        {
            nums.Add(new PdfNumber(key));
            // Owner arrays must be indirect objects. An array that already has a reference keeps
            // it.
            nums.Add(value is PdfArray array ? _document.GetReference(array) ?? _document.AddObject(array) : value);
        }
        var numberTree = new PdfDictionary();
        numberTree[PdfName.Get("Nums")] = nums;
        // Each rebuild stores a new single-node tree in place of the previous ParentTree entry.
        _root[PdfName.Get("ParentTree")] = _document.AddObject(numberTree);
        _root.Set(PdfName.Get("ParentTreeNextKey"), _nextKey);
        _dirty = false;
    }

    /// <summary>
    /// Owners is the same array instance stored in the parent-tree map, so entries added after
    /// lookup appear when the tree is written.
    /// </summary>
    private sealed class PageMarks
    {
        public PageMarks(int key, PdfArray owners)
        {
            Key = key;
            Owners = owners;
        }

        public int Key { get; }
        public PdfArray Owners { get; }
    }
}
