/*
 * Shrinks a PDF by rewriting it with object streams and compressed streams, optionally re-encoding
 * embedded images as JPEG. Prepare tries either the single caller-supplied Settings or the Levels
 * ladder in order, writing each candidate into the work folder and keeping the smallest file
 * produced. It stops early once the size meets the target. RecompressImages walks each page's
 * resources, found directly or inherited through Parent, plus nested form XObjects. It hands each
 * image once to Recompress, which re-encodes only plain 8-bit RGB or gray images and keeps the
 * result only when it is smaller.
 */
using System.IO;
namespace PdfStudioPro; internal static class PdfCompression
{
    /// <summary>
    /// The first entry has no Quality, so that pass only rewrites the file structure and leaves
    /// images alone. Later entries lower the JPEG quality and the longest allowed side; for
    /// example, the fourth entry means quality 65 with the longest side capped at 1700.
    /// </summary>
    private static readonly Settings[] Levels = [new(), new(86, 2800), new(76, 2200), new(65, 1700), new(54, 1300), new(43, 1000), new(35, 750)];
    internal readonly record struct Settings(int? Quality = null, int MaxSide = 0);
    internal readonly record struct Result(string Path, long Size, bool ReachedTarget);
    private static CydeVan.Objects.PdfName Name(string name) =>
        CydeVan.Objects.PdfName.Get(name);

    /// <summary>
    /// A null settings runs the whole ladder. A null target never stops the loop early and always
    /// yields ReachedTarget true.
    /// </summary>
    internal static Result Prepare(string source, WorkFolder work, Settings? settings, long? target, CancellationToken cancellation)
    {
        var size = new FileInfo(source).Length;
        var chosen = source;
        foreach (var option in settings is null ? Levels : [settings.Value]) {
            cancellation.ThrowIfCancellationRequested();
            // The check runs before each pass, so a source already at or under the target returns
            // its own path with no candidate written.
            if (target is not null && size <= target.Value) break;
            var candidate = work.NewPath(".pdf");
            // Every candidate is built from the original source rather than the previous
            // candidate, so JPEG losses do not stack from one level to the next.
            ProfessionalPdf.Modify(source, candidate, document => {
                if (option.Quality is not null) RecompressImages(document, option, cancellation);
            },
                options: new CydeVan.IO.PdfSaveOptions { UseObjectStreams = true, CompressUncompressedStreams = true });
            var candidateSize = new FileInfo(candidate).Length;
            // A candidate that is not smaller is ignored, but its file stays in the work folder.
            if (candidateSize >= size) continue;
            size = candidateSize;
            chosen = candidate;
        }
        cancellation.ThrowIfCancellationRequested();
        return new(chosen, size, target is null || size <= target.Value);
    }
    private static void RecompressImages(CydeVan.PdfDocument document, Settings option, CancellationToken cancellation)
    {
        // Using reference equality and sharing the set across all pages means shared resource
        // dictionaries and images are handled once. It also keeps forms that contain themselves
        // from recursing forever.
        var seen = new HashSet<CydeVan.Objects.PdfDictionary>(ReferenceEqualityComparer.Instance);
        void Visit(CydeVan.Objects.PdfDictionary resources)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!seen.Add(resources)) return;
            if (resources.GetDictionary(Name("XObject")) is not { } xobjects) return;
            foreach (var pair in xobjects) {
                cancellation.ThrowIfCancellationRequested();
                if (pair.Value.Resolve() is not CydeVan.Objects.PdfStream image) continue;
                var subtype = image.GetName(CydeVan.Objects.PdfName.Subtype)?.Value;
                if (subtype == "Form" && image.GetDictionary(Name("Resources")) is { } formResources) {
                    Visit(formResources);
                    continue;
                }
                if (subtype == "Image" && seen.Add(image)) Recompress(image, option);
            }
        }
        foreach (var page in document.Pages) {
            var parents = new HashSet<CydeVan.Objects.PdfDictionary>(ReferenceEqualityComparer.Instance);
            CydeVan.Objects.PdfDictionary? current = page.Dictionary;
            // Climbs the Parent chain until the first Resources is found. The parents set ends the
            // walk if the chain loops.
            while (current is not null && parents.Add(current)) {
                if (current.GetDictionary(Name("Resources")) is { } resources) {
                    Visit(resources); break;
                }
                current = current.GetDictionary(CydeVan.Objects.PdfName.Parent);
            }
        }
    }
    private static void Recompress(CydeVan.Objects.PdfStream image, Settings setting)
    {
        var colorSpace = image.GetName(CydeVan.Objects.PdfName.ColorSpace)?.Value;
        var width = image.GetInt(Name("Width"), 0);
        var height = image.GetInt(Name("Height"), 0);
        // Skips anything that is not 8-bit DeviceRGB or DeviceGray, or that carries masks, Decode,
        // or ImageMask. It also skips anything over 32 million pixels; for example, 8000x5000 is
        // 40 million.
        if (colorSpace is not ("DeviceRGB" or "DeviceGray") || width < 1 || height < 1 ||
            (long)width * height > 32_000_000 ||
            image.GetInt(CydeVan.Objects.PdfName.BitsPerComponent, 0) != 8 || image.Get(Name("Mask")) is not null ||
            image.Get(Name("SMask")) is not null || image.Get(Name("Decode")) is not null ||
            image.GetBool(Name("ImageMask"), false)) return;
        var filters = image.GetFilters();
        // Only unfiltered images or images with a single Flate or DCT filter are handled.
        if (filters.Count > 1 || filters.Count == 1 && filters[0].Value is not ("FlateDecode" or "DCTDecode")) return;
        var original = image.RawBytes;
        if (original.Length < 256) return;
        try {
            System.Windows.Media.Imaging.BitmapSource bitmap;
            if (filters.Count == 1 && filters[0].Value == "DCTDecode") {
                using var raw = new MemoryStream(original, writable: false);
                bitmap = System.Windows.Media.Imaging.BitmapFrame.Create(raw, System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                // A JPEG whose decoded size disagrees with the dictionary's Width and Height is
                // left untouched.
                if (bitmap.PixelWidth != width || bitmap.PixelHeight != height) return;
            } else {
                var pixels = image.GetBytes();
                var gray = colorSpace == "DeviceGray";
                var stride = width * (gray ? 1 : 3);
                // The decoded bytes must be exactly tightly packed rows; for example, 100x50 RGB
                // needs 15000 bytes, and any other length is skipped.
                if (pixels.Length != stride * height) return;
                bitmap = System.Windows.Media.Imaging.BitmapSource.Create(width, height, 96, 96,
                    gray ? System.Windows.Media.PixelFormats.Gray8 : System.Windows.Media.PixelFormats.Rgb24,
                    null, pixels, stride);
            }
            if (setting.MaxSide > 0 && Math.Max(width, height) > setting.MaxSide) {
                // For example, 4000x3000 with MaxSide 1700 gives scale 0.425, which produces
                // 1700x1275.
                var scale = (double)setting.MaxSide / Math.Max(width, height);
                bitmap = new System.Windows.Media.Imaging.TransformedBitmap(bitmap, new System.Windows.Media.ScaleTransform(scale, scale));
            }
            // Every output is converted to Bgr24, so even a DeviceGray source becomes a
            // three-channel JPEG; the ColorSpace entry is set to DeviceRGB below to match.
            bitmap = new System.Windows.Media.Imaging.FormatConvertedBitmap(bitmap, System.Windows.Media.PixelFormats.Bgr24, null, 0);
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = setting.Quality!.Value };
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using var encoded = new MemoryStream();
            encoder.Save(encoded);
            // The original stream is kept when the JPEG would not save bytes.
            if (encoded.Length >= original.Length) return;
            image.SetRawBytes(encoded.ToArray());
            image[CydeVan.Objects.PdfName.Filter] = CydeVan.Objects.PdfName.DCTDecode;
            // Any DecodeParms belonged to the old filter and would be wrong for DCTDecode.
            image.Remove(Name("DecodeParms"));
            image[CydeVan.Objects.PdfName.ColorSpace] = CydeVan.Objects.PdfName.DeviceRGB;
            // The size comes from the final bitmap, so a downscaled image records its new
            // dimensions.
            image.Set(Name("Width"), bitmap.PixelWidth); image.Set(Name("Height"), bitmap.PixelHeight);
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or ArgumentException or CydeVan.PdfException) { }
    }
}
