/*
 * Runs an in-place rich-text editor laid over a rendered PDF page. Box position and size are kept
 * as page-relative fractions (textRegion, draftBounds) and turned into canvas units through
 * Sheet's size, while font sizes are multiplied by draftScale so the editor matches the rendered
 * image. Typing, the format pickers and the resize thumbs all end in UpdateDraftGeometry, which
 * lays the text out with PdfEngine and stores the result in measuredDraft. QueueTextFlowPreview
 * then renders a delayed preview of the following flow boxes. SaveTextDraftAsync writes
 * measuredDraft into a new PDF and commits it, and CloseTextDraft clears the draft state.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using OpenCvSharp;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using FontFamily = System.Windows.Media.FontFamily;
using Path = System.IO.Path;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfContextMenu = System.Windows.Controls.ContextMenu;

namespace PdfStudioPro;

public partial class MainWindow
{
	private void UpdateDraftGeometry()
	{
		if (loadingDraft || !DraftOpen || image is null ||
			!double.IsFinite(Sheet.Width) || !double.IsFinite(Sheet.Height) || Sheet.Width <= 0 || Sheet.Height <= 0) return;
		// Ratio of on-screen sheet height to image pixel height, floored at .1; for example,
		// Sheet.Height 1100 over image.Height 2200 gives 0.5.
		double scale = Math.Max(.1, Sheet.Height / image.Height);
		if (Math.Abs(scale - draftScale) > .0001)
		{
			// Setting loadingDraft makes DraftContentChanged ignore the text changes raised by the
			// rescaling below, so this method does not re-enter itself.
			loadingDraft = true;
			try
			{
				// Rescales relative to the old scale: going from draftScale 0.5 to 1.0 gives a
				// factor of 2, so a 12 document size becomes 24.
				double factor = scale / draftScale;
				DraftText.Document.FontSize *= factor;
				foreach (var block in DraftText.Document.Blocks.OfType<Paragraph>())
				{
					if (double.IsFinite(block.Margin.Top))
						block.Margin = new(0, block.Margin.Top * factor, 0, 0);
					if (double.IsFinite(block.LineHeight)) block.LineHeight *= factor;
					// Only inlines with a locally set font size are rescaled; the others inherit
					// the document size already changed above.
					foreach (var leaf in TextRuns(block.Inlines))
						if (leaf.ReadLocalValue(TextElement.FontSizeProperty) is double size)
							leaf.FontSize = size * factor;
				}
				draftScale = scale;
			}
			finally { loadingDraft = false; }
		}
		var paragraphs = ReadInlineParagraphs();
		// Layout width in image pixels, less 8 pixels of padding and at least 1; for example, .25
		// × 1000 − 8 = 242.
		double width = Math.Max(1, (textRegion.Width * image.Width) - 8);
		var font = CurrentInlineFont();
		var rows = PdfEngine.LayoutInline(paragraphs, width, font);
		// Drafts outside a table cell grow only downward, and only up to textResizeLimit.Bottom.
		// Fixed regions need the cell height plus .1, and free ones need the sum of row advances
		// plus 5 pixels, both as a fraction of image height.
		if (editingFlow?.Style.Cell is null)
		{
			double neededHeight = (editingFlow?.FixedRegion == true
				? PdfEngine.RequiredCellHeight(rows) + .1
				: rows.Sum(row => row.Advance) + 5) / image.Height;
			if (neededHeight > textRegion.Height && textResizeLimit.Bottom > textRegion.Bottom)
				textRegion.Height = Math.Min(neededHeight, textResizeLimit.Bottom - textRegion.Top);
		}
		// When every row is blank, lines is empty and the rows passed below are empty too.
		string[] lines = rows.Any(row => row.Text.Any(character => !char.IsWhiteSpace(character))) ? rows.Select(row => row.Text).ToArray() : [];
		string visible = string.Join("\n", paragraphs.Select(paragraph => string.Concat(paragraph.Runs.Select(run => run.Text))));
		measuredDraft = new(textRegion, lines, "Helvetica", font.Points, font.R, font.G, font.B, originalText?.Paragraph, 0,
			PdfEngine.BoxAlignment.Left, visible, font.Bold, font.Italic, lines.Length == 0 ? [] : rows, paragraphs, originalText?.ScanText == true);
		DraftBox.Width = width * Sheet.Width / image.Width;
		// Table drafts may extend to the bottom of the page instead of stopping at the region
		// height.
		double downwardHeight = editingFlow?.Style.Table is null ? textRegion.Height : 1 - textRegion.Top;
		// The box is the taller of the manual height and the text height (8 pixels plus the
		// advances, scaled), capped by the downward room and never below 10.
		DraftBox.Height = Math.Max(10, Math.Min(downwardHeight * Sheet.Height,
			Math.Max(manualTextHeight * Sheet.Height, (8 + rows.Sum(row => row.Advance)) * draftScale)));
		// The 4 and 3 pixel offsets in image space match the padding taken from the width above.
		Canvas.SetLeft(DraftBox, (textRegion.Left + (4.0 / image.Width)) * Sheet.Width);
		Canvas.SetTop(DraftBox, (textRegion.Top + (3.0 / image.Height)) * Sheet.Height);
	}

	/// <summary>
	/// Depth-first walk that yields each inline before the children of any Span, so nested runs are
	/// reached.
	/// </summary>
	private static IEnumerable<Inline> TextRuns(InlineCollection group)
	{
		foreach (var inline in group)
		{
			yield return inline;
			if (inline is Span span)
				foreach (var child in TextRuns(span.Inlines)) yield return child;
		}
	}

	private void ResizeTextDraft(object sender, DragDeltaEventArgs e)
	{
		// Cell drafts cannot be resized. The Thumb Tag letters pick the edge: 'R' changes width
		// and 'B' changes height.
		if (!DraftOpen || editingFlow?.Style.Cell is not null || sender is not Thumb { Tag: string edge }) return;
		// The lower bound is the smaller of the current width and .035, and the upper bound is the
		// larger of the current width and the room to the limit, so a box already past either
		// bound is never forced to jump.
		if (edge.Contains('R')) textRegion.Width = Math.Clamp(textRegion.Width + (e.HorizontalChange / Sheet.Width),
			Math.Min(textRegion.Width, .035), Math.Max(textRegion.Width, textResizeLimit.Right - textRegion.Left));
		if (edge.Contains('B'))
		{
			// Starts from the rendered box height and not textRegion.Height, then records the
			// result in manualTextHeight so the next layout keeps it.
			textRegion.Height = Math.Clamp((DraftBox.Height / Sheet.Height) + (e.VerticalChange / Sheet.Height),
				Math.Min(textRegion.Height, .02), Math.Max(textRegion.Height, textResizeLimit.Bottom - textRegion.Top));
			manualTextHeight = textRegion.Height;
		}
		UpdateDraftGeometry();
		QueueTextFlowPreview();
	}

	/// <summary>
	/// Wraps each newline-separated paragraph. A binary search over text elements finds the longest
	/// prefix that fits room, then the break moves back to the last whitespace. For example, "aa
	/// bbbb" with five characters of room gives "aa " and "bbbb". An empty paragraph gives an empty
	/// line.
	/// </summary>
	internal static string[] WrapLines(string text, double room, Func<string, double> measure)
	{
		var lines = new List<string>();
		foreach (string paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
		{
			string remaining = paragraph;
			while (remaining.Length > 0 && measure(remaining) > room)
			{
				// low starts at 1, so at least one text element is always taken even when it alone
				// is wider than room, which keeps the outer loop moving forward.
				int low = 1, high = StringInfo.ParseCombiningCharacters(remaining).Length;
				while (low < high)
				{
					// end is the string index where element k starts, so remaining[..end] holds
					// the first k elements.
					int k = (low + high + 1) / 2, end = k < StringInfo.ParseCombiningCharacters(remaining).Length
						? StringInfo.ParseCombiningCharacters(remaining)[k] : remaining.Length;
					if (measure(remaining[..end]) <= room) low = k; else high = k - 1;
				}
				int fitting = low < StringInfo.ParseCombiningCharacters(remaining).Length ? StringInfo.ParseCombiningCharacters(remaining)[low] : remaining.Length;
				int division = fitting, index = fitting;
				while (index > 1 && !char.IsWhiteSpace(remaining[index - 1])) index--;
				// Breaks at whitespace only when that leaves more than one character on the line;
				// otherwise the word is split at the fitting point.
				if (index > 1 && index < fitting) division = index;
				lines.Add(remaining[..division]);
				remaining = remaining[division..];
			}
			if (remaining.Length > 0 || paragraph.Length == 0) lines.Add(remaining);
		}
		return [.. lines];
	}

	private void MoveDraft(object sender, DragDeltaEventArgs e)
	{
		// Keeps the whole box inside the page fractions 0 to 1.
		draftBounds.X = Math.Clamp(draftBounds.X + (e.HorizontalChange / Sheet.Width), 0, 1 - draftBounds.Width);
		draftBounds.Y = Math.Clamp(draftBounds.Y + (e.VerticalChange / Sheet.Height), 0, 1 - draftBounds.Height);
	}

	private void ResizeBounds(Thumb edge, DragDeltaEventArgs e)
	{
		string direction = edge.Tag as string ?? "BR";
		double dx = e.HorizontalChange / Sheet.Width, dy = e.VerticalChange / Sheet.Height;
		double left = draftBounds.Left, right = draftBounds.Right, top = draftBounds.Top, bottom = draftBounds.Bottom;
		// The minimum size is .03 by .025, or the current size if that is already smaller.
		double minimumWidth = Math.Min(.03, draftBounds.Width), minimumHeight = Math.Min(.025, draftBounds.Height);
		// Each edge moves independently; for example, with right at .5 the left edge stops at .47.
		if (direction.Contains('L')) left = Math.Clamp(left + dx, 0, Math.Max(0, right - minimumWidth));
		if (direction.Contains('R')) right = Math.Clamp(right + dx, Math.Min(1, left + minimumWidth), 1);
		if (direction.Contains('T')) top = Math.Clamp(top + dy, 0, Math.Max(0, bottom - minimumHeight));
		if (direction.Contains('B')) bottom = Math.Clamp(bottom + dy, Math.Min(1, top + minimumHeight), 1);
		draftBounds = new(new Point(left, top), new Point(right, bottom));
	}

	private void DraftContentChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
	{
		if (loadingDraft || !DraftOpen) return;
		UpdateDraftGeometry();
		QueueTextFlowPreview();
	}

	private void FormatDraft(object sender, SelectionChangedEventArgs? e)
	{
		// A null e comes from a direct call. A non-null e is ignored when it bubbled up from a
		// nested element.
		if (loadingDraft || !DraftOpen || e is not null && !ReferenceEquals(sender, e.OriginalSource)) return;
		if (ReferenceEquals(sender, FontPick) && FontPick.SelectedItem is TextFace face)
			SetDraftProperty(TextElement.FontFamilyProperty, new FontFamily(face.Family));
		else if (ReferenceEquals(sender, ColorPick))
			SetDraftProperty(TextElement.ForegroundProperty, new SolidColorBrush(DraftColor()));
		else if (ReferenceEquals(sender, AlignPick))
			SetDraftProperty(Block.TextAlignmentProperty, AlignPick.SelectedIndex switch
			{
				1 => TextAlignment.Center, 2 => TextAlignment.Right, _ => TextAlignment.Left
			});
	}

	private void SizeDraft(object sender, System.Windows.Controls.TextChangedEventArgs e)
	{
		// Only sizes from 6 to 120, parsed in the current culture, are applied.
		if (loadingDraft || !DraftOpen || !double.TryParse(SizePick.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double size) ||
			!double.IsFinite(size) || size is < 6 or > 120) return;
		textSize = size;
		// textSize keeps the point size, and the editor gets it scaled: 12 at draftScale 0.5
		// becomes 6.
		SetDraftProperty(TextElement.FontSizeProperty, size * draftScale);
	}

	private void StyleDraft(object sender, RoutedEventArgs e)
	{
		if (loadingDraft || !DraftOpen) return;
		if (ReferenceEquals(sender, BoldPick))
			SetDraftProperty(TextElement.FontWeightProperty, BoldPick.IsChecked == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal);
		else if (ReferenceEquals(sender, ItalicPick))
			SetDraftProperty(TextElement.FontStyleProperty, ItalicPick.IsChecked == true ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal);
	}

	private void SetDraftProperty(DependencyProperty property, object value)
	{
		DraftText.Selection.ApplyPropertyValue(property, value);
		UpdateDraftGeometry();
		QueueTextFlowPreview();
	}

	private async void MoveContextText(object sender, RoutedEventArgs e)
	{
		// Document, page and point are captured before the await, and the edit opens only if the
		// same document and page are still shown, the paragraph has a block, is not scan text and
		// no draft is in progress.
		if (!CanEdit || operation is not null || Current is null) return;
		var revision = Current;
		int page = PageIndex;
		var point = paragraphPoint;
		PdfEngine.TextTarget? found = null;
		await Run(UiText.Get("Individuazione del paragrafo…"), async cancellation =>
		{
			found = await Task.Run(() => PdfEngine.PickText(revision.Path, page, point, true), cancellation);
		});
		if (Current == revision && PageIndex == page && found?.Block is not null && !found.ScanText && !DraftInProgress)
			await EditTextObject(found, revision.Path, page, true);
	}

	private void ToggleTextMove(object sender, RoutedEventArgs e)
	{
		if (!DraftOpen || DraftMoveButton.Visibility != Visibility.Visible) return;
		movingText = !movingText;
		DraftMoveButton.IsChecked = movingText;
		Mouse.OverrideCursor = movingText ? Cursors.SizeAll : null;
		if (movingText) Status.Text = UiText.Get("Fai clic nella pagina per spostare il testo.");
	}

	private void PlaceTextDraft(Point point)
	{
		// point is in page fractions. The text height only clamps y, so the box fits above .99.
		if (image is null || measuredDraft?.InlineRows is not { } rows) return;
		double height = Math.Clamp((7 + rows.Sum(row => row.Advance)) / image.Height, .012, .96);
		double x = Math.Clamp(point.X - (4.0 / image.Width), .005, .89);
		double y = Math.Clamp(point.Y - (3.0 / image.Height), .005, .99 - height);
		// Keeps the width but trims it so the right edge stays at or below .99, and extends the
		// region to .99.
		textRegion = new(x, y, Math.Min(textRegion.Width, .99 - x), .99 - y);
		// Flips move mode, which switches it off after the click that placed the text.
		ToggleTextMove(this, new RoutedEventArgs());
		UpdateDraftGeometry();
		DraftText.Focus();
	}

	/// <summary>
	/// True when any picker's dropdown is open or origin lies inside one of its items.
	/// </summary>
	private bool IsDraftFormatMenu(DependencyObject? origin) =>
		(new ComboBox[] { FontPick, SizePick, AlignPick, ColorPick }).Any(picker =>
			picker.IsDropDownOpen || origin is not null && ItemsControl.ContainerFromElement(picker, origin) is not null);

	private void ReturnToDraft(object? sender, EventArgs e)
	{
		if (!DraftOpen || sender is not ComboBox picker) return;
		// The selection is saved now and restored at Input priority, after the picker has finished
		// closing.
		var start = DraftText.Selection.Start;
		var end = DraftText.Selection.End;
		Dispatcher.InvokeAsync(() =>
		{
			if (DraftOpen && picker.IsKeyboardFocusWithin && !picker.IsDropDownOpen)
			{
				DraftText.Focus();
				DraftText.Selection.Select(start, end);
			}
		}, System.Windows.Threading.DispatcherPriority.Input);
	}

	private void SetUpDraftPaste()
	{
		// Only plain Unicode text may be pasted; any other clipboard content cancels the paste, so
		// outside formatting never enters the draft.
		DataObject.AddPastingHandler(DraftText, (_, args) =>
		{
			if (args.SourceDataObject.GetData(DataFormats.UnicodeText) is not string plain)
			{
				args.CancelCommand();
				return;
			}
			args.DataObject = new DataObject(DataFormats.UnicodeText, plain);
		});
		BoldPick.Focusable = ItalicPick.Focusable = true;
	}

	private Color DraftColor() => ColorPick.SelectedIndex switch
	{
		1 => Colors.Black,
		2 => Color.FromRgb(22, 86, 182),
		3 => Color.FromRgb(174, 50, 59),
		4 => Color.FromRgb(0, 113, 93),
		5 => Color.FromRgb(100, 55, 164),
		6 => Color.FromRgb(85, 95, 108),
		7 => Color.FromRgb(167, 78, 11),
		_ => originalText is { } original ? Color.FromRgb(original.R, original.G, original.B) : Colors.Black
	};

	private void QueueTextFlowPreview()
	{
		// A preview is needed only when the edited flow has following boxes. Any earlier pending
		// preview is cancelled first.
		if (!DraftOpen || operation is not null || editingFlow?.Following?.Length is not > 0 || Current is null ||
			measuredDraft is not { } box) return;
		textFlowPreview?.Cancel();
		var cancellation = new CancellationTokenSource();
		textFlowPreview = cancellation;
		_ = RefreshTextFlowPreview(Current.Path, PageIndex, box, editingFlow, cancellation);
	}

	private async Task RefreshTextFlowPreview(string path, int page, PdfEngine.BoxText box, PdfEngine.TextFlow? flow, CancellationTokenSource cancellation)
	{
		try
		{
			// The 150 ms delay lets rapid edits cancel each other before any rendering starts.
			await Task.Delay(150, cancellation.Token);
			var rendered = await Task.Run(() => PdfEngine.RenderTextFlowPreview(path, page, box, flow), cancellation.Token);
			// The bitmap is dropped if the preview was superseded or the document, page or draft
			// changed meanwhile.
			if (!cancellation.IsCancellationRequested && DraftOpen && operation is null &&
				Current?.Path == path && PageIndex == page) Preview.Source = rendered.Bitmap;
		}
		catch (Exception exception) when (exception is OperationCanceledException or InvalidOperationException or ArgumentException or IOException) { }
		finally
		{
			// The field is cleared only if no newer preview has replaced this one.
			if (ReferenceEquals(textFlowPreview, cancellation)) textFlowPreview = null;
			cancellation.Dispose();
		}
	}

	private async void ApplyDraft(object sender, RoutedEventArgs e)
	{
		await SaveTextDraftAsync();
	}

	internal async Task SaveTextDraftAsync(bool outsideClick = false)
	{
		if (operation is not null || !DraftOpen || !CanEdit || Current is null) return;
		var source = Current;
		// Lays out again first so measuredDraft reflects the latest edits.
		UpdateDraftGeometry();
		var box = measuredDraft;
		if (box is null) return;
		bool empty = string.IsNullOrWhiteSpace(box.EditableContent);
		// An unchanged region with paragraphs that serialize to the original bytes, or an outside
		// click on a new empty draft, closes without writing a file.
		if (initialTextRegion == textRegion && originalDraft.AsSpan().SequenceEqual(JsonSerializer.SerializeToUtf8Bytes(box.InlineParagraphs)) ||
			(outsideClick && originalText is null && empty))
		{
			CloseTextDraft();
			UpdateControls();
			Status.Text = UiText.Get("Modifica del testo conclusa.");
			return;
		}
		// An empty new draft reached by the Apply button stays open.
		if (empty && originalText is null) return;
		if (box.EditableContent?.Length > 24000) { Status.Text = UiText.Get("Mantieni il testo entro 24.000 caratteri."); return; }
		var flow = editingFlow;
		int page = PageIndex;
		int? target = originalText?.Index;
		textFlowPreview?.Cancel();
		await Run(UiText.Get("Applicazione del testo…"), async cancellation =>
		{
			// The output goes to a new file, which is deleted if writing or committing fails
			// before the error is rethrown.
			string output = work.NewPath(".pdf");
			try
			{
				var result = await Task.Run(() =>
				{
					PdfEngine.PutTextFlow(source.Path, output, page, box, target, flow);
					return PdfEngine.Inspect(output);
				}, cancellation);
				CloseTextDraft();
				// Committed as an undoable step for the same page and selection.
				Commit(new(output, result, page, source.Selection), remember: true, undoStep: true);
				Status.Text = UiText.Get("Testo applicato.");
			}
			catch
			{
				TryDelete(output);
				throw;
			}
		});
	}

	private void CancelDraft(object sender, RoutedEventArgs e)
	{
		CloseTextDraft();
		UpdateControls();
		Status.Text = UiText.Get("Modifica del testo annullata.");
	}

	/// <summary>
	/// Resets the picker state and puts the page bitmap back in place of any flow preview.
	/// </summary>
	private void CloseTextDraft()
	{
		if (!DraftOpen) return;
		DraftBox.Visibility = DraftFormat.Visibility = Visibility.Collapsed;
		if (movingText)
		{
			movingText = false;
			DraftMoveButton.IsChecked = false;
			Mouse.OverrideCursor = null;
		}
		originalText = null;
		editingFlow = null;
		measuredDraft = null;
		textFlowPreview?.Cancel();
		Preview.Source = image?.Bitmap;
	}
}
