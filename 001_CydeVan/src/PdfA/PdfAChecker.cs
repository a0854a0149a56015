/*
 * Runs a fixed set of PDF/A structural checks over a loaded document and returns one readable
 * message for each violation found. Check walks every page's resources, content stream and
 * annotations, then the catalog's optional content, name tree, attachments, metadata and output
 * intent. CheckResources recurses into form XObjects and into annotation appearance resources. Two
 * reference-identity sets, shared across the whole run, make each font dictionary and each
 * resources dictionary be examined once, which limits duplicate messages and stops recursion on
 * cyclic resources. Whether a CMYK output intent exists is worked out once and passed to the
 * colour checks.
 */
using CydeVan.Content;
using CydeVan.Objects;

namespace CydeVan.PdfA;

/// <summary>
/// Checks an open document against PDF/A clause 6 rules and returns a list of issues.
/// An empty list means the document passes all checks.
/// </summary>
public static class PdfAChecker
{
    public static IReadOnlyList<string> Check(PdfDocument document, PdfAConformance conformance)
    {
        var issues = new List<string>();

        if (document.IsEncrypted)
            issues.Add("Encryption is not allowed.");

        // Shared with every CheckResources call, so a font used on several pages is reported once,
        // under the first page where it is met. Because equality is by reference, two distinct but
        // identical dictionaries are both checked.
        var fonts = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        // True only when the first output intent has a destination profile whose /N is 4. A
        // missing link anywhere in the chain makes the left side null, which is not equal to 4, so
        // the result is false.
        bool cmykIntent = document.Catalog.GetArray(PdfName.Get("OutputIntents"))
            ?.GetDictionary(0)?.GetStream(PdfName.Get("DestOutputProfile"))?.GetInt(PdfName.N, 0) == 4;

        for (int i = 0; i < document.PageCount; i++)
        {
            // GetPage counts pages from 1 while the loop counter starts at 0, hence i + 1 in both
            // the call and the message.
            var page = document.GetPage(i + 1);
            string where = $"page {i + 1}";

            if (page.GetInheritable(PdfName.Resources) is PdfDictionary resources)
                CheckResources(resources, where, conformance, cmykIntent, issues, fonts, visited);

            CheckContent(page.GetContentBytes(), where, cmykIntent, issues);

            foreach (var annot in page.Annotations)
            {
                string subtype = annot.Subtype;
                var rect = annot.Rect;
                // Popup and Link annotations are exempt, as is any annotation whose rectangle has
                // zero width or height. Every other annotation needs an /AP dictionary with an /N
                // entry.
                if (subtype != "Popup" && subtype != "Link" && rect.Width > 0 && rect.Height > 0
                    && annot.Dictionary.GetDictionary(PdfName.AP)?.ContainsKey(PdfName.N) != true)
                {
                    issues.Add($"{where}: {subtype} annotation without appearance stream.");
                }

                // A missing /F reads as 0, so such an annotation fails the print check unless it
                // is a Popup.
                int flags = annot.Dictionary.GetInt(PdfName.F, 0);
                if (subtype != "Popup" && (flags & (int)AnnotationFlags.Print) == 0)
                    issues.Add($"{where}: {subtype} annotation without print flag.");
                // Any one of the three bits is enough to report the annotation.
                if ((flags & (int)(AnnotationFlags.Invisible | AnnotationFlags.Hidden | AnnotationFlags.NoView)) != 0)
                    issues.Add($"{where}: {subtype} annotation is invisible, hidden or noview.");

                if (subtype == "FileAttachment" && !conformance.AllowsAnyAttachment())
                    issues.Add($"{where}: file attachment annotations require PDF/A-3 or PDF/A-4f.");

                // Action dictionaries: no JavaScript or launch actions
                string? actionType = annot.Dictionary.GetDictionary(PdfName.Get("A"))?.GetName(PdfName.S)?.Value;
                if (actionType == "JavaScript" || actionType == "Launch")
                    issues.Add($"{where}: forbidden action in annotation.");

                // When /N is a dictionary of appearance states rather than a single stream, the
                // cast gives null and no appearance resources are checked.
                var appearance = annot.Dictionary.GetDictionary(PdfName.AP)?.Get(PdfName.N) as PdfStream;
                if (appearance?.GetDictionary(PdfName.Resources) is { } apResources)
                    CheckResources(apResources, where + " annotation", conformance, cmykIntent, issues, fonts, visited);
            }
        }

        // Optional content configurations need a name and must not define automatic state changes
        if (document.Catalog.GetDictionary(PdfName.Get("OCProperties")) is { } oc)
        {
            // PDF/A-1 does not allow optional content at all
            if (conformance.Part() == 1)
                issues.Add("Optional content (layers) is not allowed in PDF/A-1.");
            // Collects the default configuration /D plus every entry of /Configs, resolving
            // references; OfType drops the null from an absent /D and any entries that are not
            // dictionaries.
            var configs = new PdfDictionary?[] { oc.GetDictionary(PdfName.Get("D")) }
                .Concat(oc.GetArray(PdfName.Get("Configs"))?.Select(c => c.Resolve() as PdfDictionary) ?? Enumerable.Empty<PdfDictionary?>())
                .OfType<PdfDictionary>();
            foreach (var cfg in configs)
            {
                if (string.IsNullOrEmpty(cfg.GetText(PdfName.Name)))
                    issues.Add("Optional content configuration without /Name.");
                if (cfg.ContainsKey(PdfName.AS))
                    issues.Add("Optional content configuration with /AS (automatic state changes).");
            }
        }

        // Name tree: document JavaScript and embedded files depend on the conformance level
        var names = document.Catalog.GetDictionary(PdfName.Get("Names"));
        if (names?.ContainsKey(PdfName.Get("JavaScript")) == true)
            issues.Add("Document-level JavaScript is not allowed.");
        int part = conformance.Part();
        // Parts 2 and 4 that do not allow arbitrary attachments reject any /EmbeddedFiles tree
        // outright; the embedded files themselves are not inspected.
        if ((part == 2 || part == 4) && !conformance.AllowsAnyAttachment() && names?.ContainsKey(PdfName.Get("EmbeddedFiles")) == true)
            issues.Add($"PDF/A-{conformance.Part()} allows only embedded PDF/A files (embedded files found; use PDF/A-3 or PDF/A-4f).");
        if (conformance == PdfAConformance.PdfA4F && names?.ContainsKey(PdfName.Get("EmbeddedFiles")) != true)
            issues.Add("PDF/A-4f requires at least one embedded file (use PDF/A-4 for documents without attachments).");

        // 6.8: embedded files (PDF/A-3) need relationship, type, date and an AF entry
        if (conformance.AllowsAnyAttachment())
        {
            // Entries are resolved first because the loop compares by reference. An attachment
            // counts as associated only if some /AF element resolves to the same object as its
            // FileSpec.
            var af = document.Catalog.GetArray(PdfName.Get("AF"))?.Select(o => o.Resolve()).ToList() ?? new List<PdfObject>();
            foreach (var attachment in document.Attachments)
            {
                if (attachment.FileSpec.GetName(PdfName.Get("AFRelationship")) == null)
                    issues.Add($"Embedded file '{attachment.FileName}' has no /AFRelationship.");
                if (attachment.MimeType == null)
                    issues.Add($"Embedded file '{attachment.FileName}' has no MIME type (/Subtype).");
                if (attachment.ModificationDate == null)
                    issues.Add($"Embedded file '{attachment.FileName}' has no /ModDate.");
                if (!af.Any(o => ReferenceEquals(o, attachment.FileSpec)))
                    issues.Add($"Embedded file '{attachment.FileName}' is not an associated file (/AF).");
            }
        }

        if (document.Catalog.GetStream(PdfName.Metadata) == null)
            issues.Add("XMP metadata is missing.");
        // The pattern is true when /OutputIntents is absent, which gives a null Count, or when it
        // is empty.
        if (document.Catalog.GetArray(PdfName.Get("OutputIntents"))?.Count is not > 0)
            issues.Add("Output intent is missing.");

        return issues;
    }

    private static void CheckResources(PdfDictionary resources, string where, PdfAConformance conformance, bool cmykIntent,
        List<string> issues, HashSet<PdfDictionary> fonts, HashSet<PdfDictionary> visited)
    {
        // HashSet.Add returns false for a dictionary already seen, so shared or cyclic resources
        // are processed only once.
        if (!visited.Add(resources))
            return;

        // Every font must be embedded
        if (resources.GetDictionary(PdfName.Font) is { } fontDict)
        {
            foreach (var (key, value) in fontDict)
            {
                // Skips entries that do not resolve to a dictionary, and fonts already checked
                // through another resources dictionary.
                if (value.Resolve() is not PdfDictionary font || !fonts.Add(font))
                    continue;
                if (!IsEmbedded(font))
                    issues.Add($"{where}: font {font.GetName(PdfName.BaseFont)?.Value ?? key.Value} is not embedded.");
                // Level U and PDF/A-4: Type0 fonts need a ToUnicode map
                if (conformance.RequiresUnicode()
                    && font.GetName(PdfName.Subtype)?.Value == "Type0" && !font.ContainsKey(PdfName.ToUnicode))
                    issues.Add($"{where}: font {font.GetName(PdfName.BaseFont)?.Value} has no ToUnicode map (required for level U and PDF/A-4).");
            }
        }

        // Clause 6.4: transparency is only allowed in PDF/A-2 and later
        if (conformance.Part() == 1 && resources.GetDictionary(PdfName.ExtGState) is { } gs)
        {
            foreach (var (_, value) in gs)
            {
                if (value.Resolve() is not PdfDictionary state)
                    continue;
                // && binds tighter than ||, so the third condition is an /SMask that is present
                // and is not the name /None. An absent ca or CA defaults to 1; e.g. ca 0.5 gives
                // 0.5 < 1 and marks the state as transparent.
                bool transparent = state.GetDouble(PdfName.Get("ca"), 1) < 1 || state.GetDouble(PdfName.Get("CA"), 1) < 1
                    || state.Get(PdfName.SMask) is { } smask && !(smask is PdfName name && name.Value == "None");
                if (transparent)
                    issues.Add($"{where}: transparency is not allowed in PDF/A-1.");
            }
        }

        // LZW not allowed; image soft masks not allowed in PDF/A-1
        if (resources.GetDictionary(PdfName.XObject) is { } xObjects)
        {
            foreach (var (_, value) in xObjects)
            {
                if (value.Resolve() is not PdfStream obj)
                    continue;
                if (obj.GetFilters().Any(f => f == PdfName.LZWDecode))
                    issues.Add($"{where}: LZW compression is not allowed.");
                if (obj.GetName(PdfName.Subtype) == PdfName.Image)
                {
                    if (conformance.Part() == 1 && obj.ContainsKey(PdfName.SMask))
                        issues.Add($"{where}: image soft masks are not allowed in PDF/A-1.");
                    // Only a /ColorSpace given directly as the name DeviceCMYK is caught here.
                    if (!cmykIntent && obj.GetName(PdfName.ColorSpace) == PdfName.DeviceCMYK)
                        issues.Add($"{where}: DeviceCMYK image requires a CMYK output intent or DefaultCMYK.");
                }
                else if (obj.GetDictionary(PdfName.Resources) is { } formResources)
                {
                    // Non-image XObjects that have their own /Resources are checked recursively
                    // under the same location label.
                    CheckResources(formResources, where, conformance, cmykIntent, issues, fonts, visited);
                }
            }
        }
    }

    /// <summary>
    /// For a Type0 font the first descendant font is examined, falling back to the Type0 dictionary
    /// itself when /DescendantFonts is absent. A font counts as embedded when its descriptor holds
    /// /FontFile, /FontFile2 or /FontFile3.
    /// </summary>
    internal static bool IsEmbedded(PdfDictionary font)
    {
        string? subtype = font.GetName(PdfName.Subtype)?.Value;
        // Type 3 fonts define their glyphs as content streams: embedded by definition
        if (subtype == "Type3")
            return true;
        if (subtype == "Type0")
            font = font.GetArray(PdfName.DescendantFonts)?.GetDictionary(0) ?? font;

        var descriptor = font.GetDictionary(PdfName.FontDescriptor);
        return descriptor is not null && (descriptor.ContainsKey(PdfName.FontFile)
            || descriptor.ContainsKey(PdfName.FontFile2) || descriptor.ContainsKey(PdfName.FontFile3));
    }

    private static void CheckContent(byte[] content, string where, bool cmykIntent, List<string> issues)
    {
        // With a CMYK output intent, the content stream is not parsed at all.
        if (cmykIntent)
            return;
        foreach (var op in ContentParser.Parse(content, false))
        {
            // Stops at the first k or K operator, so each page yields at most one CMYK message.
            if (op.Operator is "k" or "K")
            {
                issues.Add($"{where}: DeviceCMYK colors require a CMYK output intent.");
                return;
            }
        }
    }
}
