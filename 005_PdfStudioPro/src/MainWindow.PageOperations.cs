/*
 * Loads page thumbnails lazily and merges PDFs. Thumbnails render off the UI thread with the
 * password captured beforehand, and are set only while the same document is still open.
 * LoadThumbnailsAsync renders a window of up to eight pages around the current page and cancels
 * any earlier batch. Merge puts the open document first, checks passwords for every file through
 * CheckCombinationInUi, and then hands the list to Edit for assembly.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using Path = System.IO.Path;
using IoFile = System.IO.File;

namespace PdfStudioPro;

public partial class MainWindow
{
	private async void VisibleThumbnail(object sender, RoutedEventArgs e)
	{
		// Handles only images whose tile has no thumbnail yet.
		if (sender is not Image { DataContext: PageTile { Thumbnail: null } tile } || Current is not { } revision || closed) return;
		string? secret = password;
		int number = tile.Number;
		try
		{
			var rendered = await Task.Run(() => PdfEngine.RenderThumbnails(revision.Path, secret, [number - 1], CancellationToken.None));
			if (!closed && Current?.Path == revision.Path && rendered[0] is { } thumbnail) tile.SetThumbnail(thumbnail);
		}
		catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
	}

	private async Task LoadThumbnailsAsync()
	{
		thumbnailRequest?.Cancel();
		if (closed || Current is not { } loaded || PageIndex < 0) return;
		using var request = new CancellationTokenSource();
		try
		{
			thumbnailRequest = request;
			var target = tiles;
			string? secret = password;
			// The window starts two pages before PageIndex and holds at most 8 pages; for example,
			// PageIndex 5 in a 20-page file covers indices 3 to 10, minus those already rendered.
			var wanted = Enumerable.Range(Math.Max(PageIndex - 2, 0), Math.Min(8, target.Length - Math.Max(PageIndex - 2, 0)))
				.Where(index => target[index].Thumbnail is null).ToArray();
			if (wanted.Length == 0) return;
			var rendered = await Task.Run(() => PdfEngine.RenderThumbnails(loaded.Path, secret, wanted, request.Token));
			if (!request.IsCancellationRequested && !closed)
				for (int position = 0; position < wanted.Length; position++)
					if (rendered[position] is { } thumbnail) target[wanted[position]].SetThumbnail(thumbnail);
		}
		catch (OperationCanceledException) { }
		catch (IOException) { }
		catch (InvalidOperationException) { }
		finally
		{
			// The field is cleared only if no newer request has replaced this one.
			if (ReferenceEquals(thumbnailRequest, request)) thumbnailRequest = null;
		}
	}

	private async void Merge(object sender, RoutedEventArgs e)
	{
		if (!license.CanEdit || operation is not null || DraftInProgress) return;
		var dialog = new OpenFileDialog
		{
			Filter = "Documenti PDF (*.pdf)|*.pdf", Multiselect = true
		};
		if (dialog.ShowDialog(this) != true) return;
		var files = new List<string>();
		var selected = Current;
		if (selected is not null) files.Add(selected.Path);
		files.AddRange(dialog.FileNames);
		var passwords = await CheckCombinationInUi([.. files], selected?.Path, password, selected is null ? null : documentName + ".pdf");
		// Stops when the password check fails or the open document changed while the dialog was
		// shown.
		if (passwords is null || Current != selected) return;
		var sources = files.Select(path => (path, (int[]?)null)).ToArray();
		await Edit(UiText.Get("Documenti uniti."), Math.Max(0, PageIndex),
			output => PdfEngine.AssembleAuthorized(output, sources, passwords), CanEdit ? null : "Documenti uniti");
	}

	/// <summary>
	/// Runs CombinationPasswords under the busy indicator and returns null when it did not assign a
	/// result.
	/// </summary>
	private async Task<Dictionary<string, string>?> CheckCombinationInUi(string[] files, string? current = null, string? currentPassword = null, string? currentLabel = null)
	{
		Dictionary<string, string>? passwords = null;
		await Run(UiText.Get("Verifica dei PDF sorgente…"), async cancellation =>
			passwords = await CombinationPasswords(files, current, currentPassword, currentLabel, cancellation), true);
		return passwords;
	}
}
