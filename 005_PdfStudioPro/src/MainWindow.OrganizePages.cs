/*
 * Handles the main window's page commands: rotate, delete, copy and paste, insert, replace and
 * extract. It also places and saves form-field drafts, builds clickable hotspots for notes, fields
 * and highlights, and starts note and area placement. Most page edits go through Edit with a
 * lambda that writes a new PDF at the given output path from current.Path. Background steps run
 * inside Run, and temporary PDFs from work.NewPath are deleted when a step throws. The copied-page
 * file and its page count stay in fields between commands. The form draft keeps its name, kind,
 * value, bounds and edited widget in fields shared by BeginFormBox, FieldProperties and
 * SaveFormDraft.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using WinButton = System.Windows.Controls.Button;
using WinRect = System.Windows.Rect;
using WinRgbColor = System.Windows.Media.Color;
using WpfAutomationProperties = System.Windows.Automation.AutomationProperties;
using IOPath = System.IO.Path;
using MessageBox = System.Windows.MessageBox;

namespace PdfStudioPro;

public partial class MainWindow : Window
{
	/// <summary>
	/// A count of exactly 1 picks the singular text, and any other count, zero included, picks the
	/// plural.
	/// </summary>
	static string PageText(int count, string singular, string plural) => UiText.Get(count == 1 ? singular : plural);

	async void Rotate(object sender, RoutedEventArgs e)
	{
		if (!PagesEditable || Current is not { } current || SelectedPages() is not { Length: > 0 } pages) return;
		// A sender Tag equal to the string "-1" turns the pages the other way; any other Tag, or
		// none, gives +1.
		int direction = Equals(((System.Windows.FrameworkElement)sender).Tag, "-1") ? -1 : 1;
		await Edit(PageText(pages.Length, "Pagina ruotata.", "Pagine ruotate."), PageIndex, output =>
			PdfEngine.AlterPages(current.Path, output, pages, rotation: direction), selection: pages);
	}

	async void DeletePage(object sender, RoutedEventArgs e)
	{
		// Deleting stops when every page is selected, so the document always keeps at least one
		// page.
		if (!PagesEditable || Current is not { } current || SelectedPages() is not { Length: > 0 } pages ||
			pages.Length == Count) return;
		string description = pages.Length == 1 ? UiText.Format($"Eliminare la pagina {pages[0] + 1}?")
			: UiText.Format($"Eliminare le pagine {PageLabel(pages)}?");
		if (MessageBox.Show(this, description, PageText(pages.Length, "Elimina pagina",
			"Elimina pagine"), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
			!= MessageBoxResult.Yes) return;
		// The page shown afterwards is Math.Min(pages[0], Count - pages.Length - 1). With 10 pages
		// and pages [8, 9] deleted, that is Min(8, 7) = 7, the new last page. Deleting [2] gives
		// Min(2, 8) = 2, the page that moved up into that slot.
		await Edit(PageText(pages.Length, "Pagina eliminata.", "Pagine eliminate."), Math.Min(
			pages[0], Count - pages.Length - 1), output => PdfEngine.AlterPages(current.Path, output, pages));
	}

	async void CopyPages(object sender, RoutedEventArgs e)
	{
		if (!PagesEditable || Current is not { } current ||
			SelectedPages() is not { Length: > 0 } selected) return;
		await Run(PageText(selected.Length, "Copia della pagina…", "Copia delle pagine…"), async _ =>
		{
			// The copied pages go into their own PDF in the work folder, so they can be pasted
			// after another document is opened.
			string copy = work.NewPath(".pdf");
			try
			{
				await Task.Run(() => PdfEngine.Assemble(
					copy, (current.Path, selected)));
				// The previous clipboard file is deleted only after the new copy has been written,
				// so a failed copy leaves the old clipboard usable.
				if (copiedPages is not null) TryDelete(copiedPages);
				copiedPages = copy;
				copiedPageCount = selected.Length;
				Status.Text = selected.Length == 1 ? UiText.Get("Pagina copiata. Puoi incollarla anche in un altro PDF.") :
					UiText.Format($"{selected.Length} pagine copiate. Puoi incollarle anche dopo aver aperto un altro PDF.");
			}
			catch
			{
				// The partial copy is removed and the exception rethrown, so Run can report it
				// while the clipboard fields stay untouched.
				TryDelete(copy);
				throw;
			}
		});
	}

	async void PastePages(object sender, RoutedEventArgs e)
	{
		if (!PagesEditable || Current is not { } current || copiedPages is not { } copy ||
			PageIndex < 0)
			return;
		if (ChooseGap() is not { } position) return;
		// Pasting always inserts every page of the clipboard PDF, indices 0 to copiedPageCount -
		// 1.
		int[] from = Enumerable.Range(0, copiedPageCount).ToArray();
		// The new selection covers the pasted pages, from position to position + count - 1.
		await Edit(PageText(from.Length, "Pagina incollata.", "Pagine incollate."), position, output =>
			PdfEngine.InsertPages(current.Path, output, position, copy, from),
			selection: [.. Enumerable.Range(position, from.Length)]);
	}

	async void InsertPagesClick(object sender, RoutedEventArgs e)
	{
		// A gap is an insertion index: 0 before the first page, Count after the last. A tile
		// button gives its tile's Number, a "BeforeFirst" button gives 0, and any other sender
		// asks through ChooseGap.
		int? gap = sender is WinButton { Tag: PageTile tile } ? tile.Number
			: sender is WinButton { Tag: "BeforeFirst" } ? 0 : ChooseGap();
		if (gap is { } result) await ImportAt(result, 0);
	}

	async void ReplacePagesClick(object sender, RoutedEventArgs e)
	{
		var pages = SelectedPages();
		// Replacement needs a selection that passes IsRange; it starts at pages[0] and removes
		// pages.Length pages.
		if (PagesEditable && IsRange(pages)) await ImportAt(pages[0], pages.Length);
	}

	int? ChooseGap()
	{
		if (!PagesEditable || SelectedPages() is not { Length: > 0 } pages) return null;
		int first = pages[0];
		int last = pages[^1];
		var dialog = new StudioDialog(this, UiText.Get("Posizione di inserimento"), options:
			[UiText.Format($"Dopo pagina {last + 1}"), UiText.Format($"Prima di pagina {first + 1}")], cancel: "Annulla");
		if (dialog.ShowDialog() != true) return null;
		// The chosen option's text is rebuilt with the same Format call and compared. With pages
		// [3, 4, 5] selected, "Prima di pagina 4" returns 3, and the other option returns 6.
		return dialog.Values[0] == UiText.Format($"Prima di pagina {first + 1}") ? first : last + 1;
	}

	async Task ImportAt(int gap, int removeCount)
	{
		if (!PagesEditable || Current is not { } current) return;
		// Only a pure insertion offers a blank page; a replacement always asks for files.
		if (removeCount == 0)
		{
			var origin = new StudioDialog(this, UiText.Get("Inserisci…"), UiText.Format($"Posizione · {GapLabel(gap)}"),
				options: ["Da file", "Pagina vuota"], cancel: "Annulla");
			if (origin.ShowDialog() != true) return;
			if (origin.Values[0] == "Pagina vuota")
			{
				// A blank page is inserted by passing no source path and an empty index list.
				await Edit(UiText.Get("Pagina vuota inserita."), gap, output => PdfEngine.InsertPages(
					current.Path, output, gap, null, []));
				return;
			}
		}
		// Multiple files may be picked only for insertion; a replacement takes a single file.
		string[]? files = PickImportFiles(removeCount == 0 ? "Scegli i file da inserire"
			: "Scegli il PDF sostitutivo", removeCount == 0);
		if (files is null) return;
		// The source snapshot lives in the work folder and is deleted in finally, whether the user
		// cancels, the step fails or the edit succeeds.
		string snapshot = work.NewPath(".pdf");
		try
		{
			PdfEngine.Info? info = null;
			await Run(UiText.Get("Preparazione del PDF sorgente…"), async token =>
			{
				info = await Task.Run(() =>
				{
					// A single PDF is copied as is; any other choice, including several PDFs, is
					// converted by FileImport.CreatePdf into one PDF.
					if (files.Length == 1 && IOPath.GetExtension(files[0]).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
						File.Copy(files[0], snapshot);
					else FileImport.CreatePdf(files, snapshot, token);
					var value = PdfEngine.Inspect(snapshot);
					// Encrypted or signed sources are rejected with an IOException before the page
					// picker opens.
					if (value.Protected || value.Signatures > 0)
						throw new IOException(UiText.Get("Scegli un PDF sorgente senza cifratura o firme digitali."));
					return value;
				}, token);
			}, true);
			// If the background step never assigned info, nothing else happens.
			if (info is null) return;
			var picker = new ThumbnailPicker(this, snapshot, info.Pages);
			if (picker.ShowDialog() != true) return;
			int[] indices = picker.Selection;
			// Only a replacement asks for confirmation, and it names the removed pages and the
			// number of new ones.
			if (removeCount > 0)
			{
				string removed = PageLabel([.. Enumerable.Range(gap, removeCount)]);
				string inserted = indices.Length == 1 ? UiText.Get("una nuova pagina") : UiText.Format($"{indices.Length} nuove pagine");
				string prompt = removeCount == 1 ? UiText.Format($"Sostituire la pagina {removed} con {inserted}?")
					: UiText.Format($"Sostituire le pagine {removed} con {inserted}?");
				if (MessageBox.Show(this, prompt, PageText(removeCount, "Sostituisci pagina selezionata",
					"Sostituisci pagine selezionate"), System.Windows.MessageBoxButton.OKCancel,
					System.Windows.MessageBoxImage.Question) != MessageBoxResult.OK) return;
			}
			// One InsertPages call serves both cases, receiving removeCount along with the gap.
			// The selection then covers the inserted pages.
			await Edit(removeCount > 0 ? PageText(removeCount, "Pagina sostituita.", "Pagine sostituite.")
				: PageText(indices.Length, "Pagina inserita.", "Pagine inserite."), gap, output =>
				PdfEngine.InsertPages(current.Path, output, gap, snapshot, indices,
					removeCount), selection: [.. Enumerable.Range(gap, indices.Length)]);
		}
		finally
		{
			TryDelete(snapshot);
		}
	}

	/// <summary>
	/// The labels count pages from 1, so gap 3 reads "between pages 3 and 4", which lies after the
	/// third page.
	/// </summary>
	string GapLabel(int gap) => gap == 0 ? "prima della prima pagina"
		: gap == Count ? "dopo l'ultima pagina" : $"tra le pagine {gap} e {gap + 1}";

	async void Extract(object sender, RoutedEventArgs e)
	{
		if (!PagesEditable || Current is not { } current ||
			SelectedPages() is not { Length: > 0 } selected) return;
		// A single selected page skips this choice and is always extracted into one PDF.
		if (selected.Length > 1)
		{
			var choice = new StudioDialog(this, UiText.Get("Estrai pagine selezionate"), UiText.Format($"Pagine selezionate · {PageLabel(selected)}"),
				options: ["Un unico PDF", "Un file per pagina"], cancel: "Annulla");
			if (choice.ShowDialog() != true) return;
			if (choice.Values[0] == "Un file per pagina")
			{
				// Each page becomes its own group, named with a zero-padded 1-based number: index
				// 6 gives "pagina-007".
				await ExportPageGroups(current.Path, selected.Select(i => (new[] { i },
					$"pagina-{i + 1:D3}")).ToArray());
				return;
			}
		}
		string? destination = Destination("Documento PDF (*.pdf)|*.pdf", documentName + "-estratto.pdf");
		if (destination is null) return;
		await ExportAdvanced(destination, UiText.Get("Estrazione…"), stage => PdfEngine.Assemble(
			stage.Target, (current.Path, selected)));
	}

	async Task ExportPageGroups(string source, (int[] Pages, string Name)[] groups)
	{
		var folders = new OpenFolderDialog { Title = UiText.Get("Scegli una cartella di destinazione") };
		if (folders.ShowDialog(this) != true) return;
		string destination = folders.FolderName;
		string prefix = documentName;
		await Run(UiText.Get("Esportazione dei PDF…"), async token =>
		{
			for (int group = 0; group < groups.Length; group++)
			{
				string output = Path.Combine(destination, prefix + "-" + groups[group].Name + ".pdf");
				// An existing name gets a suffix starting at 2, so "doc-pagina-001.pdf" becomes
				// "doc-pagina-001-2.pdf", then "-3", until the name is free.
				for (int duplicate = 2; File.Exists(output); duplicate++)
					output = Path.Combine(destination, $"{prefix}-{groups[group].Name}-{duplicate}.pdf");
				int number = group + 1, total = groups.Length;
				Status.Text = UiText.Format($"Esportazione {number} di {total}…");
				await Task.Run(() => PdfEngine.Assemble(output,
					(source, groups[group].Pages)), token);
			}
		}, true);
	}

	static string PageLabel(int[] pages)
	{
		// At most the first ten pages are listed, 1-based. For twelve pages the label is "1, 2, …,
		// 10… (12 in totale)".
		string shown = string.Join(", ", pages.Take(10).Select(page => page + 1));
		return pages.Length <= 10 ? shown : $"{shown}… ({pages.Length} in totale)";
	}

	bool FormDraftOpen => FormDraftBox?.Visibility == Visibility.Visible;
	bool DraftInProgress => DraftOpen || ImageDraftOpen || FormDraftOpen || WidgetEntryOpen;
	/// <summary>
	/// Each of these flags or values marks a pending tool that waits for a click on the page.
	/// </summary>
	bool PageToolActive => addingText || pendingImage is not null || insertingNote
		|| placingForm || textGlyphs is not null || redacting;

	void CreateField(object sender, RoutedEventArgs e)
	{
		// Other pending tools are cleared first, so the next click on the sheet only places the
		// field.
		ResetPlacement();
		placingForm = true;
		Preview.Cursor = System.Windows.Input.Cursors.Cross;
		Status.Text = UiText.Get("Fai clic sul foglio per posare il campo del modulo.");
	}

	void BeginFormBox(System.Windows.Point position, ProfessionalPdf.Widget? widget = null)
	{
		ResetPlacement();
		editedWidget = widget;
		// A new field gets "Campo_" plus the first six hex digits of a new GUID; an edited widget
		// keeps its field name.
		fieldName = widget?.Field.Name ?? "Campo_" + Guid.NewGuid().ToString("N")[..6];
		fieldKind = "Testo";
		initialFieldValue = "";
		// Bounds are fractions of the page. A new box is 0.29 × 0.06 and is clamped to stay on the
		// page: a click at (0.9, 0.98) gives a box at (0.71, 0.94).
		draftBounds = widget?.Bounds ?? new WinRect(Math.Clamp(position.X, 0, 1 - .29), Math.Clamp(position.Y, 0, 1 - .06), .29, .06);
		FormDraftBox.Visibility = FormDraftFormat.Visibility = Visibility.Visible;
		// The properties button shows only for new fields; an existing widget can only be moved or
		// resized here.
		FieldPropertiesButton.Visibility = widget is null ? Visibility.Visible : Visibility.Collapsed;
		FieldDraftLabel.Text = fieldName;
		UpdateFormDraftGeometry();
		UpdateControls();
		Status.Text = UiText.Get("Sposta o ridimensiona il campo. Fai clic fuori dal riquadro per confermare.");
	}

	void UpdateFormDraftGeometry()
	{
		if (!FormDraftOpen) return;
		// Fractional bounds become pixels by multiplying by the sheet's current size, so this must
		// be called again whenever the bounds or the sheet size change.
		FormDraftBox.Width = Sheet.Width * draftBounds.Width;
		FormDraftBox.Height = Sheet.Height * draftBounds.Height;
		Canvas.SetLeft(FormDraftBox, Sheet.Width * draftBounds.X);
		Canvas.SetTop(FormDraftBox, Sheet.Height * draftBounds.Y);
	}

	void MoveFieldDraft(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
	{
		MoveDraft(sender, e);
		UpdateFormDraftGeometry();
	}

	void ResizeFieldDraft(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
	{
		ResizeBounds((System.Windows.Controls.Primitives.Thumb)sender, e);
		UpdateFormDraftGeometry();
	}

	void FieldProperties(object sender, RoutedEventArgs e)
	{
		var dialog = new StudioDialog(this, UiText.Get("Proprietà del campo"),
			UiText.Get("Scegli il tipo del campo. Per un elenco separa le opzioni con un punto e virgola."),
			[("Nome del campo", fieldName), ("Valore iniziale oppure opzioni", initialFieldValue)], false,
				["Testo", "Casella di spunta", "Elenco a discesa"],
				null,
				-1,
				values => ProfessionalPdf.FieldRule(values[0].Trim(), values[2], values[1]),
				cancel: "Annulla");
		if (dialog.ShowDialog() != true) return;
		fieldName = dialog.Values[0].Trim();
		initialFieldValue = dialog.Values[1];
		fieldKind = dialog.Values[2];
		FieldDraftLabel.Text = fieldName;
	}

	async void ApplyFieldDraft(object sender, RoutedEventArgs e) => await SaveFormDraft();

	async Task SaveFormDraft()
	{
		if (!FormDraftOpen || !CanEdit || operation is not null || Current is not { } source) return;
		// Draft state is copied into locals before any await, so the background work uses the
		// values present when saving started.
		string? name = fieldName, kind = fieldKind, value = initialFieldValue;
		WinRect bounds = draftBounds;
		var widget = editedWidget;
		// An existing widget whose bounds have not changed closes the draft without writing a new
		// revision.
		if (widget is not null && widget.Bounds == bounds)
		{
			CloseFormDraft();
			UpdateControls();
			return;
		}
		int page = PageIndex;
		await Run(widget is null ? UiText.Get("Creazione del campo…") : UiText.Get("Spostamento del campo…"), async _ =>
		{
			string output = work.NewPath(".pdf");
			try
			{
				var info = await Task.Run(() =>
				{
					if (widget is null)
						ProfessionalPdf.AddField(
							source.Path, output, page, bounds, name!, kind!, value!);
					else ProfessionalPdf.MoveWidget(source.Path, output, page, widget, bounds);
					return PdfEngine.Inspect(output);
				});
				CloseFormDraft();
				// The new revision keeps the page and the current selection, and it is recorded as
				// an undo step.
				Commit(new(output, info, page, source.Selection), remember: true, undoStep: true);
				Status.Text = widget is null ? UiText.Get("Campo aggiunto.") : UiText.Get("Campo aggiornato.");
			}
			catch
			{
				TryDelete(output);
				throw;
			}
		});
	}

	void CancelFieldDraft(object sender, RoutedEventArgs e)
	{
		CloseFormDraft();
		UpdateControls();
		Status.Text = UiText.Get("Modifica del campo annullata.");
	}

	void CloseFormDraft()
	{
		if (FormDraftOpen) FormDraftBox.Visibility = FormDraftFormat.Visibility = Visibility.Collapsed;
		editedWidget = null;
	}

	async Task LoadPageHotspots(Revision source, string secret, int page, int version)
	{
		try
		{
			var interactions = await Task.Run(() => (
				Notes: PdfEngine.GetNotes(source.Path, secret, page),
				Widgets: ProfessionalPdf.ReadWidgets(source.Path, page, secret),
				Highlights: PdfEngine.ReadHighlights(source.Path, secret, page)));
			// Results are dropped if the window has closed or a newer render has started since
			// this load began.
			if (closed || renderVersion != version) return;
			pageHighlights = interactions.Highlights;
			activeWidgets = interactions.Widgets;
			var hotspots = new List<(WinButton, WinRect, bool)>();
			foreach (var note in interactions.Notes)
			{
				var hotspot = NewHotspot();
				// Note hotspots get a faint yellow fill (alpha 34) so they show on the page.
				hotspot.Background = new SolidColorBrush(WinRgbColor.FromArgb(34, 255, 215, 72));
				WpfAutomationProperties.SetName(hotspot, UiText.Get("Apri nota"));
				// Saving a note goes through Edit with UpdateNote on the note's own annotation
				// index.
				hotspot.Click += (_, _) => ShowNoteEditor(this, ref operation, source.Path,
					source.Info.Protected, page, note.Bounds, note.Title, note.Text,
					(path, text) => Edit(UiText.Get("Commento aggiornato."), page,
						output => PdfEngine.UpdateNote(path, output, page, note.Index, text),
						selection: source.Selection));
				// The true flag marks note hotspots, which PositionPageHotspots keeps at least 14
				// pixels wide and high.
				hotspots.Add((hotspot, note.Bounds, true));
			}
			foreach (var widget in interactions.Widgets)
			{
				var hotspot = NewHotspot();
				hotspot.Tag = widget.AnnotationIndex;
				WpfAutomationProperties.SetName(hotspot, "Campo " + (widget.Field.Label ?? widget.Field.Name));
				if (!string.IsNullOrWhiteSpace(widget.Field.Label)) hotspot.ToolTip = widget.Field.Label;
				hotspot.Click += (_, _) => _ = ShowFieldEditor(widget);
				// Delete or Backspace on a focused field deletes it, and the key is marked
				// handled.
				hotspot.PreviewKeyDown += async (_, key) =>
				{
					if (key.Key is not (Key.Delete or Key.Back)) return;
					key.Handled = true;
					await DeleteField(widget);
				};
				// The move or resize menu exists only when the document can be edited; the
				// click-to-fill handler is always attached.
				if (CanEdit)
				{
					var edit = new System.Windows.Controls.MenuItem {
						Header = UiText.Get("Modifica campo…"), Icon = MenuIcon("\uE70F") };
					// The menu moves or resizes the field in the field draft; a click on the field fills it.
					edit.Click += (_, _) => { if (PagesEditable) BeginFormBox(widget.Bounds.TopLeft, widget); };
					hotspot.ContextMenu = new System.Windows.Controls.ContextMenu();
					hotspot.ContextMenu.Items.Add(edit);
				}
				hotspots.Add((hotspot, widget.Bounds, false));
			}
			pageHotspots = hotspots.ToArray();
			// The buttons are added to the element layer first, then sized and placed from the
			// current sheet size.
			foreach (var hotspot in pageHotspots) PageElementLayer.Children.Add(hotspot.Button);
			PositionPageHotspots();
		}
		catch (Exception exception) when (exception is IOException or InvalidOperationException or CydeVan.PdfException)
		{
			// Only IO, invalid-operation and PDF errors are caught, and they are reported only
			// while this load is still current.
			if (!closed && renderVersion == version)
				Status.Text = UiText.Format($"Elementi interattivi non disponibili · {exception.Message}");
		}
	}

	async void RemoveHighlight(object sender, RoutedEventArgs e)
	{
		if (!PagesEditable || Current is not { } source || contextHighlight is not { } hit
			|| !pageHighlights!.Contains(hit)) return;
		int page = PageIndex;
		await Edit(UiText.Get("Annotazione rimossa."), page, output =>
			PdfEngine.RemoveAnnotation(source.Path, output, page, hit.Index, hit.Subtype),
			selection: source.Selection);
	}

	WinButton NewHotspot()
	{
		var button = new WinButton { Style = (Style)FindResource("PageHotspot"), MinWidth = 0,
			MinHeight = 0, Padding = new Thickness(0), ClipToBounds = true,
			Background = System.Windows.Media.Brushes.Transparent };
		return button;
	}

	void PositionPageHotspots()
	{
		foreach (var hotspot in pageHotspots!)
		{
			// Note buttons are at least 14 pixels and field buttons at least 1. Each button is
			// then clamped inside the sheet; Math.Max(0, …) keeps the upper bound from going
			// negative when a button is wider than the sheet, since Math.Clamp throws if min
			// exceeds max.
			hotspot.Button.Width = Math.Max(hotspot.Editable ? 14 : 1,
				hotspot.Bounds.Width * Sheet.Width);
			hotspot.Button.Height = Math.Max(hotspot.Editable ? 14 : 1,
				hotspot.Bounds.Height * Sheet.Height);
			Canvas.SetLeft(hotspot.Button, Math.Clamp(hotspot.Bounds.Left * Sheet.Width, 0,
				Math.Max(0, Sheet.Width - hotspot.Button.Width)));
			Canvas.SetTop(hotspot.Button, Math.Clamp(hotspot.Bounds.Top * Sheet.Height, 0,
				Math.Max(0, Sheet.Height - hotspot.Button.Height)));
		}
	}

	async Task PlaceNote(System.Windows.Point point, Revision revision)
	{
		ResetPlacement();
		// The validator returns an error message for blank text; null means the text is accepted.
		var text = new StudioDialog(this, UiText.Get("Inserisci nota"), UiText.Get("Scrivi il testo per il punto selezionato."),
			[("Nota", "")], false, null, null, 0,
			values => string.IsNullOrWhiteSpace(values[0]) ? "Scrivi il testo della nota." : null,
			"Aggiungi nota", cancel: "Annulla");
		if (text.ShowDialog() != true) return;
		int page = PageIndex;
		string value = text.Values[0].Trim();
		await Edit(UiText.Get("Nota aggiunta."), page, output => PdfEngine.AddNote(
			revision.Path, output, page, point.X, point.Y, value), selection: revision.Selection);
	}

	void BeginArea(string message, Func<WinRect, Task> action)
	{
		// Area selection needs a rendered page image, so nothing starts without one.
		if (image is null) return;
		ResetPlacement();
		// The redacting flag is reused for every area tool, and the stored action runs later with
		// the selected rectangle.
		redacting = true;
		areaCommand = action;
		Preview.Cursor = System.Windows.Input.Cursors.Cross;
		Status.Text = message;
	}
}
