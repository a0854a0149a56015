using System;

namespace CydeVan.Text;

/// <summary>
/// PageXML export options. The page image is referenced by file name.
/// </summary>
public sealed class PageXmlExportOptions
{
    /// <summary>Resolution of the referenced page image in dpi.</summary>
    public double Resolution { get; set; } = 300;
    /// <summary>Creation timestamp. null records "now".</summary>
    public DateTime? Created { get; set; }
    /// <summary>File name of the referenced page image for a 1-based page.</summary>
    public Func<int, string> ImageFileName { get; set; } = n => $"page-{n}.png";
}
