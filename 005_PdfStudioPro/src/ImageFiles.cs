using System.Windows.Media.Imaging;

namespace PdfStudioPro;

/// <summary>Image files read and written through WIC: PNG, JPEG, BMP, TIFF, GIF.</summary>
internal static class ImageFiles
{
    /// <summary>The first frame of each file, decoded at once and frozen, so it can cross threads and the file is not held open.</summary>
    internal static BitmapSource[] Load(string[] paths) => [.. paths.Select(path =>
    {
        using var stream = File.OpenRead(path);
        BitmapSource frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    })];

    internal static byte[] EncodePng(BitmapSource bitmap)
    {
        using var memory = new MemoryStream();
        Save(bitmap, new PngBitmapEncoder(), memory);
        return memory.ToArray();
    }

    internal static void Write(BitmapSource bitmap, BitmapEncoder encoder, string path)
    {
        using var file = File.Create(path);
        Save(bitmap, encoder, file);
    }

    private static void Save(BitmapSource bitmap, BitmapEncoder encoder, Stream stream)
    {
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(stream);
    }
}
