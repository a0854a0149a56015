/*
 * Handles the side views and the inline text editor of the main window, alongside the PDF page
 * preview. For P7M envelopes and invoice views it describes signature checks, saves or prints the
 * content, and searches it, using the WebView2 invoice view when it is ready and the plain XML
 * text box otherwise. Tab reordering runs in three steps: mouse-down records a start point,
 * mouse-move starts a drag once the system threshold is passed, and drop moves the tab in the
 * shared documents collection. Inline editing builds a WPF FlowDocument from a PDF text style
 * scaled by draftScale, and ReadInlineParagraphs turns it back into unscaled paragraphs.
 */
using CydeVan;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using static PdfStudioPro.PdfEngine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Ink;
namespace PdfStudioPro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a five-line summary: layer and signer, issuer (empty line if none), integrity,
        /// certificate trust and revocation. Integrity is tri-state: true verified, false not
        /// confirmed, null not checkable. Trust ignores the three revocation-related chain flags,
        /// so a chain whose only problem is an unknown revocation status still reads as trusted;
        /// revocation is reported on its own line. With no signer name both the certificate and
        /// revocation lines report unavailable.
        /// </summary>
        private static string DescribeSignature(SignedEnvelope.SignatureCheck result) => string.Join("\n",
            $"{UiText.Get("Busta")} {result.Layer} · {result.Name ?? UiText.Get("Firmatario non disponibile")}",
            result.Issuer ?? "",
            UiText.Get(result.Integrity is true ? "Integrità: verificata" : result.Integrity is false ? "Integrità: non confermata" : "Integrità: non verificabile"),
            UiText.Get(result.Name is null ? "Certificato: non disponibile" : (result.Status & ~(X509ChainStatusFlags.Revoked | X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) == 0 ? "Certificato: catena attendibile nell’archivio Windows" : "Certificato: attendibilità locale non confermata"),
            UiText.Get(result.Status.HasFlag(X509ChainStatusFlags.Revoked) ? "Revoca: certificato revocato" : result.Name is not null && (result.Status & (X509ChainStatusFlags.Revoked | X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) == 0 ? "Revoca: nessuna revoca rilevata dal controllo locale" : "Revoca: stato non disponibile offline"));

        /// <summary>
        /// Writes the raw envelope content to a file chosen by the user; it does nothing while
        /// another operation is running or when the tab has no envelope.
        /// </summary>
        private async void ExtractEnvelope(object sender, RoutedEventArgs _)
        {
            if (activeTab?.Structured?.Envelope is not { } item || operation is not null)
                return;
            var path = Destination(UiText.Get("Tutti i file (*.*)|*.*"), item.Name);
            if (path is null || !CanWriteStructuredOutput(path))
                return;
            // The write runs on the UI dispatcher inside Run so the status text can be set
            // directly after it.
            await Run(UiText.Get("Estrazione del documento…"), _ => System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                File.WriteAllBytes(path, item.Content);
                Status.Text = UiText.Get("Documento estratto dalla busta P7M.");
            }).Task);
        }

        /// <summary>
        /// Returns false for a path that matches an open tab's path, ignoring case as Windows paths
        /// do, so saving cannot overwrite a document that is still open.
        /// </summary>
        private bool CanWriteStructuredOutput(string path)
        {
            if (!documents.Any(tab => string.Equals(tab.Path, path, StringComparison.OrdinalIgnoreCase)))
                return true;
            MessageBox.Show(this, UiText.Get("Scegli un nome diverso da quello di un documento aperto."), "RG-PdfPro", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// Prints the rendered invoice view to PDF; it needs the WebView2 view to be ready and uses
        /// the envelope's inner name, when there is one, for the suggested file name.
        /// </summary>
        private async void ExportInvoice(object sender, RoutedEventArgs _)
        {
            if (!invoiceReady || invoiceBrowser?.CoreWebView2 is not { } core || activeTab is not { } tab)
                return;
            var name = tab.Structured?.Envelope?.Name ?? tab.Name;
            var path = Destination("PDF (*.pdf)|*.pdf", System.IO.Path.GetFileNameWithoutExtension(name) + ".pdf");
            if (path is null || !CanWriteStructuredOutput(path))
                return;
            await Run(UiText.Get("Preparazione della copia PDF…"), async _ =>
            {
                // WebView2 prints to a staging file in the work folder first; only a successful
                // print is then copied into place through WriteAtomically, so a failed print never
                // touches the destination.
                var stage = work.NewPath(".pdf");
                try
                {
                    if (!await core.PrintToPdfAsync(stage))
                        throw new IOException(UiText.Get("Impossibile creare la copia PDF."));
                    await Task.Run(() => WriteAtomically(path, temp => File.Copy(stage, temp)));
                    Status.Text = UiText.Get("Copia PDF salvata.");
                }
                finally
                {
                    // The staging file is removed on success, failure and cancellation alike.
                    TryDelete(stage);
                }
            });
        }

        /// <summary>
        /// Uses the WebView2 system print dialog when the invoice view is ready; otherwise prints
        /// the XML text as a single flowing paragraph.
        /// </summary>
        private void PrintStructured()
        {
            if (!CanPrintStructured) return;
            if (invoiceReady && invoiceBrowser?.CoreWebView2 is { } core)
            {
                core.ShowPrintUI(CoreWebView2PrintDialogKind.System);
                return;
            }
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true) return;
            // Setting ColumnWidth to the printable width keeps FlowDocument to one column per page
            // instead of splitting the text into columns.
            var document = new FlowDocument(new Paragraph(new Run(StructuredXmlText.Text)))
                { FontFamily = StructuredXmlText.FontFamily, FontSize = 11d, PagePadding = new Thickness(36d), ColumnWidth = dialog.PrintableAreaWidth };
            IDocumentPaginatorSource source = document;
            var paginator = source.DocumentPaginator;
            paginator.PageSize = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
            dialog.PrintDocument(paginator, activeTab.Name);
        }

        /// <summary>
        /// Searches the current structured view for a non-empty query; an empty or cancelled dialog
        /// does nothing.
        /// </summary>
        private async void FindInStructured()
        {
            var dialog = new StudioDialog(this, UiText.Get("Cerca"), UiText.Get("Cerca nella vista corrente."), new[] { (UiText.Get("Cerca"), "") });
            if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.Values[0])) return;
            var query = dialog.Values[0];
            if (invoiceReady && invoiceBrowser?.CoreWebView2 is { } core)
            {
                // WebView2 find can raise NotImplementedException or COMException on runtimes
                // without find support; the user is then pointed to Ctrl+F inside the view.
                try { var options = core.Environment.CreateFindOptions(); options.FindTerm = query; await core.Find.StartAsync(options); Status.Text = UiText.Format($"{core.Find.MatchCount} risultati"); }
                catch (Exception ex) when (ex is NotImplementedException or COMException) { Status.Text = UiText.Get("Usa Ctrl+F nella vista fattura."); }
                return;
            }
            // Searches the XML text from the end of the current selection, ignoring case, so
            // repeated searches move to the next match. Math.Min keeps the start index valid if
            // the selection reaches the end of the text.
            var index = StructuredXmlText.Text.IndexOf(query, Math.Min(StructuredXmlText.SelectionStart + StructuredXmlText.SelectionLength, StructuredXmlText.Text.Length), StringComparison.CurrentCultureIgnoreCase);
            // Wraps around to the start of the text when nothing is found after the selection.
            if (index < 0) index = StructuredXmlText.Text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase);
            if (index < 0) { Status.Text = UiText.Get("Nessuna corrispondenza."); return; }
            StructuredXmlText.Focus();
            StructuredXmlText.Select(index, query.Length);
            StructuredXmlText.ScrollToLine(StructuredXmlText.GetLineIndexFromCharacterIndex(index));
        }

        /// <summary>
        /// Only records the tab and the press point; the drag itself starts in MoveTabDrag. No drag
        /// starts while an operation or a text draft is active.
        /// </summary>
        private void BeginTabDrag(object sender, MouseButtonEventArgs e)
        {
            if (operation is not null || DraftInProgress) return;
            if (sender is not Button { Tag: DocumentTab tab }) return;
            tabDragStart = (tab, e.GetPosition(DocumentTabs));
        }

        private void EndTabClick(object sender, MouseButtonEventArgs e) => tabDragStart = null;

        /// <summary>
        /// Waits until the pointer has moved past the system drag distance on either axis, so a
        /// plain click still selects the tab.
        /// </summary>
        private void MoveTabDrag(object sender, MouseEventArgs e)
        {
            if (tabDragStart is not { } start || e.LeftButton != MouseButtonState.Pressed) { tabDragStart = null; return; }
            var delta = e.GetPosition(DocumentTabs) - start.Start;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            tabDragStart = null; draggedTab = start.Tab;
            // DoDragDrop blocks until the drop ends; the finally block clears draggedTab and hides
            // the marker whether the drop succeeded, was cancelled or threw.
            try { DragDrop.DoDragDrop((Button)sender, new DataObject(TabDragFormat, true), DragDropEffects.Move); }
            finally { draggedTab = null; TabMarker.Visibility = Visibility.Collapsed; }
            e.Handled = true;
        }

        /// <summary>
        /// Returns the gap index before which a dropped tab goes, plus the marker's x position. A
        /// point left of a tab's midpoint picks that tab's index and left edge. Past every tab it
        /// returns documents.Count and the right edge of the last realized tab. Tabs with no
        /// generated container are skipped.
        /// </summary>
        private (int Index, double Left) TabInsertion(Point point)
        {
            var last = 0d;
            for (var i = 0; i < documents.Count; i++)
            {
                if (DocumentTabItems.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement item) continue;
                var left = item.TranslatePoint(new Point(), TabMarkerLayer).X;
                if (point.X < left + item.ActualWidth / 2) return (i, left);
                last = left + item.ActualWidth;
            }
            return (documents.Count, last);
        }

        private void TabDragOver(object sender, DragEventArgs e)
        {
            if (draggedTab is null || !e.Data.GetDataPresent(TabDragFormat)) return;
            var point = e.GetPosition(TabMarkerLayer);
            // Scrolls the tab strip by 20 px when the pointer is within 24 px of either edge, so
            // hidden tabs can be reached while dragging.
            if (point.X < 24d && DocumentTabs.HorizontalOffset > 0d)
                DocumentTabs.ScrollToHorizontalOffset(DocumentTabs.HorizontalOffset - 20d);
            else if (point.X > TabMarkerLayer.ActualWidth - 24d && DocumentTabs.HorizontalOffset < DocumentTabs.ScrollableWidth)
                DocumentTabs.ScrollToHorizontalOffset(DocumentTabs.HorizontalOffset + 20d);
            var insertion = TabInsertion(point);
            // The marker is clamped so it stays inside the marker layer even at the far right gap.
            Canvas.SetLeft(TabMarker, Math.Clamp(insertion.Left, 0d, Math.Max(0d, TabMarkerLayer.ActualWidth - TabMarker.Width)));
            TabMarker.Visibility = Visibility.Visible;
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }

        private void TabDragLeave(object sender, DragEventArgs e)
        {
            var point = e.GetPosition(TabMarkerLayer);
            // DragLeave also fires when the pointer crosses onto child elements, so the marker is
            // hidden only once the pointer is really outside the layer.
            if (!new Rect(TabMarkerLayer.RenderSize).Contains(point)) TabMarker.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Converts a gap index into a target index for ObservableCollection.Move, which removes
        /// the item before inserting it. Gaps after the source shift down by one: from 1 to gap 4
        /// gives Move(1, 3). Gaps from and from + 1 both give from, meaning no move.
        /// </summary>
        internal static int TabDestination(int from, int gap) => gap > from ? gap - 1 : gap;

        private void TabDrop(object sender, DragEventArgs e)
        {
            if (draggedTab is null || !e.Data.GetDataPresent(TabDragFormat)) return;
            var from = documents.IndexOf(draggedTab);
            var to = TabDestination(from, TabInsertion(e.GetPosition(TabMarkerLayer)).Index);
            // from is -1 if the dragged tab was closed during the drag, and then nothing is moved.
            if (from >= 0 && from != to) documents.Move(from, to);
            TabMarker.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }
        private bool DraftOpen => DraftBox?.Visibility == Visibility.Visible;

        // ---- direct paragraph text ----
        private void TextTool(object sender, RoutedEventArgs _)
        {
            // Arms a one-shot mode: the next click on the page calls InsertTextAt, which clears
            // the mode again.
            if (!CanEdit || image is null) return;
            ResetPlacement();
            addingText = true;
            Preview.Cursor = Cursors.IBeam;
            Status.Text = UiText.Get("Fai clic sulla pagina e inizia a scrivere.");
        }

        /// <summary>
        /// Opens an empty draft box at a clicked point given in page fractions, sized so it does
        /// not run into existing glyphs. The pixel paddings are divided by the page image size to
        /// become fractions.
        /// </summary>
        private void InsertTextAt(Point point)
        {
            addingText = false;
            Preview.Cursor = Cursors.Arrow;
            if (Current is null || image is not { } pageImage) return;
            const double marginX = 0.005;
            const double marginY = 0.005;
            const double erasePaddingX = 4d;
            const double erasePaddingY = 3d;
            // One line of text at 1.25 times the size plus 4 px, as a page fraction: size 12 on a
            // 1000 px page gives 0.019.
            var height = (textSize * 1.25d + 4d) / pageImage.Height;
            // Example: a click at x 0.5 on an 800 px wide page gives left 0.5 - 4/800 = 0.495,
            // kept within 0.005..0.88.
            var left = Math.Clamp(point.X - erasePaddingX / pageImage.Width, marginX, 0.88);
            var top = Math.Clamp(point.Y - erasePaddingY / pageImage.Height, marginY, Math.Max(marginY, 0.98 - height));
            // As the Rect below uses them, bottom limits the box width and right limits the box
            // height.
            var right = 0.985;
            var bottom = 0.970;
            foreach (var glyph in readingGlyphs)
            {
                var bounds = glyph.Bounds;
                // A glyph on the first line that starts more than 0.04 to the right caps the width
                // just before it: a glyph at 0.7 after left 0.495 sets bottom to 0.692, giving
                // width 0.197.
                if (bounds.Top < top + height && bounds.Bottom > top && bounds.Left > left + 0.04)
                    bottom = Math.Min(bottom, bounds.Left - 0.008);
            }
            foreach (var glyph in readingGlyphs)
            {
                var bounds = glyph.Bounds;
                // Glyphs fully below the first line and overlapping the box horizontally cap its
                // height just above the nearest one.
                if (bounds.Top > top + height && bounds.Right > left && bounds.Left < bottom)
                    right = Math.Min(right, bounds.Top - 0.004);
            }
            // Enforces a minimum width of 0.045 and at least one line of height.
            BeginInlineEdit(new Rect(left, top, Math.Max(0.045, bottom - left), Math.Max(height, right - top)), null, null);
        }

        private async void EditParagraph(object sender, RoutedEventArgs _)
        {
            if (!CanEdit || operation is not null || image is null || Current is not { } source) return;
            var page = PageIndex;
            PdfEngine.TextTarget target = null;
            // Captures the page first; after the await, a changed document or page means the
            // result belongs to a view that has gone, so it is dropped.
            await Run(UiText.Get("Individuazione del paragrafo…"), _ => System.Windows.Application.Current.Dispatcher.InvokeAsync(() => target = PdfEngine.PickText(source.Path, page, paragraphPoint, true)).Task);
            if (Current != source || PageIndex != page) return;
            // No text object at the point usually means an image-only page.
            if (target is null) { Status.Text = UiText.Get("Per modificare il testo di una scansione, usa prima il pulsante OCR."); return; }
            await EditTextObject(target, source.Path, page);
        }

        private async Task EditTextObject(PdfEngine.TextTarget target, string source, int page, bool move = false)
        {
            if (image is null) return;
            // paragraphPoint is copied before the await so a later click cannot change the
            // location being edited.
            var location = paragraphPoint;
            // The page is shown without the edited objects under the draft; move starts moving it.
            await Run(UiText.Get("Preparazione del testo…"), cancellation => OpenTextEditorAsync(source, page, target, location, move, cancellation));
        }

        /// <summary>
        /// Opens the draft box over region, loading flow's style and text when flow is given or an
        /// empty paragraph otherwise; focus is an optional page-fraction point for the caret.
        /// </summary>
        private void BeginInlineEdit(Rect region, PdfEngine.TextFlow flow, System.Windows.Point? focus)
        {
            if (image is not { } pageImage) return;
            // loadingDraft stays set while the controls are filled and is cleared in finally even
            // if setup throws.
            loadingDraft = true;
            try
            {
                editingFlow = flow;
                originalText = flow?.Style;
                initialTextRegion = textRegion = region;
                textResizeLimit = flow?.ResizeLimit ?? region;
                manualTextHeight = 0d;
                // Text in a table cell gets no resize handles.
                var manual = flow?.Style.Cell is not null;
                TextResizeRight.Visibility = TextResizeBottom.Visibility = TextResizeCorner.Visibility = manual ? Visibility.Collapsed : Visibility.Visible;
                // Maps page-image pixels to on-screen sheet units: a 1500-unit sheet over a 1000
                // px image gives 1.5, so 12 pt text shows at 18. Falls back to 1 before the sheet
                // has a valid height and never goes below 0.1.
                draftScale = double.IsFinite(Sheet.Height) && Sheet.Height > 0 ? Math.Max(0.1, Sheet.Height / pageImage.Height) : 1;
                if (originalText is not null)
                {
                    textSize = originalText.Size;
                    FontPick.SelectedIndex = System.Math.Max(0, TextFace.Match(originalText.FontName));
                    BoldPick.IsChecked = originalText.Bold;
                    ItalicPick.IsChecked = originalText.Italic;
                    AlignPick.SelectedIndex = (int)originalText.Alignment;
                    ColorPick.SelectedIndex = 0;
                }
                else
                {
                    AlignPick.SelectedIndex = 0;
                }
                SizePick.Text = textSize.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                var inline = CurrentInlineFont();
                // A very wide ColumnWidth keeps the editor to one column; the base font size is
                // scaled like every run.
                var flowDocument = new FlowDocument { PagePadding = new Thickness(0), ColumnWidth = 100000, FontSize = inline.Points * draftScale };
                foreach (var paragraph in originalText is null ? new[] { new InlineParagraph(new[] { new InlineRun("", inline) }, BoxAlignment.Left) } : PdfEngine.InlineText(originalText))
                {
                    var block = new System.Windows.Documents.Paragraph { Margin = new Thickness(0, paragraph.Gap * draftScale, 0, 0), TextAlignment = paragraph.Alignment switch { BoxAlignment.Center => TextAlignment.Center, BoxAlignment.Right => TextAlignment.Right, _ => TextAlignment.Left } };
                    if (paragraph.Leading > 0) block.LineHeight = paragraph.Leading * draftScale;
                    foreach (var inlineRun in paragraph.Runs)
                    {
                        var run = new Run(inlineRun.Text);
                        SetInlineStyle(run, inlineRun.Font);
                        block.Inlines.Add(run);
                    }
                    // An empty paragraph still gets a run with a font size so the caret has the
                    // right height.
                    if (!block.Inlines.Any()) block.Inlines.Add(new Run("") { FontSize = inline.Points * draftScale });
                    flowDocument.Blocks.Add(block);
                }
                DraftText.Document = flowDocument;
                DraftFormat.Visibility = DraftBox.Visibility = Visibility.Visible;
                // The move button shows for new text and for fixed-region text that is not in a
                // table cell and not scanned text.
                DraftMoveButton.Visibility = flow is not null && (!flow.FixedRegion || flow.Style.Cell is not null || flow.Style.ScanText) ? Visibility.Collapsed : Visibility.Visible;
                DraftTitle.Text = UiText.Get(flow is null ? "Inserisci testo" : "Modifica testo");
                DraftText.CaretPosition = flowDocument.ContentStart.GetInsertionPosition(LogicalDirection.Forward) ?? flowDocument.ContentStart;
                // Snapshot of the starting content as JSON bytes, taken through the same reader
                // used to save the draft.
                originalDraft = JsonSerializer.SerializeToUtf8Bytes(ReadInlineParagraphs());
            }
            finally
            {
                loadingDraft = false;
            }
            UpdateDraftGeometry();
            // Set again because UpdateDraftGeometry may adjust textRegion.
            initialTextRegion = textRegion;
            UpdateControls();
            // Caret placement is deferred to Input priority so the draft box is laid out before a
            // point is hit-tested.
            Dispatcher.InvokeAsync(() =>
            {
                if (!DraftOpen) return;
                DraftText.Focus();
                if (focus.HasValue)
                {
                    DraftText.UpdateLayout();
                    // Converts the page-fraction focus point into coordinates relative to the
                    // draft box; GetPositionFromPoint with true snaps to the nearest text
                    // position.
                    var local = new Point(
                        focus.Value.X * Sheet.Width - Canvas.GetLeft(DraftBox),
                        focus.Value.Y * Sheet.Height - Canvas.GetTop(DraftBox));
                    if (DraftText.GetPositionFromPoint(local, true) is { } position) DraftText.CaretPosition = position;
                }
            }, System.Windows.Threading.DispatcherPriority.Input);
            Status.Text = UiText.Get("Scrivi direttamente sulla pagina. Fai clic fuori per confermare.");
        }

        /// <summary>
        /// Applies a PDF font to a WPF element: an unmatched family falls back to Arial, and the
        /// size is multiplied by draftScale.
        /// </summary>
        private void SetInlineStyle(TextElement target, InlineFont font)
        {
            var face = TextFace.Match(font.Family);
            target.FontFamily = new System.Windows.Media.FontFamily(face >= 0 ? TextFace.All[face].Family : "Arial");
            target.FontSize = font.Points * draftScale;
            target.FontWeight = font.Bold ? FontWeights.Bold : FontWeights.Normal;
            target.FontStyle = font.Italic ? FontStyles.Italic : FontStyles.Normal;
            target.Foreground = new SolidColorBrush(Color.FromRgb(font.R, font.G, font.B));
        }

        private InlineFont CurrentInlineFont()
        {
            // Falls back to the first known face when nothing is selected in the font picker.
            var face = FontPick.SelectedItem as TextFace ?? TextFace.All[0];
            var color = DraftColor();
            return new InlineFont(face.Family, textSize, color.R, color.G, color.B, BoldPick.IsChecked == true, ItalicPick.IsChecked == true);
        }

        /// <summary>
        /// Reverses BeginInlineEdit: each WPF paragraph becomes an InlineParagraph with sizes, gaps
        /// and leading divided back by draftScale. Only Run inlines are read; other inline kinds
        /// are ignored.
        /// </summary>
        private InlineParagraph[] ReadInlineParagraphs()
            => DraftText.Document.Blocks.OfType<System.Windows.Documents.Paragraph>().Select(paragraph =>
            {
                var runs = new List<InlineRun>();
                for (var inline = paragraph.Inlines.FirstInline; inline is not null; inline = inline.NextInline)
                    if (inline is Run run)
                    {
                        var text = new TextRange(inline.ContentStart, inline.ContentEnd).Text;
                        // A WPF caret block may occupy a transient new Run. Never
                        // turn that artifact into visible document text.
                        if (run.Background is SolidColorBrush { Color.A: > 0 }) continue;
                        // A run holding only a line break becomes empty text, and trailing CR/LF
                        // are trimmed so paragraph breaks are not stored twice.
                        runs.Add(new InlineRun(text == "\r" || text == "\n" ? "" : text.TrimEnd('\r', '\n'), InlineStyle(run)));
                    }
                var alignment = paragraph.TextAlignment == TextAlignment.Left && paragraph.LineHeight == double.NaN
                    ? BoxAlignment.Left
                    : paragraph.TextAlignment switch { TextAlignment.Center => BoxAlignment.Center, TextAlignment.Right => BoxAlignment.Right, _ => BoxAlignment.Left };
                // An empty paragraph keeps one empty run in the current picker font. An unset
                // (NaN) line height is stored as leading 0, which BeginInlineEdit treats as
                // leaving LineHeight unset.
                return new InlineParagraph(runs.Count == 0 ? new[] { new InlineRun("", CurrentInlineFont()) } : runs.ToArray(), alignment, paragraph.Margin.Top / draftScale, double.IsNaN(paragraph.LineHeight) ? 0d : paragraph.LineHeight / draftScale);
            }).ToArray();

        /// <summary>
        /// Reads a run's font back in PDF units: the size is divided by draftScale, clamped to
        /// 1..512 and rounded to 4 decimals. Weights from SemiBold (600) up count as bold, and any
        /// non-normal style, oblique included, counts as italic.
        /// </summary>
        private InlineFont InlineStyle(TextElement element)
        {
            // A non-solid or missing brush is read as black.
            var color = (element.Foreground as SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Black;
            return new InlineFont(element.FontFamily.Source, Math.Round(Math.Clamp(element.FontSize / draftScale, 1d, 512d), 4), color.R, color.G, color.B, element.FontWeight.ToOpenTypeWeight() >= System.Windows.FontWeights.SemiBold.ToOpenTypeWeight(), element.FontStyle != System.Windows.FontStyles.Normal);
        }


    }
}
