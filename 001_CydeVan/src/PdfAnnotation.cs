/*
 * Wraps one annotation's PDF dictionary and its indirect reference, reading and writing entries
 * such as rectangle, text, author, flags, color and link target directly on that dictionary, so
 * every setter changes the document object itself. AnnotationOptions is an init-only bag of
 * settings whose opacity defaults to 1. The Layer getter needs Document to be set to build a
 * layer, and the setter writes the optional content reference both on the annotation and on the
 * appearance streams it finds.
 */
using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.Objects;

namespace CydeVan;

/// <summary>Options used when adding an annotation.</summary>
public sealed class AnnotationOptions
{
    public string? Author { get; init; }
    public string? Contents { get; init; }
    public bool Locked { get; init; }
    public double Opacity { get; init; } = 1;
}

/// <summary>A page annotation.</summary>
public sealed class PdfAnnotation
{
    internal PdfAnnotation(PdfDictionary dictionary, PdfReference reference)
    {
        Dictionary = dictionary;
        Reference = reference;
    }
    public PdfDictionary Dictionary { get; }
    public PdfReference Reference { get; }
    /// <summary>
    /// A missing Subtype reads as an empty string, not null.
    /// </summary>
    public string Subtype => Dictionary.GetName(PdfName.Subtype)?.Value ?? string.Empty;
    /// <summary>
    /// A missing or unreadable Rect reads as the default rectangle.
    /// </summary>
    public PdfRectangle Rect { get => Dictionary.GetRectangle(PdfName.Rect) ?? default; set => Dictionary[PdfName.Rect] = PdfArray.FromRectangle(value); }
    public string? Contents { get => Dictionary.GetText(PdfName.Contents); set => Dictionary.SetText(PdfName.Contents, value); }
    /// <summary>
    /// The author is stored under the T key.
    /// </summary>
    public string? Author { get => Dictionary.GetText(PdfName.T); set => Dictionary.SetText(PdfName.T, value); }
    /// <summary>
    /// Entries that don't resolve to numbers count as 0, and the array length picks the color
    /// space: 1 gives gray, 3 RGB, 4 CMYK; any other length, an empty array or a missing C entry
    /// gives null.
    /// </summary>
    public PdfColor? Color => Dictionary.GetArray(PdfName.C)?.Select(o => (o.Resolve() as PdfNumber)?.Value ?? 0).ToArray() switch
    {
        [var gray] => PdfColor.Gray(gray),
        [var red, var green, var blue] => PdfColor.Rgb(red, green, blue),
        [var cyan, var magenta, var yellow, var black] => PdfColor.Cmyk(cyan, magenta, yellow, black),
        _ => null
    };
    /// <summary>The optional content group controlling this annotation's visibility.</summary>
    public PdfLayer? Layer
    {
        // Only an OC entry that is an indirect reference to a dictionary whose Type is OCG yields
        // a layer; a direct dictionary or any other Type gives null.
        get => Dictionary[PdfName.Get("OC")] is PdfReference reference && reference.Resolve() is PdfDictionary dictionary && dictionary.GetName(PdfName.Type)?.Value == "OCG" && Document is { } document
            ? new PdfLayer(document, dictionary, reference)
            : null;
        set
        {
            var key = PdfName.Get("OC");
            // Each AP entry may be a stream or a dictionary of appearance states that map to
            // streams; both shapes are flattened into one list, other values add nothing, and a
            // missing AP gives an empty list.
            var apStreams = Dictionary.GetDictionary(PdfName.AP)?
                .SelectMany(entry => entry.Value.Resolve() switch
                {
                    PdfStream stream => [stream],
                    PdfDictionary states => states.Select(state => state.Value.Resolve()).OfType<PdfStream>(),
                    _ => []
                }) ?? [];
            // The annotation dictionary is handled first, then each stream, so a null value strips
            // OC everywhere and leaves no stale reference behind.
            foreach (var dictionary in apStreams.Cast<PdfDictionary>().Prepend(Dictionary))
            {
                if (value == null) dictionary.Remove(key);
                else dictionary[key] = value.Reference;
            }
        }
    }
    internal PdfDocument? Document { get; init; }
    public DateTimeOffset? ModificationDate => PdfDate.Parse(Dictionary.GetText(PdfName.M));
    public AnnotationFlags Flags { get => (AnnotationFlags)Dictionary.GetInt(PdfName.F); set => Dictionary.Set(PdfName.F, (int)value); }
    /// <summary>Extracts images used by this annotation's appearance streams.</summary>
    public IReadOnlyList<PdfExtractedImage> ExtractImages() => PdfImageExtractor.Extract(Dictionary);
    public string? Uri
    {
        get
        {
            var action = Dictionary.GetDictionary(PdfName.Get("A"));
            // Only an action whose S is URI yields a link; other action types give null.
            return action?.GetName(PdfName.S)?.Value == "URI" ? action.GetText(PdfName.URI) : null;
        }
    }
}
