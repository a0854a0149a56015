/*
 * Routes window key presses to commands, and lets the user edit an XFA form field or choose the
 * OCR quality. OnKey checks states in a fixed order. F1 always opens the guide. Next, an open
 * widget entry, field draft, image draft or plain draft takes the key. Only after that do the
 * global shortcuts run. The shared operation field gates nearly everything: while it is non-null,
 * drafts ignore Escape and Ctrl+Enter and global shortcuts are skipped. Both async methods also
 * return early when an operation is already running.
 */
using CydeVan;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace PdfStudioPro;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each draft branch returns, so while a draft is open, any key other than its Escape or
    /// Ctrl+Enter is left unhandled.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F1)
        {
            ShowGuide(sender, e);
            e.Handled = true;
            return;
        }
        if (WidgetEntryOpen)
        {
            OnWidgetEntryKey(e);
            return;
        }
        if (FormDraftOpen)
        {
            if (e.Key == Key.Escape && operation == null) { CancelFieldDraft(sender, e); e.Handled = true; }
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control && operation == null) { ApplyFieldDraft(sender, e); e.Handled = true; }
            return;
        }
        if (ImageDraftOpen)
        {
            if (e.Key == Key.Escape && operation == null) { CancelImage(sender, e); e.Handled = true; }
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control && operation == null) { ApplyImage(sender, e); e.Handled = true; }
            return;
        }
        if (DraftOpen)
        {
            if (e.Key == Key.Escape && operation == null) { CancelDraft(sender, e); e.Handled = true; }
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control && operation == null) { ApplyDraft(sender, e); e.Handled = true; }
            return;
        }
        // Escape cancels placement even while an operation runs, because this check comes before
        // the operation gate.
        if (e.Key == Key.Escape && PageToolActive) { ResetPlacement(); Status.Text = UiText.Get("Posizionamento annullato."); e.Handled = true; return; }
        if (operation != null) return;
        if (e.Key == Key.Escape && SearchStrip.Visibility == Visibility.Visible) { CloseSearch(sender, e); e.Handled = true; }
        else if (Pages.IsKeyboardFocusWithin && e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None) { DeletePage(sender, e); e.Handled = true; }
        else if (e.Key == Key.S && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) { SaveAs(sender, e); e.Handled = true; }
        else if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            switch (e.Key)
            {
                case Key.O: Open(sender, e); e.Handled = true; break;
                case Key.S: Save(sender, e); e.Handled = true; break;
                // Ctrl+F searches the structured XML view when the active tab has one, and
                // otherwise opens the page search strip.
                case Key.F: if (activeTab?.Structured?.Xml != null) FindInStructured(); else OpenSearch(sender, e); e.Handled = true; break;
                case Key.P: if (PrintButton.IsEnabled) { Print(sender, e); e.Handled = true; } break;
                case Key.V: if (Pages.IsKeyboardFocusWithin) { PastePages(sender, e); e.Handled = true; } break;
                // Copy prefers selected pages. Otherwise it copies reading-view text, but it
                // leaves Ctrl+C to a focused TextBox so normal text copy still works.
                case Key.C:
                    if (Pages.IsKeyboardFocusWithin) { CopyPages(sender, e); e.Handled = true; }
                    else if (HasReadingSelection && Keyboard.FocusedElement is not TextBox) { CopyReadingText(sender, e); e.Handled = true; }
                    break;
                case Key.A: if (Pages.IsKeyboardFocusWithin) { Pages.SelectAll(); e.Handled = true; } break;
                // Undo and redo also leave the key to a focused TextBox.
                case Key.Z: if (Keyboard.FocusedElement is not TextBox) { Undo(sender, e); e.Handled = true; } break;
                case Key.Y: if (Keyboard.FocusedElement is not TextBox) { Redo(sender, e); e.Handled = true; } break;
            }
        }
    }

    private async Task EditXfaField(Point location)
    {
        var source = Current;
        // Only unprotected, unsigned XFA documents can be edited, and only with an edit license
        // and no running operation.
        if (source?.Info is not { Xfa: true, Protected: false, Signatures: 0 } || !license.CanEdit || operation != null) return;
        int page = PageIndex;
        (int Type, string Value) field = (-1, "");
        await Run(UiText.Get("Lettura del campo XFA…"), async _ => field = await ReadXfaFieldAsync(source, page, location));
        // Only types 6, 9, 13 and 15 are accepted. Types 6 and 15 ask for a new value, while 9 and
        // 13 are written with null text.
        if (field.Type is not (6 or 9 or 13 or 15)) { Status.Text = UiText.Get("Fai clic su un campo di testo, una casella di spunta o un pulsante XFA."); return; }
        string text = null;
        if (field.Type is 6 or 15)
        {
            var input = new StudioDialog(this, UiText.Get("Campo XFA"), UiText.Get("Modifica il valore del campo selezionato."), [new("Valore", field.Value)]);
            if (input.ShowDialog() != true) return;
            text = input.Values[0];
        }
        // The write uses the page captured before the awaits and the clicked location, not
        // whatever page is shown now.
        await Edit(UiText.Get("Campo XFA aggiornato."), page, edit => WriteXfaField(source, edit, page, location, text));
    }

    private async void ConfigureOcr(object sender, RoutedEventArgs e)
    {
        if (operation != null || DraftInProgress) return;
        var choices = new[] { "Automatica", "Rapida (Small)", "Massima (Medium)" };
        var dialog = new StudioDialog(this, "Qualità OCR", UiText.Format($"Impostazione attuale: {OcrPreferences.Label(OcrPreferences.Current)}."), null, false, choices, null, -1,
            null, null, ["Usa Small e riprova con Medium sulle letture incerte.", "Riduce l’attesa su scansioni nitide.", "Usa Medium per ogni lettura. Adatta alle scansioni difficili."]);
        if (dialog.ShowDialog() != true) return;
        // The index is cast straight to OcrQuality, so the order of the choices array must match
        // the enum's numeric values. An unmatched answer gives -1, and nothing is saved.
        int index = Array.IndexOf(choices, dialog.Values[0]);
        if (index >= 0) await Run(UiText.Get("Salvataggio delle impostazioni…"), async _ =>
        {
            var chosen = (OcrQuality)index;
            // The preferences are saved on a thread-pool task, off the calling thread.
            await Task.Run(() => OcrPreferences.Save(chosen));
            Status.Text = UiText.Format($"Qualità OCR: {OcrPreferences.Label(chosen)}.");
        });
    }
}
