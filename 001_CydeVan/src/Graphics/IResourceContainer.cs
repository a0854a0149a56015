using CydeVan.Objects;

namespace CydeVan.Graphics;

/// <summary>A page or form XObject whose resource dictionary a canvas adds to.</summary>
public interface IResourceContainer
{
    PdfDocument Document { get; }

    /// <summary>Adds <paramref name="resource"/> under <paramref name="category"/> and returns the name it is known by.</summary>
    PdfName AddResource(PdfName category, PdfObject resource, string prefix);
}
