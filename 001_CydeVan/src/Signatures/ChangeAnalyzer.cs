using System;
using System.Collections.Generic;
using System.Linq;
using CydeVan.Forms;
using CydeVan.Objects;

namespace CydeVan.Signatures;

/// <summary>
/// Compares the part of a document covered by a signature (its byte range as signed) with
/// the document as it stands now, classifying what was added on top and what, if anything,
/// altered the signed part.
/// </summary>
internal static class ChangeAnalyzer
{
    // Bound on the number of objects examined, so that a pathological or malicious
    // document cannot stall verification.
    private const int MaxVisits = 2_000_000;
    /// <summary>
    /// These keys point back up the tree or across to related annotations and pages. Following them
    /// would let a walk escape into objects that are compared elsewhere.
    /// </summary>
    private static readonly PdfName[] SkippedKeys = [PdfName.Parent, PdfName.P, PdfName.Get("Pg"), PdfName.Get("Popup"), PdfName.Get("IRT")];

    /// <summary>
    /// Produces the classified list of changes. <paramref name="certification"/> is the
    /// level stated by the certifying signature as it appears inside the signed version.
    /// </summary>
    public static List<DocumentChange> Analyze(PdfDocument signed, PdfDocument current, CertificationLevel? certification)
    {
        // Run is called before the permitted set is built, because the structure exemption below
        // depends on which kinds of change were actually observed.
        Analysis analysis = new(signed, current);
        analysis.Run();
        HashSet<DocumentChangeKind> observed = [.. analysis.Changes.Select(c => c.Kind)];
        HashSet<DocumentChangeKind> permitted = Permitted(certification);
        // Structure changes are allowed at every certification level, including NoChanges, when
        // the only other kinds observed are validation data and document time-stamps. Tag updates
        // that come with adding validation data or a time-stamp are therefore accepted, but tag
        // changes alongside any other kind of change are not.
        if (observed.Contains(DocumentChangeKind.Structure) && observed.All(k => k is DocumentChangeKind.ValidationData or DocumentChangeKind.DocumentTimestamp or DocumentChangeKind.Structure))
        {
            permitted.Add(DocumentChangeKind.Structure);
        }
        return analysis.Changes.Select(c => new DocumentChange(c.Kind, c.Description, permitted.Contains(c.Kind))).ToList();
    }

    private static HashSet<DocumentChangeKind> Permitted(CertificationLevel? certification)
    {
        // Validation data, document time-stamps and metadata are permitted at every level. A null
        // certification, meaning there is no certifying signature, falls through both checks below
        // and gets the widest set, which includes annotations.
        HashSet<DocumentChangeKind> result = [DocumentChangeKind.ValidationData, DocumentChangeKind.DocumentTimestamp, DocumentChangeKind.Metadata];
        if (certification == CertificationLevel.NoChanges)
        {
            return result;
        }
        result.UnionWith([DocumentChangeKind.Signature, DocumentChangeKind.FormFill, DocumentChangeKind.Structure]);
        if (certification == CertificationLevel.FormFilling)
        {
            return result;
        }
        result.Add(DocumentChangeKind.Annotation);
        return result;
    }

    /// <summary>
    /// A single comparison of a signed <paramref name="signed"/> version with a later
    /// <paramref name="current"/> one.
    /// </summary>
    private sealed class Analysis(PdfDocument signed, PdfDocument current)
    {
        private readonly HashSet<int> _assigned = [];
        private readonly HashSet<string> _descriptions = new(StringComparer.Ordinal);
        private int _visits;

        public List<(DocumentChangeKind Kind, string Description)> Changes { get; } = [];

        private void Add(DocumentChangeKind kind, string description)
        {
            // Duplicates are detected by description alone. A second change with the same text is
            // dropped even when its kind differs, so the first kind recorded for that text is the
            // one kept.
            if (_descriptions.Add(description))
            {
                Changes.Add((kind, description));
            }
        }

        /// <summary>
        /// An object counts as changed when the current object database does not hold the
        /// same entry for it as the signed one.
        /// </summary>
        private bool Changed(int number) => !current.Store.HasSameEntry(number, signed.Store);

        /// <summary>
        /// Walks the object graph below <paramref name="start"/> and returns <see langword="true"/>
        /// when an object is found that is changed compared with the earlier version. Pages,
        /// page-tree nodes and annotations reached through references are cut off, since they
        /// are compared on their own. Every object claimed on the way is remembered across
        /// comparisons, so it is examined only once.
        /// </summary>
        private bool Reach(PdfObject? start)
        {
            bool changed = false;
            Stack<PdfObject> stack = new();
            if (start is PdfReference root)
            {
                // The first claim of an object number wins. A second walk that reaches the same
                // object returns false, so a change is reported only under whichever comparison
                // reached the object first. This is why the steps in Run come in a fixed order.
                if (!_assigned.Add(root.ObjectNumber))
                {
                    return false;
                }
                changed = Changed(root.ObjectNumber);
                start = root.Resolve();
            }
            if (start is not null)
            {
                stack.Push(start);
            }
            // When the visit budget runs out, the walk stops and reports the objects it could not
            // examine as changed. The budget is shared by every Reach call in this analysis, so later
            // steps may examine fewer objects.
            while (stack.Count > 0 && _visits++ < MaxVisits)
            {
                switch (stack.Pop())
                {
                    case PdfReference reference:
                        PdfObject? resolved = reference.Resolve();
                        // Pages and annotations are left before they are claimed, so a later call
                        // to AnalyzePages or AnalyzeAnnotations can still claim and compare them.
                        if (resolved is PdfDictionary page && (IsPageNode(page) || IsAnnotation(page)))
                        {
                            break;
                        }
                        if (!_assigned.Add(reference.ObjectNumber))
                        {
                            break;
                        }
                        if (Changed(reference.ObjectNumber))
                        {
                            changed = true;
                        }
                        if (resolved is not null)
                        {
                            stack.Push(resolved);
                        }
                        break;
                    case PdfDictionary dictionary:
                        foreach ((PdfName key, PdfObject item) in dictionary)
                        {
                            if (Array.IndexOf(SkippedKeys, key) < 0)
                            {
                                stack.Push(item);
                            }
                        }
                        break;
                    case PdfArray array:
                        foreach (PdfObject item in array)
                        {
                            stack.Push(item);
                        }
                        break;
                }
            }
            return changed || stack.Count > 0;
        }

        private bool Claim(PdfObject? obj) => obj is PdfReference reference && _assigned.Add(reference.ObjectNumber) && Changed(reference.ObjectNumber);

        private static bool IsPageNode(PdfDictionary d)
        {
            // Page and page-tree nodes are never descended into; the comparison reaches them
            // through the page objects themselves, so that structural differences (renumbered
            // pages, recounted page tree nodes) are not confused with content changes.
            string? type = d.GetName(PdfName.Type)?.Value;
            return type is "Page" or "Pages";
        }

        /// <summary>
        /// Any dictionary with a /Subtype and a /Rect is taken for an annotation. Annotations
        /// are compared per page, not through references from other objects.
        /// </summary>
        private static bool IsAnnotation(PdfDictionary d) =>
            d.ContainsKey(PdfName.Subtype) && d.ContainsKey(PdfName.Rect);

        public void Run()
        {
            PdfDictionary catalog = current.Catalog;
            PdfDictionary signedCatalog = signed.Catalog;
            // DSS is reached before anything else. That way, objects shared between validation
            // data and other parts are counted as validation data and not reported again as some
            // other change.
            if (Reach(catalog[PdfName.Get("DSS")]))
            {
                Add(DocumentChangeKind.ValidationData, "validation data (DSS) added or changed");
            }
            // Signature values must be examined before AnalyzeFields. AnalyzeFields looks up the
            // descriptions added here to avoid reporting a newly signed field a second time.
            AnalyzeSignatureValues();
            // Reach catches objects whose content changed behind the same reference. SameValue
            // catches a reference that was replaced, added or removed.
            if (Reach(current.Trailer[PdfName.Info]) || !SameValue(current.Trailer[PdfName.Info], signed.Trailer[PdfName.Info]))
            {
                Add(DocumentChangeKind.Metadata, "document information changed");
            }
            if (Reach(catalog[PdfName.Metadata]) || !SameValue(catalog[PdfName.Metadata], signedCatalog[PdfName.Metadata]))
            {
                Add(DocumentChangeKind.Metadata, "XMP metadata changed");
            }
            AnalyzePages();
            AnalyzeFields();
            AnalyzeAcroForm(catalog[PdfName.AcroForm], signedCatalog[PdfName.AcroForm]);
            if (Reach(catalog[PdfName.Get("StructTreeRoot")]) || !SameValue(catalog[PdfName.Get("StructTreeRoot")], signedCatalog[PdfName.Get("StructTreeRoot")]))
            {
                Add(DocumentChangeKind.Structure, "logical structure (tags) changed");
            }

            // Everything else in the catalog must be unchanged.
            HashSet<string> recognised = ["DSS", "Metadata", "AcroForm", "StructTreeRoot", "Pages", "Type"];
            // Keys from both catalogs are visited, so an entry that was removed is reported as
            // well as one that was added.
            foreach (PdfName key in catalog.Keys.Concat(signedCatalog.Keys).Distinct())
            {
                if (recognised.Contains(key.Value))
                {
                    continue;
                }
                PdfObject? value = catalog[key];
                if (!Reach(value) && SameValue(value, signedCatalog[key]))
                {
                    continue;
                }
                // MarkInfo maps to Structure and Extensions maps to ValidationData, so these keys
                // can fall under the permitted kinds. Any other catalog key maps to Other, which
                // no certification level permits.
                Add(key.Value is "MarkInfo" ? DocumentChangeKind.Structure : key.Value is "Extensions" ? DocumentChangeKind.ValidationData : DocumentChangeKind.Other, key.Value is "MarkInfo" ? "logical structure (/MarkInfo) changed" : key.Value is "Extensions" ? "developer extensions (/Extensions) changed" : "document catalog: /" + key.Value + " " + (value is null ? "removed" : signedCatalog[key] is null ? "added" : "changed"));
            }
        }

        /// <summary>
        /// A signature present in the current document must carry exactly the content of the
        /// signature in the signed document: a changed value behind an unchanged object number
        /// is just as much an alteration as a new reference would be, or more.
        /// </summary>
        private void AnalyzeSignatureValues()
        {
            // When several signature fields share a full name, only the first one is kept as the
            // signed counterpart.
            Dictionary<string, PdfSignatureField> before = signed.GetForm()?.Fields.OfType<PdfSignatureField>().GroupBy(f => f.FullName, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal) ?? new Dictionary<string, PdfSignatureField>(StringComparer.Ordinal);
            foreach (PdfSignatureField field in current.GetForm()?.Fields.OfType<PdfSignatureField>() ?? [])
            {
                PdfObject? value = field.Dictionary[PdfName.V];
                if (value is null)
                {
                    continue;
                }
                bool changed = Reach(value);
                before.TryGetValue(field.FullName, out PdfSignatureField? signedField);
                PdfObject? signedValue = signedField?.Dictionary[PdfName.V];
                if (!changed && SameValue(value, signedValue))
                {
                    continue;
                }
                // A value that did not exist in the signed version counts as a new signature, or
                // as a document time-stamp when the SubFilter is ETSI.RFC3161. A value that did
                // exist and now differs is reported as Other, which is never permitted.
                if (signedValue is null)
                {
                    Add(field.SignatureDictionary?.GetName(PdfName.SubFilter)?.Value == "ETSI.RFC3161" ? DocumentChangeKind.DocumentTimestamp : DocumentChangeKind.Signature, (field.SignatureDictionary?.GetName(PdfName.SubFilter)?.Value == "ETSI.RFC3161" ? "document time-stamp '" : "field '") + field.FullName + (field.SignatureDictionary?.GetName(PdfName.SubFilter)?.Value == "ETSI.RFC3161" ? "' added" : "' signed"));
                }
                else
                {
                    Add(DocumentChangeKind.Other, "signature in field '" + field.FullName + "' replaced or changed");
                }
            }
        }

        /// <summary>
        /// Comparison is by page object identifier — page numbers shift when pages are
        /// inserted. A page that is new or changed in the current document is a change; an
        /// unchanged page with a different number is a reorder.
        /// </summary>
        private void AnalyzePages()
        {
            Dictionary<int, PdfPage> signedPages = signed.Pages.ToDictionary(p => p.Reference.ObjectNumber);
            IReadOnlyList<PdfPage> currentPages = current.Pages;
            List<int> currentNumbers = currentPages.Select(p => p.Reference.ObjectNumber).ToList();
            List<int> signedNumbers = [.. signed.Pages.Select(p => p.Reference.ObjectNumber)];
            // Pages are matched by object number. For example, if the signed version had pages 5,
            // 7, 9 and the current one has 5, 9, 11, then one page was added (11) and one was
            // removed (7), and no reorder is reported.
            int added = currentNumbers.Count(n => !signedPages.ContainsKey(n));
            int removed = signedNumbers.Count(n => !currentNumbers.Contains(n));
            if (added > 0)
            {
                Add(DocumentChangeKind.Pages, $"{added} page(s) added");
            }
            if (removed > 0)
            {
                Add(DocumentChangeKind.Pages, $"{removed} page(s) removed");
            }
            if (added == 0 && removed == 0 && !currentNumbers.SequenceEqual(signedNumbers))
            {
                Add(DocumentChangeKind.Pages, "pages reordered");
            }
            // The page tree is walked before the individual pages are compared. Inherited entries
            // on tree nodes are therefore claimed under page-tree descriptions first.
            AnalyzePageTree(current.Catalog[PdfName.Pages]);
            for (int index = 0; index < currentPages.Count; index++)
            {
                PdfPage page = currentPages[index];
                if (!signedPages.TryGetValue(page.Reference.ObjectNumber, out PdfPage? before))
                {
                    continue;
                }
                string where = $"page {index + 1}";
                // Retained is true only when this analysis is the first to claim the page object
                // and that object differs from its signed entry. An unchanged page object skips
                // the key-by-key comparison, though objects it references are still walked.
                bool retained = _assigned.Add(page.Reference.ObjectNumber) && Changed(page.Reference.ObjectNumber);
                bool material = false;
                bool structural = false;
                foreach (PdfName key in page.Dictionary.Keys.Concat(before.Dictionary.Keys).Distinct())
                {
                    if (key == PdfName.Parent || key == PdfName.Annots)
                    {
                        // The page-tree parent names the enclosing node; annotation
                        // references are compared individually as annotations.
                        continue;
                    }
                    PdfObject? value = page.Dictionary[key];
                    // The single & is used on purpose so that Reach always runs, even when the
                    // first operand is already false. Every referenced object is claimed here, so
                    // later steps do not attribute it elsewhere.
                    if ((!retained || SameValue(value, before.Dictionary[key])) & !Reach(value))
                    {
                        continue;
                    }
                    string name = key.Value;
                    if (name == "StructParents" || name == "Tabs")
                    {
                        structural = true;
                    }
                    else
                    {
                        material = true;
                    }
                }
                // A page without its own Resources uses the inherited ones, and those must be
                // checked as part of this page's content.
                if (!page.Dictionary.ContainsKey(PdfName.Resources) && Reach(Inherited(page.Dictionary, PdfName.Resources)))
                {
                    material = true;
                }
                if (material)
                {
                    Add(DocumentChangeKind.PageContent, where + ": content changed");
                }
                if (structural)
                {
                    Add(DocumentChangeKind.Structure, where + ": structure entries changed");
                }
                AnalyzeAnnotations(page, before, where);
            }
        }

        /// <summary>
        /// Page attributes (/Resources, /MediaBox and the rest) are inherited through the
        /// page tree, which the page object alone does not record.
        /// </summary>
        private static PdfObject? Inherited(PdfDictionary page, PdfName key)
        {
            PdfDictionary? node = page;
            // The loop is capped at 64 levels so that a cycle through Parent cannot loop forever.
            // If the cap is reached, the result is null, the same as when no node has the key.
            for (int guard = 0; node is not null && guard < 64; guard++)
            {
                PdfObject? value = node[key];
                if (value is not null)
                {
                    return value;
                }
                node = node.GetDictionary(PdfName.Parent);
            }
            return null;
        }

        /// <summary>
        /// Walks the page tree below <paramref name="node"/>. A node that changed has its
        /// entries (other than /Kids, /Count and /Parent) compared with its former
        /// counterpart, and every node is searched for changed objects reachable from its
        /// entries. Page objects themselves are compared separately.
        /// </summary>
        private void AnalyzePageTree(PdfObject? node, int depth = 0)
        {
            // The depth cap limits recursion when Kids form a cycle or a deep chain. Claiming the
            // node also stops any node from being visited twice.
            if (depth > 64 || node is not PdfReference reference || reference.Resolve() is not PdfDictionary tree || tree.GetName(PdfName.Type)?.Value == "Page" || !_assigned.Add(reference.ObjectNumber))
            {
                // Pages are compared on their own, and a node already compared is not
                // walked again.
                return;
            }
            if (Changed(reference.ObjectNumber))
            {
                // The /Kids list is compared through the kids themselves; the /Count entry
                // is derived from the pages and is ignored.
                if (signed.Store.GetObject(reference.ObjectNumber) is PdfDictionary before)
                {
                    foreach (PdfName key in tree.Keys.Concat(before.Keys).Distinct())
                    {
                        if (key.Value is not ("Kids" or "Count" or "Parent") && !SameValue(tree[key], before[key]))
                        {
                            Add(DocumentChangeKind.PageContent, "page tree: inherited /" + key.Value + " changed");
                        }
                    }
                }
            }
            foreach (PdfName key in tree.Keys)
            {
                if (key.Value is not ("Kids" or "Parent") && Reach(tree[key]))
                {
                    Add(DocumentChangeKind.PageContent, "page tree: inherited /" + key.Value + " changed");
                }
            }
            if (tree.GetArray(PdfName.Kids) is { } kids)
            {
                foreach (PdfObject kid in kids)
                {
                    AnalyzePageTree(kid, depth + 1);
                }
            }
        }

        /// <summary>
        /// Annotations other than widgets are compared by object number: added, changed and
        /// removed ones are reported. A removed widget is reported as a form field change.
        /// </summary>
        private void AnalyzeAnnotations(PdfPage page, PdfPage before, string where)
        {
            // The Annots array object is claimed here so that Reach, starting from an annotation,
            // never attributes the array itself.
            Claim(page.Dictionary[PdfName.Annots]);
            Dictionary<int, PdfReference> signedAnnots = AnnotationReferences(before.Dictionary);
            Dictionary<int, PdfReference> currentAnnots = AnnotationReferences(page.Dictionary);
            foreach ((int number, PdfReference reference) in currentAnnots)
            {
                if (reference.Resolve() is not PdfDictionary annot || IsWidget(annot))
                {
                    continue;
                }
                string subtype = annot.GetName(PdfName.Subtype)?.Value ?? "?";
                if (!signedAnnots.ContainsKey(number))
                {
                    // The added annotation is walked only to claim its objects. It is already
                    // reported as added, so a change found inside it is not reported separately.
                    Reach(reference);
                    Add(DocumentChangeKind.Annotation, where + ": " + subtype + " annotation added");
                }
                else if (Reach(reference))
                {
                    Add(DocumentChangeKind.Annotation, where + ": " + subtype + " annotation changed");
                }
            }
            foreach ((int number, _) in signedAnnots)
            {
                // Removed annotations are looked up in the signed store, because the current
                // document may no longer hold them.
                if (currentAnnots.ContainsKey(number) || signed.Store.GetObject(number) is not PdfDictionary annot)
                {
                    continue;
                }
                if (IsWidget(annot))
                {
                    Add(DocumentChangeKind.FormFields, where + ": form field widget removed");
                }
                else
                {
                    Add(DocumentChangeKind.Annotation, where + ": " + (annot.GetName(PdfName.Subtype)?.Value ?? "?") + " annotation removed");
                }
            }
            // Annotations written directly into the array have no object of their own, so
            // the array itself is compared.
            if (page.Dictionary.GetArray(PdfName.Annots) is PdfArray annots && annots.Any(a => a is PdfDictionary) && !SameValue(page.Dictionary[PdfName.Annots], before.Dictionary[PdfName.Annots]))
            {
                Add(DocumentChangeKind.Annotation, where + ": annotations changed");
            }
        }

        private static Dictionary<int, PdfReference> AnnotationReferences(PdfDictionary page)
        {
            Dictionary<int, PdfReference> result = [];
            foreach (PdfObject item in page.GetArray(PdfName.Annots) ?? new PdfArray())
            {
                if (item is PdfReference reference)
                {
                    // When the same annotation object is listed twice, only the first reference is
                    // kept.
                    result.TryAdd(reference.ObjectNumber, reference);
                }
            }
            return result;
        }

        private static bool IsWidget(PdfDictionary annot) => annot.GetName(PdfName.Subtype)?.Value == "Widget";

        private void AnalyzeFields()
        {
            Dictionary<string, PdfFormField> before = signed.GetForm()?.Fields.GroupBy(f => f.FullName, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal) ?? new Dictionary<string, PdfFormField>(StringComparer.Ordinal);
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (PdfFormField field in current.GetForm()?.Fields ?? [])
            {
                // When a field name appears more than once, only the first field with that name is
                // examined.
                if (!names.Add(field.FullName))
                {
                    continue;
                }
                // The field dictionary, its widgets and its ancestors all hold information
                // that belongs to this field and can change its value or its appearance, so
                // all of them are searched for changed objects.
                bool changed = Reach((PdfObject?)current.GetReference(field.Dictionary) ?? field.Dictionary);
                foreach (PdfWidget widget in field.Widgets)
                {
                    changed |= Reach((PdfObject?)current.GetReference(widget.Dictionary) ?? widget.Dictionary);
                }
                PdfObject? ancestor = field.Dictionary[PdfName.Parent];
                for (int guard = 0; ancestor is PdfReference && guard < 32; guard++)
                {
                    changed |= Reach(ancestor);
                    // The parent chain is followed at most 32 levels. The walk ends at the first
                    // Parent entry that is not a reference.
                    ancestor = ((PdfReference)ancestor).Resolve() is PdfDictionary parent ? parent[PdfName.Parent] : null;
                }
                before.TryGetValue(field.FullName, out PdfFormField? signedField);
                // This lookup depends on the exact description strings written by
                // AnalyzeSignatureValues. If either text changes there, it must change here too.
                bool documentTimestamp = _descriptions.Contains("field '" + field.FullName + "' signed") || _descriptions.Contains("document time-stamp '" + field.FullName + "' added");
                if (field is PdfSignatureField)
                {
                    // A signature value already reported as newly signed or time-stamped is
                    // not reported again as a field change.
                    if (!documentTimestamp)
                    {
                        if (signedField is null)
                        {
                            Add(DocumentChangeKind.Signature, "signature field '" + field.FullName + "' added");
                        }
                        else if (changed)
                        {
                            Add(DocumentChangeKind.Signature, "signature field '" + field.FullName + "' changed");
                        }
                    }
                    continue;
                }
                if (signedField is null)
                {
                    Add(DocumentChangeKind.FormFields, "field '" + field.FullName + "' added");
                }
                else if (changed)
                {
                    // When the value is unchanged but some reachable object changed, the
                    // difference is attributed to the appearance or properties of the field.
                    string which = signedField.Value != field.Value ? "field '" + field.FullName + "': value changed" : "field '" + field.FullName + "': appearance or properties changed";
                    Add(DocumentChangeKind.FormFill, which);
                }
            }
            foreach (string name in before.Keys.Where(n => !names.Contains(n)))
            {
                Add(DocumentChangeKind.FormFields, before[name] is PdfSignatureField ? "signature field '" + name + "' removed" : "field '" + name + "' removed");
            }
        }

        /// <summary>
        /// The form dictionary itself (for example its references to added fields, or
        /// DefaultResources) is not a field. A form added or removed is a change of the form
        /// fields; changed entries inside an existing form are the filling of a form.
        /// </summary>
        private void AnalyzeAcroForm(PdfObject? value, PdfObject? signedValue)
        {
            Claim(value);
            PdfDictionary? form = value?.Resolve() as PdfDictionary;
            PdfDictionary? signedForm = signedValue?.Resolve() as PdfDictionary;
            if (form is null && signedForm is null)
            {
                return;
            }
            if (form is null || signedForm is null)
            {
                Add(DocumentChangeKind.FormFields, form is null ? "form removed" : "form added");
                return;
            }
            Claim(form[PdfName.Fields]);
            foreach (PdfName key in form.Keys.Concat(signedForm.Keys).Distinct())
            {
                // Because SigFlags is skipped, a change to it is never reported.
                if (key.Value is "Fields" or "SigFlags")
                {
                    // /Fields is handled per field; /SigFlags is not compared.
                    continue;
                }
                if (Reach(form[key]) || !SameValue(form[key], signedForm[key]))
                {
                    Add(DocumentChangeKind.FormFill, "form: /" + key.Value + " changed");
                }
            }
        }

        /// <summary>
        /// Compares two object values structurally. References are equal when they name the
        /// same object number and generation. Returns <see langword="false"/> whenever the
        /// comparison gives up at its depth limit — which the analysis treats as "changed".
        /// </summary>
        private static bool SameValue(PdfObject? a, PdfObject? b, int depth = 0)
        {
            if (a is null || b is null)
            {
                return a is null && b is null;
            }
            // At too great a depth, the comparison gives up and returns false, so the values are
            // treated as changed.
            if (depth > 32)
            {
                return false;
            }
            switch (a)
            {
                case PdfReference x:
                    return b is PdfReference y && x.ObjectNumber == y.ObjectNumber && x.Generation == y.Generation;
                case PdfStream x:
                    // Two streams are equal only when both their dictionaries and their raw data
                    // match.
                    return b is PdfStream ys && SameEntries(x, ys, depth) && x.RawDataEquals(ys);
                case PdfDictionary x:
                    // A dictionary never equals a stream, even when their entries match. This
                    // keeps the comparison symmetric with the stream case above.
                    return b is PdfDictionary yd && b is not PdfStream && SameEntries(x, yd, depth);
                case PdfArray x:
                {
                    if (b is not PdfArray ya || x.Count != ya.Count)
                    {
                        return false;
                    }
                    for (int index = 0; index < x.Count; index++)
                    {
                        if (!SameValue(x[index], ya[index], depth + 1))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                case PdfString x:
                    return b is PdfString ystr && x.Bytes.AsSpan().SequenceEqual(ystr.Bytes);
                case PdfNumber x:
                    return b is PdfNumber yn && x.Value == yn.Value;
                case PdfName x:
                    return b is PdfName ynm && x.Value == ynm.Value;
                case PdfBoolean x:
                    return b is PdfBoolean yb && x.Value == yb.Value;
                default:
                    return a.GetType() == b.GetType();
            }
        }

        private static bool SameEntries(PdfDictionary a, PdfDictionary b, int depth)
        {
            // Comparing the counts first, then looking up each of a's keys in b, makes key sets
            // that differ compare as unequal in either direction.
            if (a.Count != b.Count)
            {
                return false;
            }
            foreach ((PdfName key, PdfObject value) in a)
            {
                if (!SameValue(value, b[key], depth + 1))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
