using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

/// <summary>Filling form fields on the page: the entry over a widget, its value and the field's removal.</summary>
public partial class MainWindow
{
    /// <summary>The page tiles and password of the document a field edit started in; a document
    /// opened meanwhile has its own tiles, which the refresh leaves alone.</summary>
    private sealed record ThumbnailTargets(PageTile[] Tiles, string? Password);

    /// <summary>Renders again the thumbnails of the pages a field value shows on.</summary>
    private async void RefreshWidgetThumbnails(string path, ThumbnailTargets targets, int[] pages)
    {
        int[] wanted = pages.Where(page => page >= 0 && page < targets.Tiles.Length).ToArray();
        if (wanted.Length == 0) return;
        try
        {
            var rendered = await Task.Run(() => PdfEngine.RenderThumbnails(path, targets.Password, wanted, CancellationToken.None));
            if (closed) return;
            for (int position = 0; position < wanted.Length; position++)
                if (rendered[position] is { } thumbnail) targets.Tiles[wanted[position]].SetThumbnail(thumbnail);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
    }
}
