using CydeVan.Objects;

namespace CydeVan;

/// <summary>
/// An attachment embedded in a PDF document.
/// </summary>
public sealed class PdfAttachment
{
    /// <summary>
    /// The name comes from the name-tree key. FileName falls back to it when the specification
    /// carries neither /UF nor /F.
    /// </summary>
    internal PdfAttachment(string name, PdfDictionary fileSpec)
    {
        Name = name;
        FileSpec = fileSpec;
    }

    /// <summary>
    /// The attachment's name as registered in the name tree.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The underlying file specification dictionary.
    /// </summary>
    public PdfDictionary FileSpec { get; }

    /// <summary>
    /// The file name, preferring the Unicode variant.
    /// </summary>
    public string FileName => FileSpec.GetText(PdfName.Get("UF")) ?? FileSpec.GetText(PdfName.F) ?? Name;

    /// <summary>
    /// An optional description of the attachment.
    /// </summary>
    public string Description => FileSpec.GetText(PdfName.Get("Desc"));

    /// <summary>
    /// The MIME type declared for the embedded file.
    /// </summary>
    public string MimeType => Stream?.GetName(PdfName.Subtype)?.Value;

    /// <summary>
    /// The relationship the attachment has to the document.
    /// </summary>
    public AttachmentRelationship Relationship
        => Enum.TryParse<AttachmentRelationship>(FileSpec.GetName(PdfName.Get("AFRelationship"))?.Value, out var r)
            ? r : AttachmentRelationship.Unspecified;

    /// <summary>
    /// The modification date recorded for the embedded file, if any.
    /// </summary>
    public DateTimeOffset? ModificationDate => PdfDate.Parse(Stream?.GetDictionary(PdfName.Get("Params"))?.GetText(PdfName.ModDate));

    /// <summary>
    /// The decoded size in bytes, if recorded.
    /// </summary>
    public long? Size => Stream?.GetDictionary(PdfName.Get("Params"))?.GetNumber(PdfName.Size)?.LongValue;

    private PdfStream Stream
    {
        get
        {
            var ef = FileSpec.GetDictionary(PdfName.Get("EF"));
            // The /EF dictionary is searched with /UF first and /F as the fallback, the same order
            // FileName uses. A missing /EF yields null, so every member built on Stream reads as
            // absent rather than throwing.
            return ef?.GetStream(PdfName.Get("UF")) ?? ef?.GetStream(PdfName.F);
        }
    }

    /// <summary>
    /// Reads the decoded file contents.
    /// </summary>
    public byte[] GetData()
    {
        var bytes = Stream?.GetBytes();
        if (bytes == null)
        {
            // GetData is the only member that throws when no stream exists. The other properties
            // return null, or Name in the case of FileName, so listing attachments never fails.
            throw new PdfException($"Attachment '{Name}' has no embedded file stream.");
        }
        return bytes;
    }

    /// <summary>
    /// Returns a concise description of the attachment.
    /// </summary>
    public override string ToString()
        => $"{FileName} ({MimeType}, {Size} bytes)";
}
