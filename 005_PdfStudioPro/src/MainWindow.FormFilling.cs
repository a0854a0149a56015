using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

/// <summary>Filling form fields on the page: the entry over a widget, its value and the field's removal.</summary>
public partial class MainWindow
{
    /// <summary>The page tiles and password of the document a field edit started in; a document
    /// opened meanwhile has its own tiles, which the refresh leaves alone.</summary>
    private sealed record ThumbnailTargets(PageTile[] Tiles, string? Password);

    /// <summary>Set by ApplyWidgetEntryAsync once the value is in a new revision.</summary>
    private bool savedValue;

    /// <summary>
    /// Opens the entry over a text or list field. A checkbox or radio button is switched at once,
    /// without an entry.
    /// </summary>
    private async Task ShowFieldEditor(ProfessionalPdf.Widget widget)
    {
        if (!CanEdit || operation is not null) return;
        // An open entry is applied first; a failed apply keeps it open.
        if (WidgetEntryOpen && !await ApplyWidgetEntry()) return;
        if (DraftInProgress || !CanEdit || Current is not { } source) return;
        // After a value was written the page holds newer widget records than the hotspots.
        widget = activeWidgets.FirstOrDefault(item => item.AnnotationIndex == widget.AnnotationIndex) ?? widget;
        if (widget.Field.ReadOnly) { Status.Text = UiText.Get("Il campo è di sola lettura."); return; }
        int page = PageIndex;
        if (widget.OnState is { } on)
        {
            // A checkbox turns off when it is on; a radio button only turns on.
            string value = widget.IsCheckbox && widget.Field.Value == on ? "Off" : on;
            if (value != widget.Field.Value) await ApplyWidgetValue(source, page, widget, value);
            return;
        }
        Control editor;
        if (widget.Field.Options is { Length: > 0 } options)
            editor = new ComboBox { ItemsSource = options, SelectedItem = widget.Field.Value };
        else
            editor = new TextBox
            {
                Text = widget.Field.Value ?? "", MaxLength = widget.Field.MaxLength, AcceptsReturn = widget.Field.Multiline,
                TextWrapping = widget.Field.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                VerticalContentAlignment = widget.Field.Multiline ? VerticalAlignment.Top : VerticalAlignment.Center
            };
        editor.Padding = new Thickness(2, 0, 2, 0);
        editor.BorderBrush = (Brush)FindResource("Accent");
        editor.Background = Brushes.White;
        System.Windows.Automation.AutomationProperties.SetName(editor, widget.Field.Label ?? widget.Field.Name);
        widgetEntry = new WidgetEntry(source, page, widget, editor);
        DraftLayer.Children.Add(editor);
        PositionWidgetEntry();
        UpdateControls();
        editor.Focus();
        if (editor is TextBox box) box.SelectAll();
        Status.Text = UiText.Get(widget.Field.Multiline
            ? "Scrivi il valore. Ctrl+Invio conferma, Tab passa al campo successivo, Esc annulla."
            : "Scrivi il valore. Invio conferma, Tab passa al campo successivo, Esc annulla.");
    }

    /// <summary>Writes the value of the open entry. False when it could not be written; the entry
    /// then stays open.</summary>
    private async Task<bool> ApplyWidgetEntry()
    {
        if (widgetEntry is not { } entry) return true;
        string? value = entry.Editor switch
        {
            TextBox box => box.Text,
            ComboBox list => list.SelectedItem as string ?? entry.Widget.Field.Value,
            _ => entry.Widget.Field.Value
        };
        // An unchanged value closes the entry without touching the file.
        if (value == entry.Widget.Field.Value || value is null)
        {
            CloseWidgetEntry();
            UpdateControls();
            Status.Text = UiText.Get("Campo invariato.");
            return true;
        }
        return await ApplyWidgetValue(entry.Source, entry.Page, entry.Widget, value);
    }

    private async Task<bool> ApplyWidgetValue(Revision source, int page, ProfessionalPdf.Widget widget, string value)
    {
        // The value is drawn into the page bitmap shown, so it needs the writable preview of the
        // same revision.
        if (image?.Bitmap is not WriteableBitmap preview || operation is not null || Current != source || !CanEdit) return false;
        ProfessionalPdf.Widget[] previous = [.. activeWidgets.Where(item => item.Field.Name == widget.Field.Name)];
        var targets = new ThumbnailTargets(tiles, password);
        savedValue = false;
        await Run(UiText.Get("Compilazione del campo…"), cancellation => ApplyWidgetEntryAsync(source, page, preview, widget,
            previous, value, preview.PixelWidth, preview.PixelHeight, targets, cancellation));
        // On failure the focus goes back to the entry so the value can be corrected.
        if (!savedValue) widgetEntry?.Editor.Focus();
        return savedValue;
    }

    /// <summary>A click outside the entry applies it; a click on another field then opens that one.</summary>
    private async Task CompleteWidgetClick(Point point)
    {
        var current = widgetEntry?.Widget.AnnotationIndex;
        if (!await ApplyWidgetEntry()) return;
        var next = activeWidgets.LastOrDefault(item => item.Bounds.Contains(point) && item.AnnotationIndex != current);
        if (next is not null) await ShowFieldEditor(next);
    }

    /// <summary>
    /// Keys while the entry is open: Esc closes it unchanged, Enter (Ctrl+Enter in a multi-line
    /// field) applies it, Tab and Shift+Tab apply it and move to the next or previous field. Other
    /// keys are left to the entry.
    /// </summary>
    private async void OnWidgetEntryKey(KeyEventArgs e)
    {
        if (widgetEntry is not { } entry) return;
        if (operation is not null) { e.Handled = true; return; }
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                CloseWidgetEntry();
                UpdateControls();
                Viewport.Focus();
                Status.Text = UiText.Get("Compilazione annullata.");
                break;
            case Key.Enter when entry.Editor is ComboBox { IsDropDownOpen: true }:
                break;
            case Key.Enter when !entry.Widget.Field.Multiline || Keyboard.Modifiers == ModifierKeys.Control:
                e.Handled = true;
                await ApplyWidgetEntry();
                break;
            case Key.Tab:
                e.Handled = true;
                // Only fields that open an entry take part; checkboxes would switch on arrival.
                var order = activeWidgets.Where(item => !item.Field.ReadOnly && item.OnState is null).ToArray();
                int position = Array.FindIndex(order, item => item.AnnotationIndex == entry.Widget.AnnotationIndex);
                var next = order.Length == 0 ? null
                    : order[((position < 0 ? 0 : position) + (Keyboard.Modifiers == ModifierKeys.Shift ? order.Length - 1 : 1)) % order.Length];
                if (await ApplyWidgetEntry() && next is not null) await ShowFieldEditor(next);
                break;
        }
    }

    /// <summary>True for an element of the open entry, including the drop-down of a list.</summary>
    private bool InsideWidgetEntry(DependencyObject? source) =>
        widgetEntry is { } entry && (entry.Editor is ComboBox { IsDropDownOpen: true } || IsWithin(source, entry.Editor));

    /// <summary>Lays the entry over its widget at the current size of the sheet.</summary>
    private void PositionWidgetEntry()
    {
        if (widgetEntry is not { } entry || !double.IsFinite(Sheet.Width) || Sheet.Width <= 0) return;
        var bounds = entry.Widget.Bounds;
        entry.Editor.Width = Math.Max(24, bounds.Width * Sheet.Width);
        entry.Editor.Height = Math.Max(16, bounds.Height * Sheet.Height);
        // A single line follows the widget's height; a multi-line field keeps a readable size.
        entry.Editor.FontSize = entry.Widget.Field.Multiline ? 12 : Math.Clamp(entry.Editor.Height * .62, 8, 24);
        Canvas.SetLeft(entry.Editor, bounds.Left * Sheet.Width);
        Canvas.SetTop(entry.Editor, bounds.Top * Sheet.Height);
    }

    private void CloseWidgetEntry()
    {
        if (widgetEntry is not { } entry) return;
        DraftLayer.Children.Remove(entry.Editor);
        widgetEntry = null;
    }

    /// <summary>Removes the field that owns the widget, with all its widgets, after a confirmation.</summary>
    private async Task DeleteField(ProfessionalPdf.Widget widget)
    {
        if (!PagesEditable || Current is not { } source) return;
        if (MessageBox.Show(this, UiText.Format($"Eliminare il campo «{widget.Field.Name}» dal modulo?"), UiText.Get("Elimina campo"),
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        int page = PageIndex;
        await Edit(UiText.Get("Campo eliminato."), page, output => ProfessionalPdf.Modify(source.Path, output, document =>
        {
            // The widget is found again by its annotation index, as SetWidgetValue does.
            var annotation = document.GetPage(page + 1).Annotations[widget.AnnotationIndex];
            var form = document.GetForm();
            var field = form?.Fields.FirstOrDefault(candidate =>
                candidate.Widgets.Any(item => ReferenceEquals(item.Dictionary, annotation.Dictionary)))
                ?? throw new InvalidOperationException(UiText.Get("Il campo non è più disponibile."));
            form!.RemoveField(field);
        }), selection: source.Selection);
    }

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
