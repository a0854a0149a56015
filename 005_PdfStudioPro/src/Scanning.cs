using System.IO;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

/// <summary>
/// A scanner the user can pick; shown by its name.
/// </summary>
internal sealed record ScanDevice(string Id, string Name, TwainScanner.Device? Twain = null)
{
    public override string ToString() => Name;
}

/// <summary>
/// The sources and resolutions the chosen scanner offers.
/// </summary>
internal sealed record ScanOptions(ScanSource[] Sources, int[] Resolutions);

internal sealed record ScanPage(string Path, int DpiX, int DpiY,
    Straightening Adjustment = default)
{
    /// <summary>
    /// Decodes at full size by default; a positive width decodes the image
    /// narrower.
    /// </summary>
    internal static BitmapSource Load(string path, int width = 0)
    {
        using var stream = File.OpenRead(path);
        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = stream;
        // OnLoad reads the whole stream during EndInit, so the image stays usable after the using
        // block closes the file and the file is not held open.
        image.CacheOption = BitmapCacheOption.OnLoad;
        if (width > 0)
        {
            // Only the width is set, so the height scales to keep the aspect ratio.
            image.DecodePixelWidth = width;
        }
        image.EndInit();
        // Freezing makes the bitmap read-only so it can be passed to other threads.
        image.Freeze();
        return image;
    }
}
