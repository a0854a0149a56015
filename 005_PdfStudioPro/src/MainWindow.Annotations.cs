using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

/// <summary>Review on the page: opening a note and placing a saved stamp.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Shows a note. Where the document may be changed the text can be edited, and a changed text
    /// is handed to save with the path of the revision shown, which may be newer than the one the
    /// note was read from (a field filled meanwhile). Nothing opens while an operation runs or once
    /// another document is shown.
    /// </summary>
    private static void ShowNoteEditor(MainWindow owner, ref CancellationTokenSource? running, string path, bool locked,
        int page, Rect bounds, string title, string text, Func<string, string, Task> save)
    {
        if (running is not null || !owner.ShowsRevision(path)) return;
        string heading = string.IsNullOrWhiteSpace(title) ? "Nota" : title;
        if (locked || !owner.CanEdit)
        {
            new StudioDialog(owner, heading, UiText.Format($"Nota a pagina {page + 1}"), details: text, cancel: "Chiudi").ShowDialog();
            return;
        }
        var editor = new TextBox
        {
            Text = text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MaxHeight = 260,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(4, 3, 4, 3)
        };
        var dialog = new StudioDialog(owner, heading, UiText.Format($"Nota a pagina {page + 1}"), primary: "Salva nota", content: editor,
            validate: _ => string.IsNullOrWhiteSpace(editor.Text) ? "Scrivi il testo della nota." : null);
        // The document may have changed or a task started while the dialog was open.
        if (dialog.ShowDialog() != true || running is not null || !owner.ShowsRevision(path)) return;
        string value = editor.Text.Trim();
        if (value != text) _ = save(owner.Current!.Path, value);
    }

    /// <summary>True while the path is a revision in the history of the document shown.</summary>
    private bool ShowsRevision(string path) => Current is not null && history.Any(revision => revision.Path == path);

    /// <summary>Readies a saved stamp for placement: the next click on the page puts it there at its
    /// stored size and angle.</summary>
    private async void InsertPersonalStamp(PersonalStamp stamp)
    {
        if (!PagesEditable) return;
        await Run(UiText.Get("Lettura del timbro…"), _ =>
        {
            // OnLoad decodes the whole image before the stream is disposed, and Freeze lets the
            // draft use the frame on any thread.
            using var stream = new MemoryStream(stamp.Png);
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            frame.Freeze();
            ResetPlacement();
            pendingImage = frame;
            pendingStamp = stamp;
            Preview.Cursor = Cursors.Cross;
            Status.Text = UiText.Get("Fai clic nella pagina per posizionare il timbro.");
            return Task.CompletedTask;
        });
    }
}
