/*
 * Exposes the trailer's Info dictionary as typed metadata, falling back to values parsed from the
 * catalog's XMP metadata stream when no Info dictionary exists. Reads never create objects. The
 * first write, or a removal that would otherwise stay visible through XMP, creates Info, seeds it
 * with the XMP values and stores it in the trailer. Dates go through PdfDate for parsing and
 * formatting.
 */
using CydeVan.Objects;
using CydeVan.PdfA;

namespace CydeVan;

/// <summary>Document information dictionary metadata, including PDF dates.</summary>
public sealed class PdfDocumentInfo
{
    private readonly PdfDocument _document;
    /// <summary>
    /// The parsed XMP values are cached against the stream object; a reparse happens only when the
    /// catalog holds a different stream instance, not when the same stream's bytes change.
    /// </summary>
    private PdfStream? _xmpSource;
    private PdfDictionary? _xmpValues;
    internal PdfDocumentInfo(PdfDocument document) => _document = document;
    public PdfDictionary? Dictionary => _document.Trailer.GetDictionary(PdfName.Info);
    private PdfDictionary GetOrCreate()
    {
        var dictionary = Dictionary;
        if (dictionary == null)
        {
            dictionary = new PdfDictionary();
            // Copying the XMP values keeps the other fields visible once Info exists and reads
            // stop falling back.
            if (FromXmp() is { } fallback) foreach (var (key, value) in fallback) dictionary[key] = value;
            // The trailer keeps what AddObject returns, while the method returns the dictionary
            // itself for editing.
            _document.Trailer[PdfName.Info] = _document.AddObject(dictionary);
        }
        return dictionary;
    }
    private PdfDictionary? FromXmp()
    {
        if (_document.Catalog.GetStream(PdfName.Metadata) is not { } stream) return null;
        if (!ReferenceEquals(stream, _xmpSource)) { _xmpValues = XmpMetadata.ReadInfo(stream.GetBytes()); _xmpSource = stream; }
        return _xmpValues;
    }
    public string? Title { get => Get(PdfName.Title); set => Set(PdfName.Title, value); }
    public string? Author { get => Get(PdfName.Author); set => Set(PdfName.Author, value); }
    public string? Subject { get => Get(PdfName.Subject); set => Set(PdfName.Subject, value); }
    public string? Keywords { get => Get(PdfName.Keywords); set => Set(PdfName.Keywords, value); }
    public string? Creator { get => Get(PdfName.Creator); set => Set(PdfName.Creator, value); }
    public string? Producer { get => Get(PdfName.Producer); set => Set(PdfName.Producer, value); }
    public DateTimeOffset? CreationDate
    {
        get => PdfDate.Parse(Get(PdfName.CreationDate));
        // A null date removes the entry through Set.
        set => Set(PdfName.CreationDate, value is { } d ? PdfDate.Format(d) : null);
    }
    public DateTimeOffset? ModificationDate
    {
        get => PdfDate.Parse(Get(PdfName.ModDate));
        set => Set(PdfName.ModDate, value is { } d ? PdfDate.Format(d) : null);
    }
    public string? Get(PdfName key)
    {
        // When Info is absent, reads come from the XMP values; when Info exists, XMP is ignored
        // even for keys Info lacks.
        var dictionary = Dictionary ?? FromXmp();
        return dictionary?.GetText(key);
    }
    public void Remove(PdfName key)
    {
        // Example: with no Info and an XMP title, Remove(Title) creates Info from XMP and then
        // drops Title, so Get(Title) turns null; if neither source has the key, nothing is
        // created.
        if (Dictionary != null || (FromXmp()?.ContainsKey(key) ?? false)) GetOrCreate().Remove(key);
    }
    public void Set(PdfName key, string? value)
    {
        if (value == null) { Remove(key); return; }
        GetOrCreate().SetText(key, value);
    }
}
