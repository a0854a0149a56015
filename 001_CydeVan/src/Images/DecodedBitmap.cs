namespace CydeVan.Images;

/// <summary>
/// Pixel data decoded from a PDF image: interleaved 8-bit RGB (alpha optionally delivered as a
/// separate 8-bit grayscale plane), row-major, top-down.
/// </summary>
internal sealed record DecodedBitmap(int Width, int Height, byte[] Rgb, byte[]? Alpha);
