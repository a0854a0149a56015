/*
 * Checks a PdfDocument against the structural rules of PDF/UA-1 and PDF/UA-2 and returns
 * human-readable issue messages. Check first reads the catalog and XMP to decide whether UA-2
 * rules apply, then runs document-level checks. It then makes a pass over each page's fonts,
 * content stream and annotations, walks the outline tree for UA-2, and ends with a recursive walk
 * of the structure tree. The page pass and the structure walk share state through
 * reference-equality sets and a StructureContext, so shared or cyclic objects are examined once.
 */
using System.Text.RegularExpressions;
using CydeVan.Objects;

namespace CydeVan.Tagging;

/// <summary>
/// A best effort check of the PDF/UA-1 and PDF/UA-2 structural requirements of ISO 14289 and ISO 14289-2.
/// Human judgements and semantic checks requiring rendering are not covered.
/// </summary>
public static class PdfUAChecker
{
    /// <summary>Checks the document; an empty result means no issue was detected.</summary>
    public static IReadOnlyList<string> Check(PdfDocument document)
    {
        List<string> issues = new();
        PdfDictionary catalog = document.Catalog;
        // Missing XMP becomes null and then an empty string, so the string checks below report
        // absent identifiers and titles instead of failing.
        string? xmpXml = document.GetXmpMetadata() switch
        {
            byte[] x => System.Text.Encoding.UTF8.GetString(x),
            _ => null
        };
        string xmp = xmpXml ?? "";
        // An explicit conformance value decides the mode, and the regex is used only when none is
        // set. For example, "<pdfuaid:part>2" matches through the element branch and
        // pdfuaid:part="2" through the attribute branch. The \b rejects a value such as 20.
        bool ua2 = document.UAConformance == PdfUAConformance.PdfUA2
                   || (document.UAConformance == null && Regex.IsMatch(xmp, @"pdfuaid:part(>\s*|\s*=\s*[""'])2\b"));

        if (!document.IsTagged)
            issues.Add("Document is not marked as tagged (/MarkInfo /Marked true).");
        PdfDictionary? root = catalog.GetDictionary(PdfName.Get("StructTreeRoot"));
        if (root == null)
            issues.Add("Structure tree (/StructTreeRoot) is missing.");
        if (string.IsNullOrWhiteSpace(document.Language))
            issues.Add("Document language (/Lang) is not set.");
        // A missing ViewerPreferences dictionary or key yields null, and null is not true, so
        // absence and an explicit false are both reported.
        if (catalog.GetDictionary(PdfName.Get("ViewerPreferences"))?.GetBool(PdfName.Get("DisplayDocTitle")) != true)
            issues.Add("ViewerPreferences /DisplayDocTitle must be true.");
        if (!xmp.Contains("pdfuaid:part", StringComparison.Ordinal))
            issues.Add("XMP metadata does not contain the PDF/UA identifier (pdfuaid:part).");
        // Both the Info title and an XMP dc:title element are required, and a gap in either one
        // produces the same single message.
        if (string.IsNullOrWhiteSpace(document.Info.Title) || !xmp.Contains("<dc:title>", StringComparison.Ordinal))
            issues.Add("Document title is missing (Info /Title and XMP dc:title).");
        if (document.IsEncrypted)
        {
            PdfDictionary? encrypt = document.Trailer.GetDictionary(PdfName.Encrypt);
            if (encrypt != null && (encrypt.GetInt(PdfName.P) & (int)PdfPermissions.ExtractForAccessibility) == 0)
                issues.Add("Encryption must allow content extraction for accessibility (permission bit 10).");
        }

        // The fonts set is shared by all pages and annotations, so each font dictionary is
        // reported at most once per document. The resource set stops a dictionary shared by
        // several pages from being scanned again. Reference equality compares object identity, not
        // content.
        HashSet<PdfDictionary> fonts = new(ReferenceEqualityComparer.Instance);
        HashSet<PdfDictionary> seenPageResources = new(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < document.PageCount; i++)
        {
            // GetPage is 1-based while the loop counter is 0-based.
            PdfPage page = document.GetPage(i + 1);
            string where = $"page {i + 1}";
            // GetInheritable lets Resources inherited from an ancestor page-tree node count for
            // this page.
            if (page.GetInheritable(PdfName.Resources) is PdfDictionary pageResources)
                CheckFonts(pageResources, where, issues, fonts, seenPageResources);

            // usesMcid is true when any BDC carries an MCID, which means the content refers into
            // the structure tree and the page needs /StructParents.
            int untagged = CountUntaggedContent(page.GetContentBytes(), out bool usesMcid);
            if (untagged > 0)
                issues.Add($"{where}: {untagged} content operation(s) are neither tagged nor marked as artifact.");
            if (usesMcid && !page.Dictionary.ContainsKey(PdfName.Get("StructParents")))
                issues.Add($"{where}: marked content is used but the page has no /StructParents entry.");
            var annots = page.Annotations;
            // Any non-Popup annotation requires /Tabs /S, including hidden ones that the loop
            // below skips.
            if (annots.Any(a => a.Subtype != "Popup") && page.Dictionary.GetName(PdfName.Get("Tabs"))?.Value != "S")
                issues.Add($"{where}: pages with annotations must have /Tabs /S.");
            foreach (var annot in annots)
            {
                // Popups and hidden annotations are exempt from the per-annotation checks.
                if (annot.Subtype == "Popup" || (annot.Flags & AnnotationFlags.Hidden) != 0) continue;
                var appearance = annot.Dictionary.GetDictionary(PdfName.AP)?.Get(PdfName.N);
                // The normal appearance is either one stream or a dictionary of appearance states.
                // Each state stream's resources are scanned for fonts.
                IEnumerable<PdfObject> streams = appearance is PdfStream s ? new PdfObject[] { s }
                    : appearance is PdfDictionary apDict ? apDict.Select(kv => kv.Value.Resolve()) : Array.Empty<PdfObject>();
                foreach (var stream in streams.OfType<PdfStream>())
                    if (stream.GetDictionary(PdfName.Resources) is { } formResources)
                        CheckFonts(formResources, where + " annotation", issues, fonts, seenPageResources);
                // A zero or negative width or height counts as invisible, which exempts the
                // annotation from the StructParent check and the UA-2 /Contents check.
                bool invisible = annot.Rect.Width <= 0 || annot.Rect.Height <= 0;
                if (!invisible && !annot.Dictionary.ContainsKey(PdfName.Get("StructParent")))
                    issues.Add($"{where}: {annot.Subtype} annotation is not included in the structure tree.");
                if (annot.Subtype == "Link" && string.IsNullOrWhiteSpace(annot.Contents))
                    issues.Add($"{where}: link annotation without alternate description (/Contents).");
                // Because of the else, a widget without /TU gets only the /TU message, never the
                // UA-2 /Contents message as well.
                if (annot.Subtype == "Widget" && !HasFieldDescription(annot.Dictionary))
                    issues.Add($"{where}: form field without description (/TU).");
                else if (ua2 && annot.Subtype == "Widget" && !invisible && string.IsNullOrWhiteSpace(annot.Contents))
                    issues.Add($"{where}: widget annotation without /Contents (required by PDF/UA-2 if the field has no label).");
                if (ua2 && annot.Subtype == "Link" && !HasStructureDestination(annot.Dictionary))
                    issues.Add($"{where}: link to a page of the document without structure destination (required by PDF/UA-2).");
            }
        }

        // The stack holds outline items whose children are not yet visited. Each pop walks the
        // First-Next sibling chain, counts items lacking a structure destination, and pushes each
        // item so its own children follow. The seen set ends the walk on cycles or repeated items.
        if (ua2)
        {
            int missing = 0;
            HashSet<PdfDictionary> seen = new(ReferenceEqualityComparer.Instance);
            Stack<PdfDictionary> stack = new();
            if (catalog.GetDictionary(PdfName.Outlines) is { } outlines)
                stack.Push(outlines);
            while (stack.Count > 0)
            {
                var item = stack.Pop().Get(PdfName.First)?.Resolve() as PdfDictionary;
                while (item != null && seen.Add(item))
                {
                    if (!HasStructureDestination(item)) missing++;
                    stack.Push(item);
                    item = item.Get(PdfName.Next)?.Resolve() as PdfDictionary;
                }
            }
            if (missing > 0) issues.Add($"{missing} bookmark(s) without structure destination (/SD, required by PDF/UA-2).");
        }

        // The remaining checks need the structure tree root, and its absence was already reported
        // above.
        if (root == null) return issues;

        // One context serves the whole recursive walk, so the visited set and the last heading
        // level carry across the entire tree in traversal order.
        StructureContext context = new(root.GetDictionary(PdfName.Get("RoleMap")), ua2, issues);
        if (ua2)
        {
            // PDF/UA-2 requires a document root element with the PDF 2.0 namespace.
            PdfObject? kids = root.Get(PdfName.K)?.Resolve();
            // Unwrapping a one-element array accepts both forms of a single root child.
            if (kids is PdfArray arr && arr.Count == 1) kids = arr[0].Resolve();
            if (kids is not PdfDictionary top || top.GetName(PdfName.S)?.Value != "Document"
                || NamespaceUri(top) != PdfStructureTree.Pdf20Namespace)
                issues.Add("The structure tree root must have a single Document element in the PDF 2.0 namespace as its only child.");
        }
        CheckStructure(root.Get(PdfName.K), context, 0);
        return issues;
    }

    /// <summary>
    /// Returns false only when the destination is an explicit array whose first element is a
    /// dictionary typed Page. A GoTo action with /SD returns true at once. Named destinations,
    /// missing destinations and non-page targets return true. For example, /Dest [pageRef /XYZ 0 0
    /// 0] with /Type /Page gives false.
    /// </summary>
    private static bool HasStructureDestination(PdfDictionary item)
    {
        PdfObject? dest = item.Get(PdfName.Dest)?.Resolve();
        if (dest == null && item.GetDictionary(PdfName.Get("A")) is { } action
            && action.GetName(PdfName.S)?.Value == "GoTo")
        {
            if (action.ContainsKey(PdfName.Get("SD"))) return true;
            dest = action.Get(PdfName.Get("D"))?.Resolve();
        }
        if (dest is PdfArray array && array.Count > 0 && array[0].Resolve() is PdfDictionary page)
            return page.GetName(PdfName.Type)?.Value != "Page";
        return true;
    }

    /// <summary>
    /// Reads the NS entry of the element's namespace dictionary; null when either is absent.
    /// </summary>
    private static string? NamespaceUri(PdfDictionary element)
        => element.GetDictionary(PdfName.Get("NS"))?.GetText(PdfName.Get("NS"));

    private static bool HasFieldDescription(PdfDictionary widget)
    {
        PdfDictionary? field = widget;
        // A field's /TU may sit on an ancestor field, so the /Parent chain is followed for up to
        // 32 levels.
        for (int depth = 0; field != null && depth < 32; depth++)
        {
            if (!string.IsNullOrWhiteSpace(field.GetText(PdfName.Get("TU")))) return true;
            field = field.GetDictionary(PdfName.Parent);
        }
        return false;
    }

    private static void CheckFonts(PdfDictionary res, string where, List<string> issues,
        HashSet<PdfDictionary> fonts, HashSet<PdfDictionary> visited)
    {
        // Checking the visited set first means a resource dictionary reached from several pages or
        // from a self-referencing form is scanned once, which also ends recursion cycles.
        if (!visited.Add(res)) return;
        if (res.GetDictionary(PdfName.Font) is { } fontDict)
            foreach (var (name, obj) in fontDict)
                if (obj.Resolve() is PdfDictionary font && fonts.Add(font) && !PdfA.PdfAChecker.IsEmbedded(font))
                    issues.Add($"{where}: font {font.GetName(PdfName.BaseFont)?.Value ?? name.Value} is not embedded.");
        // Form XObjects carry their own resources, so fonts used inside them are checked
        // recursively.
        if (res.GetDictionary(PdfName.XObject) is { } xobjects)
            foreach (var entry in xobjects)
                if (entry.Value.Resolve() is PdfStream form && form.GetDictionary(PdfName.Resources) is { } formRes)
                    CheckFonts(formRes, where, issues, fonts, visited);
    }

    /// <summary>
    /// Text showing, XObject, shading, inline image, fill and stroke operators mark visible output.
    /// Path construction and graphics state operators are not counted.
    /// </summary>
    private static readonly HashSet<string> PaintingOperators = new()
    {
        "Tj", "TJ", "'", "\"", "Do", "sh", "BI", "f", "F", "f*", "B", "B*", "b", "b*", "S", "s"
    };

    /// <summary>
    /// The stack mirrors marked-content nesting, and each entry records whether content at that
    /// level is tagged. For example, /P &lt;&lt;/MCID 0&gt;&gt; BDC (x) Tj EMC (y) Tj returns 1
    /// with usesMcid true, because only the second Tj lies outside tagged content.
    /// </summary>
    internal static int CountUntaggedContent(byte[] content, out bool usesMcid)
    {
        usesMcid = false;
        Stack<bool> tagged = new();
        int untagged = 0;
        foreach (var op in Content.ContentParser.Parse(content))
        {
            switch (op.Operator)
            {
                case "BMC" or "BDC":
                    // A nested sequence inherits taggedness from the enclosing one, so untagged
                    // BMC spans inside tagged content stay tagged.
                    bool isTagged = tagged.Count > 0 && tagged.Peek();
                    if (op.Operands.Count > 0 && op.Operands[0] is PdfName name && name.Value == "Artifact") isTagged = true;
                    if (op.Operator == "BDC" && op.Operands.Count > 1 && op.Operands[1] is PdfDictionary p
                        && p.ContainsKey(PdfName.Get("MCID"))) { isTagged = true; usesMcid = true; }
                    tagged.Push(isTagged);
                    break;
                case "EMC":
                    // An EMC without a matching begin is ignored rather than underflowing the
                    // stack.
                    if (tagged.Count > 0) tagged.Pop();
                    break;
                default:
                    if (PaintingOperators.Contains(op.Operator) && !(tagged.Count > 0 && tagged.Peek()))
                        untagged++;
                    break;
            }
        }
        return untagged;
    }

    private sealed class StructureContext(PdfDictionary? roleMap, bool ua2, List<string> issues)
    {
        public PdfDictionary? RoleMap { get; } = roleMap;
        public bool Ua2 { get; } = ua2;
        public List<string> Issues { get; } = issues;
        public HashSet<PdfDictionary> Visited { get; } = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Zero means no heading has been seen yet.
        /// </summary>
        public int LastHeading { get; set; }
    }

    /// <summary>
    /// Resolves the standard type of an element, or null. Types in the PDF 2.0 namespace are kept
    /// only if they are PDF 2.0 types. Other namespaces, except the ssn one, map through their
    /// RoleMapNS, and unmapped MathML keeps its name. Elements with no namespace or ssn follow the
    /// document RoleMap, so /Chapter mapped to /Sect resolves to Sect.
    /// </summary>
    private static string? StandardType(PdfDictionary element, string type, StructureContext context)
    {
        string? namespaceUri = NamespaceUri(element);
        if (namespaceUri == PdfStructureTree.Pdf20Namespace)
            return StructureType.IsPdf20Type(type) ? type : null;
        if (namespaceUri is { } ns and not "http://iso.org/pdf/ssn")
        {
            PdfObject? mapped = element.GetDictionary(PdfName.Get("NS"))?.GetDictionary(PdfName.Get("RoleMapNS"))
                ?.Get(PdfName.Get(type))?.Resolve();
            string? role = mapped switch
            {
                PdfName n => n.Value,
                PdfArray { Count: >= 1 } arr when arr[0].Resolve() is PdfName first => first.Value,
                _ => ns == "http://www.w3.org/1998/Math/MathML" ? type : null
            };
            return role;
        }
        // The 10-hop limit stops role-map cycles such as A to B to A.
        for (int i = 0; i < 10 && !StructureType.All.Contains(type); i++)
        {
            if (context.RoleMap?.GetName(PdfName.Get(type)) is not { } mapped) break;
            type = mapped.Value;
        }
        // In UA-2 mode PDF 2.0 type names also count as standard.
        if (!StructureType.All.Contains(type) && !(context.Ua2 && StructureType.IsPdf20Type(type)))
            return null;
        return type;
    }

    private static void CheckStructure(PdfObject? node, StructureContext context, int depth)
    {
        // Depth is capped at 100 to bound recursion, and arrays do not add depth.
        if (node == null || depth > 100) return;
        if (node.Resolve() is PdfArray array)
        {
            foreach (var kid in array) CheckStructure(kid, context, depth);
            return;
        }
        if (node.Resolve() is not PdfDictionary element || !context.Visited.Add(element)) return;
        string? type = element.GetName(PdfName.Type)?.Value;
        // Marked-content and object references are leaves with no type to check.
        if (type == "MCR" || type == "OBJR") return;
        if (element.GetName(PdfName.S) is not { } typeName) return;

        var issues = context.Issues;
        string? standard = StandardType(element, typeName.Value, context);
        // Unmapped elements fall back to their raw name, so the later checks still apply to it.
        string effective = standard ?? typeName.Value;
        if (standard == null)
            issues.Add("Structure type '" + typeName.Value + "' is neither standard nor role-mapped to a standard type.");
        else if (context.Ua2 && effective == "Note" && NamespaceUri(element) == null)
            issues.Add("The Note structure type is not allowed in PDF/UA-2; use FENote.");
        if (effective is "Figure" or "Formula")
        {
            // Either /Alt or /ActualText satisfies the alternate text requirement.
            if (string.IsNullOrWhiteSpace(element.GetText(PdfName.Get("Alt")))
                && string.IsNullOrWhiteSpace(element.GetText(PdfName.ActualText)))
                issues.Add(effective + " element without alternate text (/Alt).");
        }
        // Only UA-1 checks heading order, and it follows traversal order across the whole tree.
        // After H1 then H3, H3 is reported, but the level still becomes 3, so a following H4 is
        // not reported.
        if (!context.Ua2 && effective.Length == 2 && effective[0] == 'H' && char.IsAsciiDigit(effective[1]))
        {
            int level = effective[1] - '0';
            if (level > context.LastHeading + 1)
                issues.Add($"Heading level skipped: {effective} follows {(context.LastHeading == 0 ? "no heading" : "H" + context.LastHeading)}.");
            context.LastHeading = level;
        }
        // In UA-2, a list whose LI children hold Lbl elements needs an explicit numbering other
        // than None.
        if (context.Ua2 && effective == "L" && HasLabels(element) && ListNumbering(element) is null or "None")
            issues.Add("A list with labels (Lbl) needs a ListNumbering attribute other than None (PDF/UA-2).");

        CheckStructure(element.Get(PdfName.K), context, depth + 1);
    }

    private static bool HasLabels(PdfDictionary list)
    {
        // /K may be an array, a single dictionary, or a non-dictionary such as an MCID integer,
        // which yields no kids.
        static IEnumerable<PdfObject> Kids(PdfDictionary e) => e.Get(PdfName.K)?.Resolve() switch
        {
            PdfArray arr => arr.Select(k => k.Resolve()),
            PdfDictionary d => new PdfObject[] { d },
            _ => Array.Empty<PdfObject>()
        };
        // Only the direct LI children and their immediate kids are examined for Lbl.
        return Kids(list).OfType<PdfDictionary>().Where(li => li.GetName(PdfName.S)?.Value == "LI")
            .SelectMany(Kids).OfType<PdfDictionary>().Any(k => k.GetName(PdfName.S)?.Value == "Lbl");
    }

    private static string? ListNumbering(PdfDictionary list)
    {
        var attributes = list.Get(PdfName.Get("A"))?.Resolve();
        // /A may be a single attribute dictionary or an array. OfType drops non-dictionary entries
        // such as revision numbers, and the last List-owned non-null ListNumbering wins.
        IEnumerable<PdfObject> atts = attributes is PdfArray arr
            ? arr.Select(a => a.Resolve()) : (attributes == null ? Array.Empty<PdfObject>() : new PdfObject[] { attributes });
        return atts.OfType<PdfDictionary>().Where(a => a.GetName(PdfName.Get("O"))?.Value == "List")
            .Select(a => a.GetName(PdfName.Get("ListNumbering"))?.Value).LastOrDefault(v => v != null);
    }
}
