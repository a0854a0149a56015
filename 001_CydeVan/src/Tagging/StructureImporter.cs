/*
 * Copies the part of a donor document's structure tree that the imported pages and annotations use
 * into the target's structure tree. Import reads the source parent tree to find which element owns
 * each marked-content ID on a page and which element owns each annotation, then adds every
 * ancestor of those elements to a needed set. Needed top-level elements are attached to the target
 * root through CopyElement, and Populate drains a queue filled by CopyShallow, filling in
 * attributes, page links and kids and copying further needed children as it meets them. A shared
 * copies map from source element to target reference keeps each element copied once, and Import
 * reads it last to register marked-content and annotation owners.
 */
using CydeVan.Objects;

namespace CydeVan.Tagging;

// A minimal structure tree copy for pages that come from donor documents (merge,
// insert, overlay): the copied pages' structure elements, their MCID and
// object-reference mappings, and links to existing target structure are preserved;
// everything unreferenced is dropped.
internal static class StructureImporter
{
    /// <summary>
    /// Caps both the number of collected marked-content entries and the number of copied elements,
    /// so a huge or looping structure cannot grow without bound.
    /// </summary>
    private const int MaxElements = 1_000_000;
    private static readonly PdfName StructTreeRoot = PdfName.Get("StructTreeRoot");
    private static readonly PdfName ParentTree = PdfName.Get("ParentTree");
    private static readonly PdfName StructParents = PdfName.Get("StructParents");
    private static readonly PdfName StructParent = PdfName.Get("StructParent");
    private static readonly PdfName Pg = PdfName.Get("Pg");
    private static readonly PdfName Mcid = PdfName.Get("MCID");
    private static readonly PdfName Obj = PdfName.Get("Obj");
    private static readonly PdfName Stm = PdfName.Get("Stm");
    private static readonly PdfName Ns = PdfName.Get("NS");
    private static readonly PdfName Lang = PdfName.Get("Lang");

    /// <summary>
    /// Expects the pages already copied, since annotation copies are looked up through the
    /// importer. When the target was empty, a missing target tree is created and the source
    /// language may be adopted.
    /// </summary>
    public static void Import(PdfDocument source, PdfDocument target, ObjectImporter importer,
        IReadOnlyList<(PdfPage source, PdfPage target)> pages, bool targetWasEmpty)
    {
        var sourceRoot = source.Catalog.GetDictionary(StructTreeRoot);
        if (sourceRoot == null)
            return;

        // A target that already has content but no structure tree is not tagged.
        if (!targetWasEmpty && target.Catalog.GetDictionary(StructTreeRoot) == null)
            return;

        // Map each parent tree entry (page StructParents / annotation StructParent)
        // back to the source structure elements.
        var parentEntries = new Dictionary<int, PdfObject>();
        // The parent tree is optional; without it no page or annotation can be tied to an element,
        // so needed stays empty and the method returns early.
        var parentTree = sourceRoot.GetDictionary(ParentTree);
        if (parentTree != null)
            ReadNumberTree(parentTree, parentEntries, 0);

        // Reference equality is used so that two distinct element dictionaries with equal contents
        // still count as separate elements.
        var needed = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var mcrs = new List<(PdfPage page, int mcid, PdfDictionary element)>();
        var objrs = new List<(PdfDictionary annotation, PdfDictionary element)>();
        // Maps each source page dictionary to its target page, so Pg entries can be redirected;
        // pages not imported have no entry and their links are dropped.
        var pageMap = new Dictionary<PdfDictionary, PdfPage>(ReferenceEqualityComparer.Instance);
        foreach (var (sourcePage, targetPage) in pages)
        {
            pageMap[sourcePage.Dictionary] = targetPage;
            // A page's parent tree entry is an array indexed by MCID. For example, [e1, null, e2]
            // yields MCID 0 owned by e1 and MCID 2 owned by e2, and the null slot is skipped.
            if (sourcePage.Dictionary.Get(StructParents) is PdfNumber sp
                && parentEntries.TryGetValue(sp.IntValue, out var spEntry)
                && spEntry.Resolve() is PdfArray mcArray)
            {
                for (int i = 0; i < mcArray.Count && mcrs.Count < MaxElements; i++)
                {
                    if (mcArray[i].Resolve() is PdfDictionary mce)
                    {
                        needed.Add(mce);
                        mcrs.Add((targetPage, i, mce));
                    }
                }
            }
            foreach (var annotObject in sourcePage.Dictionary.GetArray(PdfName.Annots) ?? new PdfArray())
            {
                if (annotObject.Resolve() is not PdfDictionary annot)
                    continue;
                // An annotation is linked only when its parent tree entry is a single element and
                // the importer already holds a copy of the annotation, because the owner is
                // registered on that copy.
                if (annot.Get(StructParent) is PdfNumber ap && parentEntries.TryGetValue(ap.IntValue, out var apEntry)
                    && apEntry.Resolve() is PdfDictionary ae
                    && importer.TryGetCopy(annot, out var copy) && copy.Resolve() is PdfDictionary annotCopy)
                {
                    needed.Add(ae);
                    objrs.Add((annotCopy, ae));
                }
            }
        }
        // Nothing on the imported pages belongs to the source structure, so the target tree is
        // left untouched.
        if (needed.Count == 0)
            return;

        // Keep the ancestors of the used elements.
        foreach (var element in needed.ToList())
        {
            var p = element.GetDictionary(PdfName.P);
            // Climbs /P until it reaches the source root, a dictionary without /S (not an
            // element), or depth 100. It stops early once an ancestor is already needed, because
            // that ancestor's own chain was or will be walked.
            for (int depth = 0; p != null && depth < 100 && !ReferenceEquals(p, sourceRoot) && p.ContainsKey(PdfName.S); depth++)
            {
                if (!needed.Add(p))
                    break;
                p = p.GetDictionary(PdfName.P);
            }
        }

        // Tagging is only enabled once there is something to copy.
        var structure = target.EnableTagging();
        var root = structure.Root;
        var copies = new Dictionary<PdfDictionary, PdfReference>(ReferenceEqualityComparer.Instance);
        var pending = new Queue<(PdfDictionary source, PdfReference copy)>();
        var sourceLanguage = source.Language;
        // Source "en-US" and target "en-us" compare equal, so otherLanguage is false. With target
        // "de", each top-level copy lacking its own /Lang is given "en-US" so its text keeps the
        // right language.
        if (targetWasEmpty && target.Language == null && sourceLanguage != null)
            target.Language = sourceLanguage;
        bool otherLanguage = sourceLanguage != null && !string.Equals(sourceLanguage, target.Language, StringComparison.OrdinalIgnoreCase);
        // Copy the top-level elements as siblings (a Document root element is not copied).
        foreach (var kidDict in Kids(sourceRoot).Select(k => k.Resolve()).OfType<PdfDictionary>())
        {
            if (!needed.Contains(kidDict) || copies.ContainsKey(kidDict))
                continue;
            // The source Document element maps to the target root itself, so its needed children
            // become direct children of the root rather than nesting a second document.
            if (kidDict.GetName(PdfName.S)?.Value == "Document")
            {
                copies[kidDict] = root.Reference;
                foreach (var child in Kids(kidDict).Select(k => k.Resolve()).OfType<PdfDictionary>())
                    if (needed.Contains(child) && !copies.ContainsKey(child))
                        CopyElement(child, root.Reference, root, source, target, importer,
                            structure, needed, copies, pending, otherLanguage, sourceLanguage);
            }
            else
                CopyElement(kidDict, root.Reference, root, source, target, importer, structure,
                    needed, copies, pending, otherLanguage, sourceLanguage);
        }
        // Fills in everything queued so far, including children discovered on the way, before the
        // leftover pass below.
        Populate(pending, copies, source, target, importer, structure, needed, pageMap, root);

        // Elements not reached from the root are copied from their topmost needed,
        // not yet copied ancestor, which is attached to the root.
        foreach (var entry in mcrs.Select(m => m.element).Concat(objrs.Select(o => o.element)))
        {
            if (copies.ContainsKey(entry))
                continue;
            var ancestor = entry;
            // Elements whose parent chain is broken, or not reachable from a top-level kid, are
            // found here. The walk stops at the first parent that is missing, not needed or
            // already copied, within 100 steps.
            for (int depth = 0; depth < 100; depth++)
            {
                var p = ancestor.GetDictionary(PdfName.P);
                if (p == null || !needed.Contains(p) || copies.ContainsKey(p))
                    break;
                ancestor = p;
            }
            CopyElement(ancestor, root.Reference, root, source, target, importer, structure,
                needed, copies, pending, otherLanguage, sourceLanguage);
            Populate(pending, copies, source, target, importer, structure, needed, pageMap, root);
        }
        // MCIDs are kept as they were in the source; only the owning element is switched to its
        // copy.
        foreach (var (page, mcid, element) in mcrs)
            if (copies.TryGetValue(element, out var copy))
                structure.SetMarkedContentOwner(page, mcid, copy);
        foreach (var (annotation, element) in objrs)
            if (copies.TryGetValue(element, out var copy))
                structure.SetAnnotationOwner(annotation, copy);

        // Class and role maps merge without overwriting definitions already there.
        MergeMaps(sourceRoot, structure.Dictionary, importer);
    }

    /// <summary>
    /// Source entries are imported only for keys the target map lacks, so the target's existing
    /// role and class definitions win on any clash.
    /// </summary>
    private static void MergeMaps(PdfDictionary sourceRoot, PdfDictionary targetRoot, ObjectImporter importer)
    {
        foreach (var name in new[] { "RoleMap", "ClassMap" })
        {
            var sourceMap = sourceRoot.GetDictionary(PdfName.Get(name));
            if (sourceMap == null || sourceMap.Count == 0)
                continue;
            var targetMap = targetRoot.GetDictionary(PdfName.Get(name));
            if (targetMap == null)
                targetRoot[PdfName.Get(name)] = targetMap = new PdfDictionary();
            foreach (var (key, value) in sourceMap)
                if (!targetMap.ContainsKey(key))
                    targetMap[key] = importer.Import(value);
        }
    }

    /// <summary>
    /// Every caller passes the root as parent, and the copy is appended to the root's kids. A /Lang
    /// set here is not overwritten by Populate, which skips keys the copy already has.
    /// </summary>
    private static void CopyElement(PdfDictionary element, PdfReference parent, PdfStructureElement root,
        PdfDocument source, PdfDocument target, ObjectImporter importer, PdfStructureTree structure,
        HashSet<PdfDictionary> needed, Dictionary<PdfDictionary, PdfReference> copies,
        Queue<(PdfDictionary source, PdfReference copy)> pending, bool otherLanguage, string sourceLanguage)
    {
        var copy = CopyShallow(element, parent, source, target, importer,
            copies, pending, out _);
        root.Kids().Add(copy);
        var lang = element.Get(Lang)
            ?? (otherLanguage ? new PdfString(sourceLanguage) : null);
        if (lang != null)
            ((PdfDictionary)copy.Resolve())[Lang] = lang.Clone();
    }

    /// <summary>
    /// Only the parent link is set now; the copies entry is recorded before Populate runs, so a
    /// later reference to the same element reuses this copy instead of copying it twice.
    /// </summary>
    private static PdfReference CopyShallow(PdfDictionary element, PdfReference parent,
        PdfDocument source, PdfDocument target, ObjectImporter importer,
        Dictionary<PdfDictionary, PdfReference> copies,
        Queue<(PdfDictionary source, PdfReference copy)> pending, out PdfDictionary copy)
    {
        copy = new PdfDictionary(PdfName.Get("StructElem"));
        copy[PdfName.P] = parent;
        var copyReference = target.AddObject(copy);
        copies[element] = copyReference;
        pending.Enqueue((element, copyReference));
        return copyReference;
    }

    private static void Populate(Queue<(PdfDictionary source, PdfReference copy)> pending,
        Dictionary<PdfDictionary, PdfReference> copies, PdfDocument source, PdfDocument target,
        ObjectImporter importer, PdfStructureTree structure, HashSet<PdfDictionary> needed,
        Dictionary<PdfDictionary, PdfPage> pageMap, PdfStructureElement root)
    {
        // Stops once copies reaches MaxElements, leaving any still queued copies with only their
        // type and parent link.
        while (pending.Count > 0 && copies.Count < MaxElements)
        {
            var (element, copyReference) = pending.Dequeue();
            var copy = (PdfDictionary)copyReference.Resolve();
            foreach (var (key, value) in element)
            {
                // /P and /Pg are rebuilt for the target, /K is rebuilt from needed kids, and /ID
                // is not carried over. Keys the copy already has, such as a language set by
                // CopyElement, are left as they are.
                if (key == PdfName.P || key == PdfName.K || key == Pg || key == PdfName.ID || copy.ContainsKey(key))
                    continue;
                if (key == Ns)
                {
                    // Namespaces are registered like the target's own; a shared URI keeps one object.
                    if (value.Resolve() is PdfDictionary ns && ns.GetText(Ns) is { } uri)
                        copy[Ns] = structure.GetNamespace(uri);
                    continue;
                }
                copy[key] = importer.Import(value);
            }
            // A /Pg pointing to a page that was not imported is omitted rather than left pointing
            // into the donor document.
            var elementPage = MapPage(element.GetDictionary(Pg), pageMap, target);
            if (elementPage != null)
                copy[Pg] = elementPage.Reference;
            var kids = new PdfArray();
            foreach (var kidObject in Kids(element))
            {
                var kid = kidObject.Resolve();
                if (kid is PdfNumber markedContent)
                {
                    // Bare integer MCIDs depend on the element's own page, so they are kept only
                    // when that page was imported.
                    var page = MapPage(element.GetDictionary(Pg), pageMap, target);
                    if (page != null)
                        kids.Add(new PdfNumber(markedContent.IntValue));
                    continue;
                }
                if (kid is not PdfDictionary kidDictionary)
                    continue;
                if (kidDictionary.GetName(PdfName.Type)?.Value == "MCR")
                {
                    var page = MapPage(kidDictionary.GetDictionary(Pg) ?? element.GetDictionary(Pg), pageMap, target);
                    // References into other content streams (/Stm) are dropped. A missing MCID
                    // becomes 0, and the page comes from the reference itself or else from the
                    // element.
                    if (!kidDictionary.ContainsKey(Stm) && page != null)
                    {
                        var mcr = new PdfDictionary(PdfName.Get("MCR"));
                        mcr[Pg] = page.Reference;
                        mcr.Set(Mcid, kidDictionary.GetInt(Mcid, 0));
                        kids.Add(mcr);
                    }
                }
                else if (kidDictionary.GetName(PdfName.Type)?.Value == "OBJR")
                {
                    // An object reference survives only if its target object, typically an
                    // annotation, was copied by the importer.
                    if (kidDictionary.Get(Obj) is { } objr && importer.TryGetCopy(objr, out var objrCopy))
                    {
                        var objectReference = new PdfDictionary(PdfName.Get("OBJR"));
                        objectReference[Obj] = objrCopy;
                        var page = MapPage(kidDictionary.GetDictionary(Pg), pageMap, target) ?? MapPage(element.GetDictionary(Pg), pageMap, target);
                        if (page != null)
                            objectReference[Pg] = page.Reference;
                        kids.Add(objectReference);
                    }
                }
                else if (kidDictionary.ContainsKey(PdfName.S) && needed.Contains(kidDictionary))
                    kids.Add(copies.TryGetValue(kidDictionary, out var kidCopy) ? kidCopy : CopyShallow(kidDictionary, copyReference, source, target, importer, copies, pending, out _));
            }
            // Kids that are not needed, or whose page or object was not imported, are simply left
            // out, so /K may end up empty.
            copy[PdfName.K] = kids;
        }
    }

    private static PdfPage? MapPage(PdfDictionary? sourcePage, Dictionary<PdfDictionary, PdfPage> pageMap,
        PdfDocument target)
    {
        return sourcePage != null && pageMap.TryGetValue(sourcePage, out var page) ? page : null;
    }

    /// <summary>Gets an element's /K entries as a flat sequence.</summary>
    private static IEnumerable<PdfObject> Kids(PdfDictionary element)
    {
        var k = element[PdfName.K];
        if (k == null)
            return [];
        // /K may hold one kid directly or an array of kids; both come back as one sequence, and a
        // missing /K gives an empty one.
        return k.Resolve() is PdfArray array ? array : new[] { k };
    }

    /// <summary>Reads the leaves of a simple (map-structured) number tree into a dictionary.</summary>
    private static void ReadNumberTree(PdfDictionary node, Dictionary<int, PdfObject> result, int depth)
    {
        // Depth limit guards against deeply nested or self-referencing trees.
        if (depth > 32)
            return;
        // Reads key-value pairs. For example, Nums [0 a 3 b] gives {0: a, 3: b}; a trailing
        // unpaired item or a non-number key is skipped, and a repeated key keeps the last value
        // read.
        var nums = node.GetArray(PdfName.Get("Nums"));
        if (nums != null)
            for (int i = 0; i + 1 < nums.Count; i += 2)
                if (nums[i].Resolve() is PdfNumber n)
                    result[n.IntValue] = nums[i + 1];
        var kids = node.GetArray(PdfName.Kids);
        if (kids != null)
            foreach (var kid in kids)
                if (kid.Resolve() is PdfDictionary child)
                    ReadNumberTree(child, result, depth + 1);
    }
}
