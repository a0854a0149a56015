namespace CydeVan.Images;

using System.Collections.Generic;
using CydeVan.Content;
using CydeVan.Graphics;
using CydeVan.Objects;

/// <summary>Finds the raster images that a page or an annotation appearance draws.</summary>
internal static class PdfImageExtractor
{
    /// <summary>Abbreviated inline image keys and their full names.</summary>
    private static readonly Dictionary<string, string> InlineKeys = new()
    {
        ["BPC"] = "BitsPerComponent", ["CS"] = "ColorSpace", ["D"] = "Decode", ["DP"] = "DecodeParms",
        ["F"] = "Filter", ["H"] = "Height", ["IM"] = "ImageMask", ["I"] = "Interpolate", ["W"] = "Width",
    };

    /// <summary>The images of the page content, in drawing order, including those inside forms.</summary>
    public static IReadOnlyList<PdfExtractedImage> Extract(PdfPage page)
    {
        var images = new List<PdfExtractedImage>();
        Walk(images, page.GetContentBytes(), page.GetInheritable(PdfName.Resources) as PdfDictionary, Matrix.Identity);
        return images;
    }

    /// <summary>
    /// The images of every appearance stream of an annotation or widget (normal, rollover, down and
    /// each of their states), each placed on the annotation's Rect as a viewer places it.
    /// </summary>
    public static IReadOnlyList<PdfExtractedImage> Extract(PdfDictionary annotation)
    {
        var images = new List<PdfExtractedImage>();
        var rect = annotation.GetRectangle(PdfName.Rect);
        var seen = new HashSet<PdfStream>(ReferenceEqualityComparer.Instance);
        foreach (var entry in annotation.GetDictionary(PdfName.AP) ?? [])
        {
            var streams = entry.Value.Resolve() switch
            {
                PdfStream stream => [stream],
                PdfDictionary states => states.Select(state => state.Value.Resolve()).OfType<PdfStream>(),
                _ => [],
            };
            foreach (var appearance in streams)
            {
                if (!seen.Add(appearance)) continue;
                // Without a Rect the appearance stays where its Matrix puts it.
                var matrix = rect is { } dest ? PathCollector.AppearanceMatrix(appearance, dest) : PathCollector.FormMatrix(appearance);
                Walk(images, appearance.GetBytes(), appearance.GetDictionary(PdfName.Resources), matrix);
            }
        }
        return images;
    }

    private static void Walk(List<PdfExtractedImage> images, byte[] content, PdfDictionary? resources, Matrix placement)
    {
        var walker = new GraphicsWalker
        {
            Image = (image, ctm, imageResources) =>
            {
                var inline = !image.ContainsKey(PdfName.Subtype);
                images.Add(new PdfExtractedImage(inline ? Expand(image, imageResources) : image, ctm.Multiply(placement), inline));
            },
        };
        walker.Walk(content, resources);
    }

    /// <summary>
    /// An inline image as a stream with full key names, and a colour space named in the resources
    /// replaced by its definition, so that it decodes like an image XObject.
    /// </summary>
    private static PdfStream Expand(PdfStream image, PdfDictionary? resources)
    {
        var dictionary = new PdfDictionary();
        foreach (var (key, value) in image)
            dictionary[InlineKeys.TryGetValue(key.Value, out var full) ? PdfName.Get(full) : key] = value;
        if (dictionary.Get(PdfName.ColorSpace) is PdfName space
            && resources?.GetDictionary(PdfName.ColorSpace)?.Get(space) is { } definition)
            dictionary[PdfName.ColorSpace] = definition;
        return new PdfStream(dictionary, image.RawBytes);
    }
}
