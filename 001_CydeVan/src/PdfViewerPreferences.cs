/*
 * Maps boolean viewer preference flags onto the catalog's ViewerPreferences dictionary. A missing
 * dictionary or key reads as false. Setting false removes the key instead of writing false, and
 * the dictionary is created, as a direct entry in the catalog, only when a flag is first set true.
 */
using CydeVan.Objects;

namespace CydeVan;

/// <summary>Viewer behavior requested by the document catalog.</summary>
public sealed class PdfViewerPreferences
{
    private static readonly PdfName Key = PdfName.Get("ViewerPreferences");
    private readonly PdfDocument _document;
    internal PdfViewerPreferences(PdfDocument document) => _document = document;
    public PdfDictionary? Dictionary => _document.Catalog.GetDictionary(Key);
    public bool HideToolbar { get => Get("HideToolbar"); set => Set("HideToolbar", value); }
    public bool HideMenubar { get => Get("HideMenubar"); set => Set("HideMenubar", value); }
    public bool HideWindowUI { get => Get("HideWindowUI"); set => Set("HideWindowUI", value); }
    public bool FitWindow { get => Get("FitWindow"); set => Set("FitWindow", value); }
    public bool CenterWindow { get => Get("CenterWindow"); set => Set("CenterWindow", value); }
    public bool DisplayDocTitle { get => Get("DisplayDocTitle"); set => Set("DisplayDocTitle", value); }
    /// <summary>
    /// Non-boolean values fall back to false.
    /// </summary>
    private bool Get(string key) => Dictionary?.GetBool(PdfName.Get(key), false) ?? false;
    private void Set(string key, bool value)
    {
        var dictionary = Dictionary;
        // Clearing flags never creates the dictionary and can leave it empty.
        if (!value) { dictionary?.Remove(PdfName.Get(key)); return; }
        if (dictionary == null) _document.Catalog[Key] = dictionary = new PdfDictionary();
        dictionary.Set(PdfName.Get(key), true);
    }
}
