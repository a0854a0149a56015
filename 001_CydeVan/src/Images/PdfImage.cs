/*
 * Wraps image data for PDF embedding, holding the size plus a factory that builds the image
 * XObject stream when CreateStream is called with a document. FromBytes checks the leading bytes.
 * JPEG data is embedded unchanged with DCTDecode after JpegInfo reads its frame header. PNG data
 * goes through PngDecoder and may use an Indexed color space, while BMP and GIF data are decoded
 * to RGB and handled as raw pixels. Alpha becomes a separate grayscale soft-mask object added to
 * the document.
 */
using CydeVan.Objects;

namespace CydeVan.Images;

/// <summary>An image ready to be embedded in a PDF (JPEG, PNG, BMP or GIF).</summary>
public sealed class PdfImage
{
    /// <summary>
    /// Each CreateStream call runs this again, building a new stream and possibly adding new
    /// soft-mask objects to the given document.
    /// </summary>
    private readonly Func<PdfDocument, PdfStream> _factory;

    private PdfImage(int width, int height, Func<PdfDocument, PdfStream> factory)
    {
        Width = width;
        Height = height;
        _factory = factory;
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// A zero height yields 1 rather than a division by zero.
    /// </summary>
    public double AspectRatio => Height == 0 ? 1 : (double)Width / Height;

    public static PdfImage FromFile(string path) => FromBytes(File.ReadAllBytes(path));

    /// <summary>
    /// The whole stream is buffered before the format is checked; only the internal MemoryStream is
    /// disposed here.
    /// </summary>
    public static PdfImage FromStream(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return FromBytes(ms.ToArray());
    }

    public static PdfImage FromBytes(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The signatures are tested in the order JPEG, PNG, BMP, GIF, and the length checks only
        // gate detection; the decoders report truncation themselves.
        if (data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8) // JPEG SOI
            return FromJpeg(data);
        if (data.Length > 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) // PNG
            return FromPng(data);
        if (data.Length > 26 && data[0] == 0x42 && data[1] == 0x4D) // "BM"
            return FromDecoded(BmpDecoder.Decode(data));
        if (data.Length > 13 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38) // "GIF8"
            return FromDecoded(GifDecoder.Decode(data));
        throw new PdfException("Unsupported image format (supported: JPEG, PNG, BMP, GIF).");
    }

    private static PdfImage FromDecoded(DecodedBitmap bitmap)
        => FromPixels(bitmap.Width, bitmap.Height, bitmap.Rgb, 3, bitmap.Alpha);

    /// <summary>
    /// The pixels and alpha arrays are captured by reference and read only when the factory runs.
    /// Changes made to them before CreateStream is called therefore reach the PDF. The long cast
    /// stops width*height*components from overflowing int.
    /// </summary>
    public static PdfImage FromPixels(int width, int height, byte[] pixels, int components, byte[]? alpha = null)
    {
        if (components is not (1 or 3 or 4)) throw new ArgumentException("components must be 1, 3 or 4", nameof(components));
        if (width <= 0 || height <= 0) throw new ArgumentException("width and height must be positive");
        if (pixels.Length < (long)width * height * components) throw new ArgumentException("pixel data too short", nameof(pixels));
        return new PdfImage(width, height, doc => CreateRawImage(doc, width, height, pixels, components, 8, alpha));
    }

    internal PdfStream CreateStream(PdfDocument document) => _factory(document);

    private static PdfImage FromJpeg(byte[] data)
    {
        // Only the header is parsed; the compressed bytes pass through untouched, so the PDF
        // reader does the decoding.
        var info = JpegInfo.Parse(data);
        return new PdfImage(info.Width, info.Height, _ =>
        {
            var stream = NewImageStream(info.Width, info.Height, 8);
            stream[PdfName.ColorSpace] = info.Components switch
            {
                1 => PdfName.DeviceGray,
                4 => PdfName.DeviceCMYK,
                _ => PdfName.DeviceRGB,
            };
            // CMYK JPEGs marked by an Adobe segment store inverted values, so the Decode array of
            // 1 0 pairs flips all four channels back.
            if (info.Components == 4 && info.AdobeInverted)
                stream[PdfName.Decode] = PdfArray.FromNumbers(1, 0, 1, 0, 1, 0, 1, 0);
            stream.SetRawBytes(data);
            stream[PdfName.Filter] = PdfName.DCTDecode;
            return stream;
        });
    }

    private static PdfImage FromPng(byte[] data)
    {
        // PNG decoding happens eagerly, so format errors surface in FromBytes rather than when the
        // document is written.
        var png = PngDecoder.Decode(data);
        return new PdfImage(png.Width, png.Height, doc =>
        {
            // Palette images keep their packed indices at the source bit depth. The Indexed color
            // space takes the highest index, for example 15 for a 48-byte palette, and the RGB
            // triplets as a binary string.
            if (png.Palette != null)
            {
                var stream = NewImageStream(png.Width, png.Height, png.BitDepth);
                var lookup = new PdfString(png.Palette, true);
                stream[PdfName.ColorSpace] = new PdfArray(
                    PdfName.Get("Indexed"), PdfName.DeviceRGB,
                    new PdfNumber(png.Palette.Length / 3 - 1), lookup);
                stream.SetBytes(png.Pixels, true);
                // Unlike CreateRawImage, this path adds the mask whenever PngDecoder supplied
                // alpha, even if every value is opaque.
                if (png.Alpha != null) stream[PdfName.SMask] = doc.AddObject(CreateSoftMask(png.Width, png.Height, png.Alpha));
                return stream;
            }
            return CreateRawImage(doc, png.Width, png.Height, png.Pixels, png.Components, png.BitDepth, png.Alpha);
        });
    }

    /// <summary>
    /// The component count selects the color space; any value other than 1 or 4 is treated as RGB.
    /// </summary>
    private static PdfStream CreateRawImage(PdfDocument doc, int width, int height, byte[] pixels,
        int components, int bitDepth, byte[]? alpha)
    {
        var stream = NewImageStream(width, height, bitDepth);
        stream[PdfName.ColorSpace] = components switch
        {
            1 => PdfName.DeviceGray,
            4 => PdfName.DeviceCMYK,
            _ => PdfName.DeviceRGB,
        };
        stream.SetBytes(pixels, true);
        // An alpha plane that is all 255 adds nothing, so no SMask is written; otherwise the mask
        // becomes its own indirect object referenced by the image.
        if (alpha != null && alpha.Any(a => a != 255))
            stream[PdfName.SMask] = doc.AddObject(CreateSoftMask(width, height, alpha));
        return stream;
    }

    private static PdfStream CreateSoftMask(int width, int height, byte[] alpha)
    {
        // Soft masks are 8-bit gray with one byte per pixel, so the alpha array is expected to
        // hold width*height bytes.
        var stream = NewImageStream(width, height, 8);
        stream[PdfName.ColorSpace] = PdfName.DeviceGray;
        stream.SetBytes(alpha, true);
        return stream;
    }

    /// <summary>
    /// Provides the shared dictionary skeleton for both images and masks; callers add the color
    /// space, the data and any filter.
    /// </summary>
    private static PdfStream NewImageStream(int width, int height, int bitsPerComponent)
    {
        var stream = new PdfStream
        {
            [PdfName.Type] = PdfName.XObject,
            [PdfName.Subtype] = PdfName.Image,
        };
        stream.Set(PdfName.Get("Width"), width);
        stream.Set(PdfName.Get("Height"), height);
        stream.Set(PdfName.BitsPerComponent, bitsPerComponent);
        return stream;
    }
}

/// <summary>Decoded image metadata extracted from a JPEG file header.</summary>
internal sealed record JpegInfo(int Width, int Height, int Components, int BitsPerComponent, bool AdobeInverted)
{
    /// <summary>
    /// Scans marker segments from just after the start marker, skipping fill bytes and markers that
    /// carry no length. It records an Adobe APP14 segment and returns the first frame header it
    /// finds. Reaching the scan first, or running out of data, throws.
    /// </summary>
    public static JpegInfo Parse(byte[] d)
    {
        int pos = 2;
        bool adobeInverted = false;
        while (pos + 4 <= d.Length)
        {
            if (d[pos] != 0xFF) { pos++; continue; }
            byte marker = d[pos + 1];
            if (marker == 0xFF) { pos++; continue; } // fill bytes
            if (marker is 0xD0 or 0xD1 or 0xD2 or 0xD3 or 0xD4 or 0xD5 or 0xD6 or 0xD7 or 0xD8 or 0x01)
            {
                pos += 2; continue;
            }
            // The segment length is big-endian and counts its own two bytes, hence the 2 + length
            // step below.
            int length = (d[pos + 2] << 8) | d[pos + 3];
            if (marker == 0xEE && length >= 12 && pos + 9 <= d.Length
                && d[pos + 4] == 'A' && d[pos + 5] == 'd' && d[pos + 6] == 'o' && d[pos + 7] == 'b' && d[pos + 8] == 'e')
                adobeInverted = true;
            // SOF markers except DHT(C4), JPG(C8), DAC(CC)
            if (marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC) && pos + 9 < d.Length)
            {
                // After the length, a frame header holds the precision, then height, width and
                // component count.
                int bits = d[pos + 4];
                int height = (d[pos + 5] << 8) | d[pos + 6];
                int width = (d[pos + 7] << 8) | d[pos + 8];
                int components = d[pos + 9];
                return new JpegInfo(width, height, components, bits, adobeInverted);
            }
            if (marker == 0xDA) break; // start of scan without SOF header
            pos += 2 + length;
        }
        throw new PdfException("Invalid JPEG: no frame header found.");
    }
}

/// <summary>Decoded PNG pixel data.</summary>
internal sealed class PngImage
{
    public int Width;
    public int Height;
    public int BitDepth;
    /// <summary>
    /// When Palette is set, Pixels holds palette indices at BitDepth bits and FromPng takes the
    /// Indexed path.
    /// </summary>
    public int Components;
    public byte[] Pixels = Array.Empty<byte>();
    /// <summary>
    /// Alpha is written as an 8-bit gray soft mask, one byte per pixel.
    /// </summary>
    public byte[]? Alpha;
    public byte[]? Palette; // RGB triplets
}
