/*
 * Wraps one node of the outline tree, which is stored as sibling lists linked by Prev and Next,
 * with First and Last on the parent and a Parent back link on each child. Adding, removing and
 * toggling open state edit these links directly, then UpdateCounts walks upward and recomputes
 * Count on each ancestor. Destinations are page arrays using Fit or XYZ, and they can be rewritten
 * into GoTo actions that also carry a structure destination. Loops stop at fixed caps, so cyclic
 * or very large outlines end instead of running forever.
 */
using CydeVan.Graphics;
using CydeVan.Objects;
using CydeVan.Tagging;

namespace CydeVan;

/// <summary>A bookmark in the document outline.</summary>
public sealed class PdfOutline
{
    private static readonly PdfName FirstKey = PdfName.First;
    private static readonly PdfName LastKey = PdfName.Get("Last");
    private static readonly PdfName NextKey = PdfName.Next;
    private static readonly PdfName PrevKey = PdfName.Prev;
    private readonly PdfDocument _document;
    internal PdfOutline(PdfDocument document, PdfDictionary dictionary, PdfReference reference)
    {
        _document = document;
        Dictionary = dictionary;
        Reference = reference;
    }
    public PdfDictionary Dictionary { get; }
    public PdfReference Reference { get; }
    /// <summary>
    /// The root is recognized only by having no Parent entry.
    /// </summary>
    public bool IsRoot => !Dictionary.ContainsKey(PdfName.Parent);
    public string Title { get => Dictionary.GetText(PdfName.Title) ?? string.Empty; set => Dictionary.SetText(PdfName.Title, value); }
    public bool IsOpen
    {
        // A negative, zero or missing Count reads as closed.
        get => Dictionary.GetInt(PdfName.Count) > 0;
        set
        {
            // The sign flips only when Count is nonzero, so a node without descendants gets no
            // Count. Example: closing a node with Count 3 stores -3, and its parent's total drops
            // from 1+3 to 1.
            var count = Math.Abs(Dictionary.GetInt(PdfName.Count));
            if (count > 0) Dictionary.Set(PdfName.Count, value ? count : -count);
            if (Dictionary.GetDictionary(PdfName.Parent) is { } parent && Dictionary[PdfName.Parent] is PdfReference parentRef)
                new PdfOutline(_document, parent, parentRef).UpdateCounts();
        }
    }
    /// <summary>The color applied to the bookmark title.</summary>
    public PdfColor? Color
    {
        get
        {
            // Only a three-entry array is read as a color; anything else gives null.
            if (Dictionary.GetArray(PdfName.C) is not { Count: 3 } color) return null;
            return PdfColor.Rgb(color.GetDouble(0), color.GetDouble(1), color.GetDouble(2));
        }
        set
        {
            if (value is not { } color) { Dictionary.Remove(PdfName.C); return; }
            // CMYK is turned into RGB by multiplying each complement by the black complement, so
            // C=1, M=0, Y=0, K=0 becomes (0, 1, 1); any other non-RGB space uses C1 for all three
            // channels.
            var rgb = color.ColorSpace switch
            {
                PdfColorSpace.Rgb => color,
                PdfColorSpace.Cmyk => PdfColor.Rgb((1 - color.C1) * (1 - color.C4), (1 - color.C2) * (1 - color.C4), (1 - color.C3) * (1 - color.C4)),
                _ => PdfColor.Rgb(color.C1, color.C1, color.C1)
            };
            Dictionary[PdfName.C] = PdfArray.FromNumbers(rgb.C1, rgb.C2, rgb.C3);
        }
    }
    /// <summary>Whether the bookmark title is displayed in bold text.</summary>
    public bool Bold { get => (Dictionary.GetInt(PdfName.F) & 2) != 0; set => Dictionary.Set(PdfName.F, value ? Dictionary.GetInt(PdfName.F) | 2 : Dictionary.GetInt(PdfName.F) & ~2); }
    /// <summary>Whether the bookmark title is displayed in italic text.</summary>
    public bool Italic { get => (Dictionary.GetInt(PdfName.F) & 1) != 0; set => Dictionary.Set(PdfName.F, value ? Dictionary.GetInt(PdfName.F) | 1 : Dictionary.GetInt(PdfName.F) & ~1); }
    /// <summary>
    /// A direct Dest wins; otherwise the D of a GoTo action is used, and with neither, null is
    /// passed on.
    /// </summary>
    public int? PageNumber => _document.ResolveDestinationPage(Dictionary.Get(PdfName.Dest) ?? GetActionDestination());
    private PdfObject? GetActionDestination()
    {
        var action = Dictionary.GetDictionary(PdfName.Get("A"));
        return action?.GetName(PdfName.S)?.Value == "GoTo" ? action.Get(PdfName.Get("D")) : null;
    }
    public IReadOnlyList<PdfOutline> Children
    {
        get
        {
            var result = new List<PdfOutline>();
            // Identity tracking stops at the first repeated node in a cyclic Next chain, and the
            // count cap bounds very long lists.
            var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            var reference = Dictionary[FirstKey] as PdfReference;
            while (reference?.Resolve() is PdfDictionary child && seen.Add(child) && result.Count < 100_000)
            {
                result.Add(new(_document, child, reference));
                reference = child[NextKey] as PdfReference;
            }
            return result;
        }
    }
    public PdfOutline AddChild(string title, PdfPage? page, double? top = null)
    {
        var dictionary = new PdfDictionary();
        dictionary.SetText(PdfName.Title, title);
        // The Parent link marks the new node as non-root, which UpdateCounts relies on when
        // choosing a sign.
        dictionary[PdfName.Parent] = Reference;
        if (page != null) dictionary[PdfName.Dest] = CreateDestination(page, top);
        var reference = _document.AddObject(dictionary);
        // New children go at the end; when there is no Last yet, the child also becomes First.
        if (Dictionary[LastKey] is PdfReference previousRef && previousRef.Resolve() is PdfDictionary previous)
        {
            previous[NextKey] = reference;
            dictionary[PrevKey] = previousRef;
        }
        else Dictionary[FirstKey] = reference;
        Dictionary[LastKey] = reference;
        UpdateCounts();
        return new(_document, dictionary, reference);
    }
    public void Remove()
    {
        // Only the root lacks a Parent, so it cannot be removed.
        if (Dictionary.GetDictionary(PdfName.Parent) is not { } parent) throw new InvalidOperationException("The root cannot be removed.");
        var prevReference = Dictionary[PrevKey];
        var nextReference = Dictionary[NextKey];
        // The neighbors are linked to each other; at either end the parent's First or Last takes
        // over, and this node's own links are left as they are.
        if (prevReference?.Resolve() is PdfDictionary previous) previous[NextKey] = nextReference; else parent[FirstKey] = nextReference;
        if (nextReference?.Resolve() is PdfDictionary next) next[PrevKey] = prevReference; else parent[LastKey] = prevReference;
        if (Dictionary[PdfName.Parent] is PdfReference parentRef)
            new PdfOutline(_document, parent, parentRef).UpdateCounts();
    }
    /// <summary>
    /// Acts only when a Dest exists: it is moved into a GoTo action as D, and SD points at the
    /// structure element with the same Fit or XYZ choice.
    /// </summary>
    internal void SetStructureDestination(PdfStructureElement element, double? top)
    {
        var pageDestination = Dictionary.Get(PdfName.Dest);
        if (pageDestination == null) return;
        var destination = top is { } y
            ? new PdfArray(element.Reference, PdfName.Get("XYZ"), PdfNull.Instance, new PdfNumber(y), PdfNull.Instance)
            : new PdfArray(element.Reference, PdfName.Get("Fit"));
        Dictionary.Remove(PdfName.Dest);
        Dictionary[PdfName.Get("A")] = new PdfDictionary
        {
            [PdfName.S] = PdfName.Get("GoTo"),
            [PdfName.Get("D")] = pageDestination,
            [PdfName.Get("SD")] = destination
        };
    }
    /// <summary>
    /// Null top gives Fit; otherwise XYZ with null left and zoom, which keep the viewer's current
    /// values.
    /// </summary>
    internal static PdfArray CreateDestination(PdfPage page, double? top) => top == null
        ? new(page.Reference, PdfName.Get("Fit"))
        : new(page.Reference, PdfName.Get("XYZ"), PdfNull.Instance, new PdfNumber(top.Value), PdfNull.Instance);
    private void UpdateCounts()
    {
        var dictionary = Dictionary;
        // At most 64 levels are updated going up, so a cyclic Parent chain cannot loop forever.
        for (var depth = 0; dictionary != null && depth < 64; depth++)
        {
            var count = 0;
            var visited = 0;
            // Each child counts itself plus its Count when positive, so closed children hide their
            // descendants. Example: children with Count 2 and -5 give (1+2)+(1+0)=4.
            for (var child = dictionary[FirstKey]?.Resolve() as PdfDictionary; child != null && visited++ < 100_000; child = child[NextKey]?.Resolve() as PdfDictionary)
                count += 1 + Math.Max(0, child.GetInt(PdfName.Count));
            // The root has no Parent, so its total is always stored positive; other nodes keep
            // their open or closed sign.
            var open = dictionary.ContainsKey(PdfName.Parent) && dictionary.GetInt(PdfName.Count) < 0;
            if (count == 0) dictionary.Remove(PdfName.Count);
            else dictionary.Set(PdfName.Count, open ? -count : count);
            dictionary = dictionary.GetDictionary(PdfName.Parent);
        }
    }
}
