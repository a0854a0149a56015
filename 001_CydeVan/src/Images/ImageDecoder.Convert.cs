namespace CydeVan.Images;

using System;
using CydeVan.Graphics;
using CydeVan.Objects;

internal static partial class ImageDecoder
{
    /// <summary>
    /// Unpacks the samples in the image's colour space, maps them through the Decode array (the
    /// space's default when absent or too short) and writes 8-bit RGB into <paramref name="rgb"/>.
    /// False when the depth is not 1, 2, 4, 8 or 16, the data is too short, or the space takes no
    /// components (a pattern).
    /// </summary>
    private static bool Convert(byte[] samples, int width, int height, int bitsPerComponent,
        PdfObject? colorSpace, PdfArray? decode, byte[] rgb)
    {
        var space = ColorSpace.Resolve(colorSpace);
        var n = space.Components;
        if (n <= 0)
        {
            return false;
        }
        var values = Samples(samples, width, height, n, bitsPerComponent, raw: true);
        if (values == null)
        {
            return false;
        }
        var range = space.DefaultDecode(bitsPerComponent);
        if (decode != null && decode.Count >= 2 * n)
        {
            range = new double[2 * n];
            for (var i = 0; i < range.Length; i++)
            {
                range[i] = decode.GetDouble(i);
            }
        }
        // Raw samples are 0..2^bpc-1; 16-bit samples arrive as their high byte, so 0..255.
        var max = bitsPerComponent >= 8 ? 255 : (1 << bitsPerComponent) - 1;
        // One table per component maps each stored value to its decoded value.
        var tables = new double[n][];
        for (var c = 0; c < n; c++)
        {
            tables[c] = new double[max + 1];
            for (var v = 0; v <= max; v++)
            {
                tables[c][v] = range[2 * c] + v * (range[2 * c + 1] - range[2 * c]) / max;
            }
        }
        var pixels = width * height;
        Span<double> components = stackalloc double[n];
        if (n == 1)
        {
            // A single component has at most 256 values, so each colour is converted once.
            var lookup = new Rgb[max + 1];
            for (var v = 0; v <= max; v++)
            {
                components[0] = tables[0][v];
                lookup[v] = space.ToRgb(components);
            }
            for (var i = 0; i < pixels; i++)
            {
                SetPixel(rgb, i, lookup[values[i]]);
            }
            return true;
        }
        for (var i = 0; i < pixels; i++)
        {
            for (var c = 0; c < n; c++)
            {
                components[c] = tables[c][values[i * n + c]];
            }
            SetPixel(rgb, i, space.ToRgb(components));
        }
        return true;
    }
}
