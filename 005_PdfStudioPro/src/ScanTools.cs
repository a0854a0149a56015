using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

/// <summary>
/// A rotation in degrees, clockwise as seen on screen. Expand grows the sheet to hold the rotated
/// page; otherwise the content is reduced so its edges stay on the sheet.
/// </summary>
internal readonly record struct Straightening(double Angle, bool Expand = false)
{
    /// <summary>Sheet size and content scale for a page of the given size.</summary>
    internal (double Width, double Height, double Scale) Fit(double width, double height)
    {
        double radians = Angle * Math.PI / 180, cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
        // The bounds of the rotated page: 1000×1400 at 5° needs about 1118×1482.
        double outerWidth = width * cos + height * sin, outerHeight = width * sin + height * cos;
        return Expand ? (outerWidth, outerHeight, 1) : (width, height, Math.Min(width / outerWidth, height / outerHeight));
    }
}

/// <summary>The page shown by the straighten dialog, with what detection found on it.</summary>
internal sealed record StraightenPreview(BitmapSource Bitmap, ScanCorrection Detected);

/// <summary>
/// Brightness, contrast and saturation, each from -100 to 100; zero leaves that property as it is.
/// </summary>
internal readonly record struct ScanTone(double Brightness, double Contrast, double Saturation)
{
    internal BitmapSource Apply(BitmapSource image, CancellationToken cancellation)
    {
        var source = new FormatConvertedBitmap(image, PixelFormats.Bgr32, null, 0);
        int width = source.PixelWidth, height = source.PixelHeight, stride = width * 4;
        byte[] pixels = new byte[stride * height];
        source.CopyPixels(pixels, stride, 0);
        // Contrast scales around mid grey, up to 3× at +100 and down to flat grey at -100;
        // brightness then shifts by up to half the range.
        double gain = Contrast >= 0 ? 1 + Contrast / 50 : 1 + Contrast / 100, shift = Brightness * 1.275;
        byte[] tones = new byte[256];
        for (int value = 0; value < 256; value++)
            tones[value] = (byte)Math.Clamp((int)Math.Round((value - 127.5) * gain + 127.5 + shift), 0, 255);
        // Saturation moves each colour away from (or towards) its grey, from grey at -100 to twice
        // the difference at +100.
        double colour = 1 + Saturation / 100;
        for (int row = 0; row < height; row++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (int offset = row * stride, end = offset + stride; offset < end; offset += 4)
            {
                if (colour != 1)
                {
                    double gray = 0.114 * pixels[offset] + 0.587 * pixels[offset + 1] + 0.299 * pixels[offset + 2];
                    for (int channel = 0; channel < 3; channel++)
                        pixels[offset + channel] = (byte)Math.Clamp((int)Math.Round(gray + (pixels[offset + channel] - gray) * colour), 0, 255);
                }
                for (int channel = 0; channel < 3; channel++)
                    pixels[offset + channel] = tones[pixels[offset + channel]];
            }
        }
        var result = BitmapSource.Create(width, height, image.DpiX, image.DpiY, PixelFormats.Bgr32, null, pixels, stride);
        // Frozen so the worker thread that made it can hand it to the UI.
        result.Freeze();
        return result;
    }
}

/// <summary>The OCR quality setting, kept for the user with the app's local data.</summary>
internal static class OcrPreferences
{
    private static readonly string Setting = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RG-Tech", "PdfStudioPro", "ocr-quality");

    /// <summary>Automatic until another quality is saved.</summary>
    internal static OcrQuality Current =>
        File.Exists(Setting) && Enum.TryParse(File.ReadAllText(Setting).Trim(), out OcrQuality quality) && Enum.IsDefined(quality)
            ? quality
            : OcrQuality.Automatic;

    internal static string Label(OcrQuality quality) => UiText.Get(quality switch
    {
        OcrQuality.Small => "Rapida (Small)",
        OcrQuality.Medium => "Massima (Medium)",
        _ => "Automatica"
    });

    internal static void Save(OcrQuality quality)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Setting)!);
        File.WriteAllText(Setting, quality.ToString());
    }
}

internal sealed partial class ScanWindow
{
    /// <summary>Pairs the fronts of a two-pass scan with their backs.</summary>
    private static class ManualDuplex
    {
        /// <summary>
        /// Front 1, back 1, front 2, back 2, …; reversed takes the backs from the last one, as a
        /// turned-over stack delivers them.
        /// </summary>
        internal static IEnumerable<PreviewPage> Interleave(IReadOnlyList<PreviewPage> fronts, IReadOnlyList<PreviewPage> backs, bool reversed)
        {
            for (int i = 0; i < fronts.Count; i++)
            {
                yield return fronts[i];
                yield return backs[reversed ? backs.Count - 1 - i : i];
            }
        }
    }
}
