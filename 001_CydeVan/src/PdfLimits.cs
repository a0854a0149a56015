namespace CydeVan;

/// <summary>
/// Resource limits applied while decoding untrusted documents (stream sizes, image dimensions, filter
/// chains, CMap sizes). <see cref="Current"/> is the set in force.
/// </summary>
public sealed class PdfLimits
{
    /// <summary>The limits in force; replace to tighten or widen them.</summary>
    public static PdfLimits Current { get; set; } = new();

    /// <summary>Largest number of bytes one stream (or image buffer) may decode to.</summary>
    public long MaxDecodedStreamSize { get; init; } = 512L * 1024 * 1024;

    /// <summary>Largest number of pixels of one image.</summary>
    public long MaxImagePixels { get; init; } = 256L * 1024 * 1024;

    public int MaxFiltersPerStream { get; init; } = 16;

    public int MaxCMapEntries { get; init; } = 1 << 20;

    /// <summary>Throws when decoded data of <paramref name="size"/> bytes would exceed the limit.</summary>
    public void CheckDecodedSize(long size)
    {
        if (size > MaxDecodedStreamSize)
            throw new PdfException($"Decoded data larger than {MaxDecodedStreamSize} bytes (PdfLimits.MaxDecodedStreamSize).");
    }

    /// <summary>Throws when an image of the given size is negative or has more pixels than allowed.</summary>
    public void CheckImage(int width, int height)
    {
        if (width < 0 || height < 0 || (long)width * height > MaxImagePixels)
            throw new PdfException($"Image of {width} x {height} pixels exceeds the limit of {MaxImagePixels} pixels (PdfLimits.MaxImagePixels).");
    }
}
