/*
 * Splits the open document into several PDFs at the selected pages after the user confirms, and
 * declares interop structures and view enums used by the window.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PdfStudioPro;

public partial class MainWindow : Window
{
    async void SplitPages(object sender, RoutedEventArgs e)
    {
        if (!PagesEditable || Current is not { } document) return;
        // Page 0 is dropped because a split before the first page would produce an empty leading
        // file.
        int[] pages = SelectedPages().Where(page => page > 0).ToArray();
        if (pages.Length == 0) return;
        // With Count 10 and pages 3 and 7, starts is 0,3,7,10, giving pagine-001-003,
        // pagine-004-007 and pagine-008-010; a one-page range such as 9 to 10 is named pagina-010.
        int[] starts = new[] { 0 }.Concat(pages).Concat(new[] { Count }).ToArray();
        var ranges = starts.Zip(starts.Skip(1), (start, end) => (Enumerable.Range(start, end - start).ToArray(),
            end - start == 1 ? $"pagina-{end:D3}" : $"pagine-{start + 1:D3}-{end:D3}")).ToArray();
        string message = pages.Length == 1 ? UiText.Format($"Inizia un nuovo PDF prima della pagina {pages[0] + 1}.")
            : UiText.Format($"Inizia un nuovo PDF prima delle pagine {PageLabel(pages)}.");
        var choice = new StudioDialog(this, UiText.Get("Dividi PDF"), message + " " + UiText.Format($"Verranno creati {ranges.Length} file."),
            cancel: "Annulla");
        if (choice.ShowDialog() == true) await ExportPageGroups(document.Path, ranges);
    }

    /// <summary>
    /// Fields follow the order of the Win32 MONITORINFO structure: size, monitor bounds, work area,
    /// flags.
    /// </summary>
    struct MonitorInfo
    {
        public int Size;
        public ScreenRect Bounds;
        public ScreenRect WorkArea;
        public int Flags;
    }

    struct ScreenRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    enum StructuredMode
    {
        Source,
        Tree,
        Official,
        Compact
    }

    enum ViewPosition
    {
        Top,
        Center,
        Bottom
    }
}
