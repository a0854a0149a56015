namespace CydeVan.Tagging;

/// <summary>The /Type of an artifact; the names are the PDF names, None writes no type.</summary>
public enum ArtifactType
{
    None,
    Pagination,
    Layout,
    Background,
}
