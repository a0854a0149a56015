namespace CydeVan.IO;

/// <summary>Options controlling how a document is written.</summary>
public sealed class PdfSaveOptions
{
    /// <summary>Appends changes as an incremental update, keeping earlier revisions intact.</summary>
    public bool Incremental { get; set; }

    /// <summary>
    /// Packs ordinary objects into compressed object streams (PDF 1.5).
    /// </summary>
    public bool UseObjectStreams { get; set; }

    /// <summary>Compresses uncompressed streams (content, images) before writing.</summary>
    public bool CompressUncompressedStreams { get; set; } = true;

    /// <summary>Stamps the document information dictionary's ModDate with the save time.</summary>
    public bool UpdateModificationDate { get; set; } = true;

    /// <summary>Sets the Producer entry to identify this library.</summary>
    public bool UpdateProducer { get; set; } = true;

    /// <summary>The PDF version to write ("1.7", ...).</summary>
    public string? Version { get; set; }
}
