using CydeVan.Objects;

namespace CydeVan.Tagging;

/// <summary>A node in the logical document structure tree.</summary>
public sealed class PdfStructureElement
{
    private readonly PdfStructureTree _tree;

    internal PdfStructureElement(PdfStructureTree tree, PdfDictionary dictionary, PdfReference reference)
    {
        _tree = tree;
        Dictionary = dictionary;
        Reference = reference;
    }

    /// <summary>The structure element dictionary.</summary>
    public PdfDictionary Dictionary { get; }

    /// <summary>The indirect reference of this element.</summary>
    public PdfReference Reference { get; }

    /// <summary>The structure type, such as <c>P</c>, <c>H1</c>, <c>Figure</c>, or <c>Table</c>.</summary>
    public string Type => Dictionary.GetName(PdfName.S)?.Value ?? "";

    /// <summary>Alternative text describing graphical content.</summary>
    public string? AlternateText { get => Dictionary.GetText(PdfName.Get("Alt")); set => Dictionary.SetText(PdfName.Get("Alt"), value); }

    /// <summary>Text that replaces the element content for rendering, search, and export.</summary>
    public string? ActualText { get => Dictionary.GetText(PdfName.ActualText); set => Dictionary.SetText(PdfName.ActualText, value); }

    /// <summary>A title for this element.</summary>
    public string? Title { get => Dictionary.GetText(PdfName.T); set => Dictionary.SetText(PdfName.T, value); }

    /// <summary>The language of this element.</summary>
    public string? Language { get => Dictionary.GetText(PdfName.Get("Lang")); set => Dictionary.SetText(PdfName.Get("Lang"), value); }

    /// <summary>Creates a child structure element.</summary>
    /// <param name="type">The structure type.</param>
    /// <param name="alternateText">Optional alternative text.</param>
    /// <returns>The newly-created child element.</returns>
    public PdfStructureElement AddChild(string type, string? alternateText = null)
    {
        // The child's P entry points back at this element, so the parent link exists before the
        // child is listed in K.
        var child = _tree.CreateElement(type, this);
        if (alternateText != null) child.AlternateText = alternateText;
        Kids().Add(child.Reference);
        return child;
    }

    /// <summary>Adds an HTML, CSS, ARIA, or layout attribute-object dictionary.</summary>
    /// <param name="owner">The attribute owner, such as <c>HTML-4.01</c> or <c>Layout</c>.</param>
    /// <param name="key">The attribute key.</param>
    /// <param name="value">The attribute value.</param>
    /// <returns>This element.</returns>
    public PdfStructureElement SetAttribute(string owner, string key, PdfObject value)
    {
        // A may hold a single attribute dictionary or an array of them; both shapes are kept
        // rather than normalised.
        var attributes = Dictionary.Get(PdfName.Get("A"));
        PdfDictionary? target = null;
        // Later matches win, so when several dictionaries share an owner the last one receives the
        // key.
        var candidates = attributes is PdfArray array ? array.Select(static a => a.Resolve()) : [attributes];
        foreach (var candidate in candidates)
            if (candidate is PdfDictionary dictionary && dictionary.GetName(PdfName.Get("O"))?.Value == owner)
                target = dictionary;

        if (target == null)
        {
            target = new PdfDictionary();
            target[PdfName.Get("O")] = PdfName.Get(owner);
            // With no A entry the new dictionary is stored alone; a lone existing entry is wrapped
            // with it into a two-item array.
            if (attributes == null)
                Dictionary[PdfName.Get("A")] = target;
            else if (attributes is PdfArray a)
                a.Add(target);
            else
                Dictionary[PdfName.Get("A")] = new PdfArray(Dictionary[PdfName.Get("A")]!, target);
        }

        // Setting an existing key replaces its value within the owner's dictionary.
        target[PdfName.Get(key)] = value;
        return this;
    }

    /// <summary>Associates an annotation with this element as an object reference.</summary>
    /// <param name="annotation">An indirect annotation.</param>
    /// <param name="page">The page containing the annotation.</param>
    public void AddAnnotation(PdfAnnotation annotation, PdfPage page)
        => _tree.AddObjectReference(this, annotation, page);

    /// <summary>
    /// Returns K as an array, wrapping a single existing kid so callers can always append; an
    /// element with no kids gets an empty array.
    /// </summary>
    internal PdfArray Kids()
    {
        if (Dictionary.Get(PdfName.K) is PdfArray array) return array;
        var replacement = new PdfArray();
        var existing = Dictionary[PdfName.K];
        if (existing != null) replacement.Add(existing);
        Dictionary[PdfName.K] = replacement;
        return replacement;
    }
}
