/*
 * Runs PDF edits, renders and saves on the thread pool, then applies the results to the window's
 * state on the UI thread. Most edits write a new file under the work area and delete it if
 * anything throws. Widget and image edits also drop their result if the user moved to another
 * revision or page while the work ran. Saves go through the version store, with a fingerprint
 * check when the target is the open file. Support requests reuse one Id until their content
 * changes.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PdfStudioPro
{
    public partial class MainWindow : Window
    {
        async Task ApplyWidgetEntryAsync(Revision source, int page, WriteableBitmap preview, ProfessionalPdf.Widget widget, ProfessionalPdf.Widget[] previous, string value, int width, int height, ThumbnailTargets thumbnailTargets, CancellationToken cancellation)
        {
            // The new revision file lives here; the catch below deletes it on any failure before
            // rethrowing.
            string path = work.NewPath(".pdf");
            try
            {
                var fresh = await Task.Run(() =>
                {
                    var regions = ProfessionalPdf.SetWidgetValue(source.Path, path, page, widget, value);
                    var updated = ProfessionalPdf.ReadWidgets(path, page, null);
                    // Repaint areas join the old bounds of the widgets, the new bounds of every
                    // widget sharing the edited field's name, and the edited widget itself,
                    // deduplicated. This lets linked fields and moved boxes repaint both where
                    // they were and where they are now.
                    Rect[] areas = previous.Concat(updated.Where(item => item.Field.Name == widget.Field.Name)).Select(item => item.Bounds).Append(widget.Bounds).Distinct().ToArray();
                    return (updated, Pixels: PdfEngine.RenderWidgetRegions(path, page, width, height, areas), regions);
                }, cancellation);
                // If the revision, page or preview bitmap changed during the await, the result
                // belongs to a view that is gone, so the file is deleted and nothing is applied.
                if (Current != source || PageIndex != page || !ReferenceEquals(image?.Bitmap, preview))
                {
                    TryDelete(path);
                    return;
                }
                // The stride of Width * 4 bytes assumes four bytes per pixel in the preview
                // bitmap.
                foreach (var region in fresh.Pixels) preview.WritePixels(region.Area, region.Pixels, region.Area.Width * 4, 0);
                activeWidgets = fresh.updated;
                CloseWidgetEntry();
                RememberRevision(new Revision(path, source.Info, page, source.Selection));
                version = history.Count - 1;
                savedValue = true;
                Status.Text = UiText.Get("Campo compilato.");
                Viewport.Focus();
                RefreshWidgetThumbnails(path, thumbnailTargets, fresh.regions);
                LoadThumbnailsAsync();
            }
            catch { TryDelete(path); throw; }
        }

        async Task<string> SubmitSupportRequestAsync(string[] values)
        {
            Uri? endpoint;
            // An IOException while reading the endpoint is treated the same as having no endpoint
            // configured.
            try { endpoint = SupportClient.ReadEndpoint(); }
            catch (IOException) { endpoint = null; }
            if (endpoint is null) return "Il servizio di assistenza non è configurato per questa installazione.";
            var request = new SupportClient.Request(supportRequestId, values[0].Trim(), values[1].Trim(), values[2].Trim(),
                typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "");
            // A repeat of the same request keeps supportRequestId; a changed request gets a new
            // Guid, stored in both the field and the request. For example, resending unchanged
            // text reuses the Id, and editing the subject issues a new one.
            if (supportRequest is not null && supportRequest != request) request = request with { Id = supportRequestId = Guid.NewGuid() };
            supportRequest = request;
            return await SupportClient.SubmitAsync(endpoint, request);
        }

     async Task BeginInteractiveMarkupAsync(Revision current, int page, CydeVan.TextMarkupType type)
        {
            var glyphs = await Task.Run(() => PdfEngine.ReadGlyphs(current.Path, page));
            // With no glyphs, markup mode is never entered, so markupType and textGlyphs keep
            // their previous values.
            if (glyphs.Length == 0) { Status.Text = UiText.Get("Questa pagina non contiene testo selezionabile. Usa l’OCR per una scansione."); return; }
            markupType = type; textGlyphs = glyphs; Preview.Cursor = Cursors.IBeam;
            Status.Text = UiText.Get(type switch { CydeVan.TextMarkupType.Underline => "Trascina sul testo da sottolineare. Esc annulla.", CydeVan.TextMarkupType.StrikeOut => "Trascina sul testo da barrare. Esc annulla.", _ => "Trascina il mouse sul testo da evidenziare. Esc annulla." });
        }

        async Task<bool> WriteCurrentRevisionAsync(Revision current, string destination, string? expected)
        {
            // The hash is taken from the revision file, which is the file copied to the
            // destination. It becomes the fingerprint later saves compare against.
            var (fingerprint, overwrote) = await Task.Run(() => (DocumentVersions.HashFile(current.Path), versionHistory.Save(
                destination, staging => File.Copy(current.Path, staging), expected, false)));
            saved = current.Path;
            documentName = Path.GetFileNameWithoutExtension(destination);
            filePath = destination;
            fileFingerprint = fingerprint;
            Status.Text = SavedVersionStatus(destination, overwrote);
            // The method returns true on every completed path; failures surface as exceptions from
            // the store.
            return true;
        }

        Task<PdfEngine.PageImage> RenderCurrentPageAsync(Revision current, int page, string? secret, string? search)
        {
            return Task.Run(() => PdfEngine.Render(current.Path, secret, page, 2, 2600, search));
        }

        async Task<(int, string)> ReadXfaFieldAsync(Revision source, int page, Point location)
        {
            return await Task.Run(() => PdfEngine.XfaField(source.Path, page, location));
        }

        static void WriteXfaField(Revision source, string output, int page, Point location, string text) =>
            PdfEngine.UpdateXfa(source.Path, output, page, location, text);

        static Task<BitmapSource> LoadImageFileAsync(OpenFileDialog file) =>
            Task.Run(() => ImageFiles.Load([file.FileName])[0]);

        async Task BeginImageEditAsync(string source, int page, Point point, BitmapSource existing, CancellationToken cancellation)
        {
            var picked = await Task.Run(() => PdfEngine.PickImage(source, page, point, false), cancellation);
            // A null pick ends the edit with only a status message, so no draft state is touched.
            if (picked is null) { Status.Text = UiText.Get("Nessun elemento modificabile in quel punto."); return; }
            var field = picked.Bounds;
            var (rendered, bitmap) = await Task.Run<(PdfEngine.PageImage, BitmapSource)>(() =>
            {
                // For a scanned region the object is removed into a throwaway file and that file
                // is rendered as the background. The stage folder is disposed when the lambda
                // returns.
                if (picked.ScanRegion.HasValue)
                {
                    using var stage = new WorkFolder();
                    string cleanup = stage.NewPath(".pdf");
                    PdfEngine.TransformImage(source, cleanup, page, picked, field, true, 0);
                    return (PdfEngine.Render(cleanup, null, page, 2, 2600, ""), PdfEngine.CopyImage(source, null, page, picked, false, false));
                }
                var withoutObject = PdfEngine.RenderWithoutObject(source, page, picked.Index);
                // If copying the image fails and the pick has no frame, the code falls through and
                // crops the current preview instead.
                try { return (withoutObject, PdfEngine.CopyImage(source, null, page, picked, false, true)); }
                catch (InvalidOperationException) when (picked.Frame is null) { }
                // Bounds are fractions of the page, scaled to preview pixels. For example, X =
                // 0.25 on a 1000 px bitmap gives left 250, and Width = 0.1 gives 100, clamped
                // between 1 and the 750 px left.
                int left = (int)Math.Floor(field.X * existing.PixelWidth);
                int top = (int)Math.Floor(field.Y * existing.PixelHeight);
                var area = new Int32Rect(left, top,
                    Math.Clamp((int)Math.Ceiling(field.Width * existing.PixelWidth), 1, existing.PixelWidth - left),
                    Math.Clamp((int)Math.Ceiling(field.Height * existing.PixelHeight), 1, existing.PixelHeight - top));
                var crop = new CroppedBitmap(existing, area);
                // Freezing lets the bitmap built on a worker thread be used by the UI thread.
                crop.Freeze();
                return (withoutObject, crop);
            }, cancellation);
            // The draft opens only if the same file and page are still shown and no other draft is
            // running.
            if (Current?.Path != source || PageIndex != page || DraftInProgress) return;
            // The current preview is kept so the page can be restored when the draft closes.
            imageBeforeDraft = Preview.Source as BitmapSource;
            Preview.Source = rendered.Bitmap; imageTarget = picked;
            // A framed image keeps its frame's bounds and rotation; otherwise the picked bounds
            // are used with no angle.
            editingLineShape = picked.LineShape; draftBounds = picked.Frame?.Bounds ?? field; draftImageAngle = picked.Frame?.Angle ?? 0;
            ImageGhost.Stretch = Stretch.Fill; ImageGhost.Source = bitmap;
            ShowImageDraft(true);
        }

        async Task UpdateTransformedImageAsync(Revision source, int page, PdfEngine.ImageTarget? target, BitmapSource? replacement, bool line, Rect bounds, double angle, bool stretch, bool remove)
        {
            string output = work.NewPath(".pdf");
            try
            {
                PdfEngine.Info info = await Task.Run(() =>
                {
                    // With no target, the replacement is a new insertion, either as a line shape
                    // or as an image.
                    if (target is null && replacement is not null)
                    {
                        if (line) PdfEngine.InsertLineShape(source.Path, output, page, bounds, replacement, angle);
                        else ProfessionalPdf.InsertImage(source.Path, output, page, bounds, replacement, angle, stretch);
                    }
                    else if (target is not null && replacement is not null && !remove)
                    {
                        // Replacing an object first removes it into a staged file, then inserts
                        // the new image at the same bounds, unstretched.
                        using var stage = new WorkFolder();
                        string cleanup = stage.NewPath(".pdf");
                        PdfEngine.TransformImage(source.Path, cleanup, page, target, bounds, true, 0);
                        ProfessionalPdf.InsertImage(cleanup, output, page, bounds, replacement, angle, false);
                    }
                    else if (target is not null) PdfEngine.TransformImage(source.Path, output, page, target, bounds, remove, angle);
                    return PdfEngine.Inspect(output);
                });
                CloseImageDraft();
                Commit(new Revision(output, info, page, source.Selection), true, true);
                Status.Text = remove ? UiText.Get("Immagine rimossa.") : target is null ? UiText.Get("Immagine inserita.") : UiText.Get("Immagine aggiornata.");
            }
            catch { TryDelete(output); throw; }
        }

        async Task SaveAsAsync(Action<(string Target, CancellationToken Token)> action, string target, string busyMessage = "Salvataggio in corso…", bool openResult = false)
        {
            // Without editing rights the call does nothing and shows no message.
            if (!license.CanEdit) return;
            bool savedOutput = false;
            bool pdf = Path.GetExtension(target).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
            // An expected fingerprint is passed only when overwriting the file that is open; other
            // targets are saved with none.
            string? expected = string.Equals(target, filePath, StringComparison.OrdinalIgnoreCase) ? fileFingerprint : null;
            await Run(busyMessage, async cancellation =>
            {
                // The output is staged in the work area; the version store then copies it over the
                // target and keeps the file it replaces. A failed store leaves the document state
                // as it was, and Run reports the failure.
                string staging = work.NewPath(Path.GetExtension(target));
                action((staging, cancellation));
                // If the action wrote no file, the save ends quietly and neither status nor
                // document state changes.
                if (!File.Exists(staging)) return;
                bool cleaned = await Task.Run(() => versionHistory.Save(target, path => File.Copy(staging, path), expected));
                savedOutput = true;
                if (pdf)
                {
                    // Only PDF saves rebind the window to the target; other exports leave the open
                    // document's path and name as they were. The fingerprint is rehashed from the
                    // target after the copy.
                    saved = Current!.Path; filePath = target; documentName = Path.GetFileNameWithoutExtension(target); fileFingerprint = DocumentVersions.HashFile(target); RecordRecent(target);
                }
                Status.Text = SavedVersionStatus(target, cleaned);
            }, true);
            // The result is opened only after a save that got through and while the window is
            // still open.
            if (savedOutput && openResult && !closed)
            {
                if (pdf) await OpenFileAsync(target, true);
                else
                {
                    // The file opens through the shell's default handler, and the returned Process
                    // is disposed at once because it is not used.
                    try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose(); }
                    catch (Win32Exception) { Status.Text = UiText.Format($"File salvato · {target}. Non è stato possibile aprirlo automaticamente."); }
                    catch (InvalidOperationException) { Status.Text = UiText.Format($"File salvato · {target}. Non è stato possibile aprirlo automaticamente."); }
                }
            }
        }
    }
}
