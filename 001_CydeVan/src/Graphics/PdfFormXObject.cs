using CydeVan.Objects;

namespace CydeVan.Graphics;

/// <summary>
/// Form XObject for the reuse of visual content.
/// </summary>
public sealed class PdfFormXObject : IResourceContainer
{
    /// <summary>
    /// Create a new empty form XObject.
    /// </summary>
    /// <param name="document">Document to use.</param>
    /// <param name="bbox">Bounding box of the content.</param>
    public PdfFormXObject(PdfDocument document, PdfRectangle bbox)
    {
        Document = document;
        Stream = new PdfStream();

        Stream[PdfName.Type] = PdfName.XObject;
        Stream[PdfName.Subtype] = PdfName.Form;
        Stream[PdfName.BBox] = PdfArray.FromRectangle(bbox);
        Stream[PdfName.Resources] = new PdfDictionary();

        // The new stream is always registered as a document object, so Reference is valid at once.
        Reference = document.AddObject(Stream);
    }


    /// <summary>
    /// Create XObject for an existing stream.
    /// </summary>
    /// <param name="document">Document to use.</param>
    /// <param name="stream">The stream to wrap.</param>
    public PdfFormXObject(PdfDocument document, PdfStream stream)
    {
        Document = document;
        Stream = stream;

        // An existing stream keeps its current reference and is only added when the document does
        // not know it yet, so it is never registered twice.
        Reference = document.GetReference(stream) ?? document.AddObject(stream);
    }


    /// <summary>
    /// Document the XObject belongs to.
    /// </summary>
    public PdfDocument Document { get; }

    /// <summary>
    /// Underlying PdfStream.
    /// </summary>
    public PdfStream Stream { get; }

    /// <summary>
    /// Reference for resource association.
    /// </summary>
    public PdfReference Reference { get; }


    /// <summary>
    /// Bounding box of the XObject's contents.
    /// </summary>
    public PdfRectangle BBox
    {
        // A missing or unreadable BBox yields the default rectangle instead of throwing.
        get => Stream.GetRectangle(PdfName.BBox).GetValueOrDefault();
        set => Stream[PdfName.BBox] = PdfArray.FromRectangle(value);
    }

    public double Width => BBox.Width;
    public double Height => BBox.Height;

    public Matrix? Matrix
    {
        get
        {
            var items = Stream.GetArray(PdfName.Get(nameof(Matrix)))?.ToDoubleArray();
            // Only a six-number array counts as a matrix; any other length reads as null.
            return items?.Length == 6 ? new Matrix(items[0], items[1], items[2], items[3], items[4], items[5]) : null;
        }
        // Setting null stores null under the Matrix key.
        set => Stream[PdfName.Get(nameof(Matrix))] = value != null ? PdfArray.FromNumbers(value.Value.A, value.Value.B, value.Value.C, value.Value.D, value.Value.E, value.Value.F) : null;
    }

    /// <summary>
    /// Dictionary of resources.
    /// </summary>
    public PdfDictionary Resources
    {
        // When the stream has no resource dictionary yet, a new one is stored on the stream first,
        // so later additions are kept.
        get
        {
            var dict = Stream.GetDictionary(PdfName.Resources);
            if (dict != null)
            {
                return dict;
            }
            dict = new PdfDictionary();
            Stream[PdfName.Resources] = dict;
            return dict;
        }
    }


    public PdfCanvas GetCanvas()
    {
        return new PdfCanvas(this);
    }

    internal void SetContent(byte[] content)
    {
        Stream.SetBytes(content, compress: true);
    }

    internal byte[] GetContent()
    {
        // An empty stream returns an empty array and skips decoding.
        if (Stream.RawLength == 0)
        {
            return Array.Empty<byte>();
        }
        return Stream.GetBytes();
    }

    /// <summary>
    /// Add a resource to the resource dictionary.
    /// </summary>
    /// <param name="category">Key in the resource dictionary.</param>
    /// <param name="resource">Resource to add.</param>
    /// <param name="prefix">Prefix to use for the resource name.</param>
    /// <returns>Name of the resource.</returns>
    public PdfName AddResource(PdfName category, PdfObject resource, string prefix)
    {
        return ResourceHelper.Add(Resources, category, resource, prefix);
    }
}
