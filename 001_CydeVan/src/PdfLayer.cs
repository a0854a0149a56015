using CydeVan.Objects;

namespace CydeVan;

/// <summary>An optional content group (layer).</summary>
public sealed class PdfLayer
{
    private readonly PdfDocument _document;
    internal PdfLayer(PdfDocument document, PdfDictionary dictionary, PdfReference reference)
    {
        _document = document;
        Dictionary = dictionary;
        Reference = reference;
    }
    public PdfDictionary Dictionary { get; }
    public PdfReference Reference { get; }
    /// <summary>The layer name, which UI users can edit.</summary>
    public string Name { get => Dictionary.GetText(PdfName.Name) ?? string.Empty; set => Dictionary.SetText(PdfName.Name, value); }
    /// <summary>Whether the group is visible in the active document configuration.</summary>
    public bool IsVisible { get => _document.IsLayerVisible(Reference); set => _document.SetLayerState(this, "OFF", !value); }
    /// <summary>Whether viewers are asked to prevent changes to this layer's visibility.</summary>
    public bool IsLocked
    {
        get
        {
            // Passing false reads the layer configuration without creating one, so an unconfigured
            // document reports every layer as unlocked.
            var locked = _document.LayerConfiguration(false)?.GetArray(PdfName.Get("Locked"));
            return locked != null && PdfDocument.ContainsReference(locked, Reference);
        }
        set => _document.SetLayerState(this, "Locked", value);
    }
    public override string ToString() => Name;
}
