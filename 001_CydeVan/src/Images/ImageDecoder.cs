/*
 * Turns a PDF image stream into a grid of 8-bit RGB plus an optional alpha buffer, or null when
 * the data cannot be read. Decode checks the size and sends JPEG 2000 data to DecodeJpx. Other
 * data is unfiltered and then either becomes an alpha-only image mask or is converted to RGB by
 * Convert. The mask comes from SMask, then a Mask stream, then a Mask color-key array, and
 * WithMask brings image and mask to one size with nearest-neighbour Scale. A mask that fails to
 * decode leaves the image unmasked, and a failed image logs an ImageNotDecoded warning or returns
 * null.
 */
namespace CydeVan.Images;

using System;
using System.Linq;
using CydeVan.Filters;
using CydeVan.Graphics;
using CydeVan.Objects;

/// <summary>
/// Decodes the PDF image XObjects into straight 8-bit RGB+alpha buffers.
/// </summary>
internal static partial class ImageDecoder
{
    /// <summary>Cap on the scaled rgb+mask buffers.</summary>
    private const long MaxMaskPixels = 32 * 1024 * 1024;

    public static (int Width, int Height, byte[] Rgb, byte[]? Alpha)? Decode(PdfStream image)
    {
        var width = image.GetInt(PdfName.Get("Width"));
        var height = image.GetInt(PdfName.Get("Height"));
        // A missing Width or Height reads as zero or less and drops the image before any buffer is
        // sized from it.
        if (width <= 0 || height <= 0)
        {
            return null;
        }
        PdfLimits.Current.CheckImage(width, height);

        // JPEG 2000 data goes through DecodeJpx, which reads the codestream's own channels instead
        // of unpacking filter output with Samples.
        if (IsJpx(image) && image.GetBool(PdfName.Get("ImageMask")) == false)
        {
            return DecodeJpx(image, width, height);
        }

        byte[] samples;
        try
        {
            samples = StreamFilters.DecodeImage(image.RawBytes, image, out var unapplied);
            // A filter reported as not applied leaves the bytes still encoded, so the image is
            // dropped with a warning rather than misread as samples.
            if (unapplied != null)
            {
                DiagnosticContext.Warning("ImageNotDecoded", $"{unapplied.Value} images are not decoded; the image is not shown.", image);
                return null;
            }
        }
        catch (PdfException exception)
        {
            DiagnosticContext.Warning("ImageNotDecoded", $"The image data is damaged ({exception.Message}); the image is not shown.", image);
            return null;
        }

        // For an image mask this buffer is left all zero, so the shape lives only in the alpha
        // buffer.
        var rgb = new byte[width * height * 3];
        if (image.GetBool(PdfName.Get("ImageMask")) == true)
        {
            // With bpc 1, Samples returns each bit as a plain 0 or 1 rather than scaled to 255,
            // which the test below relies on.
            var bits = Samples(samples, width, height, 1, 1);
            if (bits == null)
            {
                return null;
            }
            var decode = image.GetArray(PdfName.Decode);
            // A Decode array whose first entry is 1, as in [1 0], swaps which bit value paints.
            var invert = decode != null && decode.Count >= 2 && decode.GetDouble(0) == 1;
            // Image mask sample 0 paints with the fill color; bit 1 leaves the page untouched.
            var alpha = new byte[width * height];
            for (var i = 0; i < alpha.Length; i++)
            {
                // Without inversion bit 0 gives 255 and bit 1 gives 0; with Decode [1 0], bit 1
                // gives 255.
                alpha[i] = (bits[i] == 0) != invert ? (byte)255 : (byte)0;
            }
            return (width, height, rgb, alpha);
        }

        // BitsPerComponent falls back to 8 when the key is absent.
        var bpc = image.GetInt(PdfName.BitsPerComponent, 8);
        var colorSpaceObject = image.Get(PdfName.ColorSpace);
        if (!Convert(samples, width, height, bpc, colorSpaceObject, image.GetArray(PdfName.Decode), rgb))
        {
            return null;
        }

        (byte[] Alpha, int Width, int Height)? mask = null;
        // SMask wins over Mask; a Mask stream is a 1-bit stencil, while a Mask array is a color
        // key tested against the raw samples.
        var smask = image.Get(PdfName.SMask) as PdfStream;
        if (smask != null)
        {
            mask = DecodeAlpha(smask, soft: true);
        }
        else if (image.Get(PdfName.Mask) is PdfStream stencilMask)
        {
            mask = DecodeAlpha(stencilMask, soft: false);
        }
        else if (image.Get(PdfName.Mask) is PdfArray colorKey)
        {
            // Color key masking: samples within any pair are fully transparent.
            var components = ColorSpace.Resolve(colorSpaceObject).Components;
            // The key is compared with the stored sample values, before Convert maps them to RGB,
            // so it uses the same bpc as the image data.
            var alpha = ColorKeyAlpha(samples, width, height, components, bpc, colorKey);
            if (alpha != null)
            {
                mask = (alpha, width, height);
            }
        }

        return WithMask(width, height, rgb, mask);
    }

    /// <summary>
    /// Builds alpha from a color-key array of n min/max pairs: a pixel is 0 when every component
    /// falls inside its pair and 255 otherwise. It returns null for too short a key, an unsupported
    /// depth or too little data.
    /// </summary>
    private static byte[]? ColorKeyAlpha(byte[] data, int width, int height, int n, int bpc, PdfArray key)
    {
        if (n <= 0 || key.Count < 2 * n || bpc is not (1 or 2 or 4 or 8 or 16))
        {
            return null;
        }
        var ranges = new double[2 * n];
        for (var i = 0; i < ranges.Length; i++)
        {
            ranges[i] = key.GetDouble(i);
        }
        // Rows start on byte boundaries, so the bit count is rounded up; for width 3, one
        // component and bpc 1 this is (3 + 7) / 8 = 1 byte.
        var stride = ((long)width * n * bpc + 7) / 8;
        if (stride * height > data.Length)
        {
            return null;
        }
        // For depths below 8 this mask keeps only the bpc bits of one sample after the shift; the
        // 8 and 16 cases do not use it.
        var maxValue = (1 << Math.Min(bpc, 8)) - 1;
        var alpha = new byte[width * height];
        for (var y = 0; y < height; y++)
        {
            var rowOffset = y * stride;
            for (var x = 0; x < width; x++)
            {
                var keyed = true;
                for (var c = 0; c < n && keyed; c++)
                {
                    var offset = (long)x * n + c;
                    // Packed samples are read high bit first: with bpc 4 and offset 3 the byte is
                    // 3 * 4 / 8 = 1, the bit position 12 % 8 = 4, and the shift 8 - 4 - 4 = 0,
                    // giving the low nibble. 16-bit samples are compared at their full big-endian
                    // value.
                    var value = bpc switch
                    {
                        8 => data[rowOffset + offset],
                        16 => (data[rowOffset + offset * 2] << 8) | data[rowOffset + offset * 2 + 1],
                        _ => data[rowOffset + offset * bpc / 8] >> (8 - bpc - (int)(offset * bpc % 8)) & maxValue,
                    };
                    // The loop stops at the first component outside its range, since one miss is
                    // enough to keep the pixel opaque.
                    keyed = value >= ranges[2 * c] && value <= ranges[2 * c + 1];
                }
                alpha[y * width + x] = keyed ? (byte)0 : (byte)255;
            }
        }
        return alpha;
    }

    /// <summary>
    /// Pairs the image with its mask, scaling both to the larger of their sizes unless that
    /// exceeds the pixel cap.
    /// </summary>
    private static (int Width, int Height, byte[] Rgb, byte[]? Alpha) WithMask(
        int width, int height, byte[] rgb, (byte[] Alpha, int Width, int Height)? mask)
    {
        if (mask == null)
        {
            return (width, height, rgb, null);
        }

        var (alpha, maskWidth, maskHeight) = mask.Value;
        var w = Math.Max(width, maskWidth);
        var h = Math.Max(height, maskHeight);
        // If the larger grid would pass either pixel cap, the image keeps its own size and only
        // the mask is resampled to it. For example, a 100x100 image with a 200x50 mask goes to
        // 200x100 when that fits.
        if ((long)w * h > Math.Min(MaxMaskPixels, PdfLimits.Current.MaxImagePixels))
        {
            (w, h) = (width, height);
        }
        if (w != width || h != height)
        {
            rgb = Scale(rgb, width, height, w, h, 3);
        }
        // A mask already at the target size is passed through without a copy.
        var scaled = maskWidth == w && maskHeight == h
            ? alpha : Scale(alpha, maskWidth, maskHeight, w, h, 1);
        return (w, h, rgb, scaled);
    }

    /// <summary>Nearest-neighbour resample: image samples are point data, not areas.</summary>
    private static byte[] Scale(byte[] source, int sw, int sh, int dw, int dh, int n)
    {
        // Each destination pixel copies the n bytes of the source pixel at floor(x * sw / dw),
        // floor(y * sh / dh).
        var result = new byte[(long)dw * dh * n];
        var sourceOffsets = new int[dw];
        for (var x = 0; x < dw; x++)
        {
            // Column offsets are computed once per call and already multiplied by n; for sw 2 and
            // dw 5 the columns map to 0, 0, 0, 1, 1.
            sourceOffsets[x] = (int)((long)x * sw / dw) * n;
        }
        for (var y = 0; y < dh; y++)
        {
            // The division happens before the multiplication by sw * n, so the source row index is
            // floored first.
            var sourceRow = (long)y * sh / dh * sw * n;
            var destRow = (long)y * dw * n;
            for (var x = 0; x < dw; x++)
            {
                for (var c = 0; c < n; c++)
                {
                    result[destRow + x * n + c] = source[sourceRow + sourceOffsets[x] + c];
                }
            }
        }
        return result;
    }

    /// <summary>True when the last filter of the image data is JPXDecode.</summary>
    internal static bool IsJpx(PdfStream stream)
    {
        var filters = StreamFilters.GetFilterNames(stream);
        // Only the last filter counts, so a chain such as FlateDecode then JPXDecode still reads
        // as JPEG 2000.
        return filters is { Count: > 0 } && filters[^1].Value == "JPXDecode";
    }

    private static (int Width, int Height, byte[] Rgb, byte[]? Alpha)? DecodeJpx(
        PdfStream image, int width, int height)
    {
        if (DecodeJpxSamples(image, width, height) is not { } decoded)
        {
            return null;
        }
        var (samples, components, colorSpaceObject, jpx) = decoded;
        byte[]? alpha = null;
        (byte[] Alpha, int Width, int Height)? mask = null;
        var smaskInData = image.GetInt(PdfName.Get("SMaskInData"));
        // If the codestream names no alpha channel but has more channels than the color space
        // needs, the last one is taken as alpha; for example, 4 channels with an RGB space give
        // channel 3.
        var alphaChannel = jpx.AlphaChannel >= 0
            ? jpx.AlphaChannel : jpx.Channels.Length > components ? jpx.Channels.Length - 1 : -1;
        // An SMask stream wins over alpha inside the codestream, and a Mask stream is used only
        // when neither applies. A Mask array is not consulted on this path.
        if (image.Get(PdfName.SMask) is PdfStream sMask)
        {
            mask = DecodeAlpha(sMask, soft: true);
        }
        else if ((smaskInData == 1 || smaskInData == 2) && alphaChannel >= 0)
        {
            // The codestream carries its shape: SMaskInData 1 reads it as straight alpha, 2 as
            // premultiplied.
            alpha = Resample(jpx, [alphaChannel], width, height);
            if (smaskInData == 2)
            {
                // This undoes premultiplication: sample 64 with alpha 128 gives 64 * 255 / 128 =
                // 127, results are capped at 255, and alpha 0 forces the sample to 0 to avoid
                // dividing by zero.
                for (var i = 0; i < alpha.Length; i++)
                {
                    var a = alpha[i];
                    for (var channel = 0; channel < components; channel++)
                    {
                        samples[i * components + channel] =
                            a == 0 ? (byte)0 : (byte)Math.Min(255, samples[i * components + channel] * 255 / a);
                    }
                }
            }
        }
        else if (image.Get(PdfName.Mask) is PdfStream stencil)
        {
            mask = DecodeAlpha(stencil, soft: false);
        }
        if (alpha != null)
        {
            // The codestream alpha was resampled to the image size, so WithMask needs no scaling
            // for it.
            mask = (alpha, width, height);
        }
        var rgb = new byte[width * height * 3];
        // Resample yields one byte per component, so depth 8 and no Decode array are passed
        // regardless of the stream's own keys.
        if (!Convert(samples, width, height, 8, colorSpaceObject, null, rgb))
        {
            return null;
        }
        return WithMask(width, height, rgb, mask);
    }

    /// <summary>
    /// The image in its own color space, one sample per component and pixel, nearest-neighbour
    /// resampled from the codestream to the given size; null when it cannot be interpreted.
    /// </summary>
    internal static (byte[] Samples, int Components, PdfObject? ColorSpace, JpxImage Jpx)? DecodeJpxSamples(
        PdfStream image, int width, int height)
    {
        if (DecodeJpxData(image) is not { } jpx)
        {
            return null;
        }
        var colorSpace = image.Get(PdfName.ColorSpace);
        int components;
        // An explicit ColorSpace sets the component count; otherwise it is inferred from the
        // codestream's color channel count.
        if (colorSpace != null)
        {
            components = ColorSpace.Resolve(colorSpace).Components;
        }
        else
        {
            (components, colorSpace) = jpx.ColorChannels switch
            {
                1 or 2 => (1, (PdfObject?)PdfName.DeviceGray),
                3 => (3, PdfName.DeviceRGB),
                4 => (4, PdfName.DeviceCMYK),
                _ => (0, null),
            };
        }
        // The first channels other than the alpha channel are the colors.
        var channels = Enumerable.Range(0, jpx.Channels.Length)
            .Where(c => c != jpx.AlphaChannel).Take(Math.Max(components, 0)).ToArray();
        // For example, with 4 channels, alpha channel 0 and 3 components, the color channels are
        // 1, 2 and 3; fewer than 3 left would fail here.
        if (colorSpace == null || components <= 0 || channels.Length < components)
        {
            DiagnosticContext.Warning("ImageNotDecoded",
                $"The JPEG 2000 image has {jpx.Channels.Length} channels that do not match its color space; the image is not shown.", image);
            return null;
        }
        return (Resample(jpx, channels, width, height), components, colorSpace, jpx);
    }

    private static JpxImage? DecodeJpxData(PdfStream image)
    {
        try
        {
            // The report of unapplied filters is discarded, and the returned bytes are handed
            // straight to JpxDecoder.
            return JpxDecoder.Decode(StreamFilters.Decode(image.RawBytes, image, out _));
        }
        catch (PdfException exception)
        {
            DiagnosticContext.Warning("ImageNotDecoded", $"The image data is damaged ({exception.Message}); the image is not shown.", image);
            return null;
        }
    }

    /// <summary>Nearest neighbour, so the image's own sampling is never invented.</summary>
    private static byte[] Resample(JpxImage jpx, int[] channels, int width, int height)
    {
        // Each selected channel is taken at 8 bits and indexed on the codestream's own jpx.Width
        // by jpx.Height grid.
        var data = channels.Select(jpx.Channel8).ToArray();
        var count = data.Length;
        var result = new byte[width * height * count];
        for (var y = 0; y < height; y++)
        {
            var source = (int)((long)y * jpx.Height / height) * jpx.Width;
            for (var x = 0; x < width; x++)
            {
                // For a codestream 100 wide drawn at width 50, output column 10 reads source
                // column 10 * 100 / 50 = 20.
                var index = source + (int)((long)x * jpx.Width / width);
                var offset = (y * width + x) * count;
                for (var c = 0; c < count; c++)
                {
                    result[offset + c] = data[c][index];
                }
            }
        }
        return result;
    }

    /// <param name="soft">Soft masks carry 0-255 samples; stencil masks carry 1 bit.</param>
    private static (byte[] Alpha, int Width, int Height)? DecodeAlpha(PdfStream mask, bool soft)
    {
        var width = mask.GetInt(PdfName.Get("Width"));
        var height = mask.GetInt(PdfName.Get("Height"));
        // The mask has its own size, which may differ from the image; WithMask reconciles the two
        // later.
        if (width <= 0 || height <= 0 || (long)width * height > PdfLimits.Current.MaxImagePixels)
        {
            return null;
        }
        byte[] samples;
        // A soft mask in JPEG 2000 uses channel 0 as its values, and the Decode key is not applied
        // on this path.
        if (soft && IsJpx(mask))
        {
            var jpx = DecodeJpxData(mask);
            return jpx is { Channels.Length: > 0 }
                ? (Resample(jpx, [0], width, height), width, height) : null;
        }
        try
        {
            samples = StreamFilters.DecodeImage(mask.RawBytes, mask, out var unapplied);
            if (unapplied != null)
            {
                return null;
            }
        }
        catch (PdfException)
        {
            return null;
        }
        // Stencil masks are always read at 1 bit whatever the stream declares; soft masks use
        // their BitsPerComponent, defaulting to 8.
        var bpc = soft ? mask.GetInt(PdfName.BitsPerComponent, 8) : 1;
        var values = Samples(samples, width, height, 1, bpc);
        if (values == null)
        {
            return null;
        }
        var decode = mask.GetArray(PdfName.Decode);
        var invert = decode != null && decode.Count >= 2 && decode.GetDouble(0) == 1;

        var alpha = new byte[width * height];
        for (var i = 0; i < alpha.Length; i++)
        {
            var value = values[i];
            if (soft && bpc == 1)
            {
                // 1 bpc samples come back as 0 or 1; stretch them to the full range.
                value *= 255;
            }
            // A soft value is kept, or becomes 255 - value under Decode [1 0]. A stencil bit of 1
            // gives alpha 0 and a bit of 0 gives 255, reversed by Decode [1 0].
            alpha[i] = soft ? (byte)(invert ? 255 - value : value) : (byte)((value != 0) != invert ? 0 : 255);
        }
        return (alpha, width, height);
    }

    /// <remarks>
    /// <paramref name="raw"/> keeps the samples at their stored values instead of scaling them to 0-255.
    /// </remarks>
    private static byte[]? Samples(byte[] data, int width, int height, int components, int bpc, bool raw = false)
    {
        if (bpc is not (1 or 2 or 4 or 8 or 16))
        {
            return null;
        }
        var stride = ((long)width * components * bpc + 7) / 8;
        if (stride * height > data.Length)
        {
            return null;
        }
        var result = new byte[width * height * components];
        var maxValue = (1 << Math.Min(bpc, 8)) - 1;
        for (var y = 0; y < height; y++)
        {
            var rowOffset = y * stride;
            for (var i = 0; i < width * components; i++)
            {
                var value = bpc switch
                {
                    8 => data[rowOffset + i],
                    16 => data[rowOffset + i * 2],
                    _ => data[rowOffset + (long)i * bpc / 8] >> (8 - bpc - (int)((long)i * bpc % 8)) & maxValue,
                };
                // Depths 2 and 4 are stretched to 0-255, so a 2-bit value of 2 becomes 2 * 255 / 3
                // = 170. Depth 1 and raw mode keep the stored value, which is why 1-bit results
                // are 0 or 1.
                result[y * width * components + i] = bpc is 8 or 16 || raw ? (byte)value : bpc == 1 ? (byte)value : (byte)(value * 255 / maxValue);
            }
        }
        return result;
    }

    private static void SetPixel(byte[] rgb, int i, Rgb color)
    {
        rgb[i * 3] = color.R;
        rgb[i * 3 + 1] = color.G;
        rgb[i * 3 + 2] = color.B;
    }

    /// <summary>
    /// Maps a fill color's components to 0-255: four go through CmykToRgb and one is gray copied to
    /// all three channels.
    /// </summary>
    internal static (int R, int G, int B) ToRgb(PdfColor color)
    {
        var components = color.Components;
        if (components.Length == 4)
        {
            var rgb = ColorSpace.CmykToRgb(components[0], components[1], components[2], components[3]);
            return (rgb.R, rgb.G, rgb.B);
        }
        // Values are scaled by 255 and truncated, so 0.5 gives 127.
        return components.Length == 1
            ? ((int)(components[0] * 255), (int)(components[0] * 255), (int)(components[0] * 255))
            : ((int)(components[0] * 255), (int)(components[1] * 255), (int)(components[2] * 255));
    }
}
