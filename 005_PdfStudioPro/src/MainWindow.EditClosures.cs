/*
 * Small holder objects keep the state for one stamp, envelope, form or text operation so that a UI
 * handler or a cancellable job can reach it later. Stamps travel in two directions: StampStorage
 * encodes a bitmap to PNG and writes it with its size and angle as a JSON record in the stamp
 * directory, and StampPlacement decodes a record's PNG into a frozen frame and arms the window for
 * placement. Slow work goes through Task.Run, and the window's status text is set after the await
 * resumes. FormPreparationJob writes a new work file and commits it as a revision, deleting that
 * file if anything fails.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

public partial class MainWindow : Window
{
    private sealed class StampMenu
    {
        public MainWindow Owner;
        public StampMenuEntry[] stamps;

        /// <summary>
        /// The checks come after the picker is awaited, because the page may stop being editable or
        /// lose its image while the picker is open; any failed check leaves the window unchanged.
        /// </summary>
        internal async void RegisterStamp_Click(object sender, RoutedEventArgs e)
        {
            BitmapSource? bitmap = await Owner.ChooseImage();
            if (bitmap is null || !Owner.PagesEditable || Owner.image is null)
            {
                return;
            }

            // The normal image-insertion draft is reused; registeringStamp and the relabelled
            // title and apply button present it as stamp registration, and Stretch.Fill lets the
            // ghost follow width and height independently.
            Owner.BeginImageInsertion(new Point(0.32, 0.25), bitmap);
            Owner.registeringStamp = true;
            Owner.ImageGhost.Stretch = Stretch.Fill;
            Owner.ImageDraftTitle.Text = UiText.Get("Registra timbro");
            Owner.ApplyImageButton.Content = UiText.Get("Memorizza timbro");
            Owner.Status.Text = UiText.Get("Regola dimensioni e rotazione, poi fai clic su Memorizza timbro.");
        }

        internal async Task LoadStampsAsync(CancellationToken cancellation)
        {
            // The stamp records are read on a worker thread, and the stamps array is replaced only
            // once reading finishes.
            stamps = await Task.Run<StampMenuEntry[]>(ReadPersonalStamps);
        }
    }

    private sealed class StampPlacement
    {
        public PersonalStamp stamp;
        public StampMenu Menu;

        internal async void Stamp_Click(object sender, RoutedEventArgs e)
        {
            if (!Menu.Owner.PagesEditable)
            {
                return;
            }

            await Menu.Owner.Run(UiText.Get("Lettura del timbro…"), PrepareAsync, false);
        }

        internal Task PrepareAsync(CancellationToken cancellation)
        {
            using (MemoryStream stream = new(stamp.Png))
            {
                // OnLoad copies the pixels before the stream is disposed at the end of the using
                // block, and Freeze makes the frame immutable so it can be used from any thread.
                BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                frame.Freeze();
                // Earlier placement state is cleared first, then the frame and its stamp record
                // are kept until the user clicks a page.
                Menu.Owner.ResetPlacement();
                Menu.Owner.pendingImage = frame;
                Menu.Owner.pendingStamp = stamp;
                Menu.Owner.Preview.Cursor = Cursors.Cross;
                Menu.Owner.Status.Text = UiText.Get("Fai clic nella pagina per posizionare il timbro.");
                return Task.CompletedTask;
            }
        }
    }

    private sealed class StampStorage
    {
        public BitmapSource bitmap;
        public string name;
        public double width;
        public double height;
        public double angle;
        public MainWindow Owner;

        internal async Task StoreAsync(CancellationToken cancellation)
        {
            // The draft closes and the status changes only after Save returns, so a failed write
            // leaves the draft open.
            await Task.Run(Save);
            Owner.CloseImageDraft();
            Owner.Status.Text = UiText.Get("Timbro memorizzato.");
        }

        internal void Save()
        {
            byte[] png = ImageFiles.EncodePng(bitmap);
            Directory.CreateDirectory(StampDirectory);
            // Each stamp gets a fresh GUID name (format N is 32 hex digits without hyphens), so a
            // new stamp does not overwrite an existing record.
            string path = Path.Combine(StampDirectory, Guid.NewGuid().ToString("N") + ".json");
            // The record is written to a uniquely named temporary file beside the target and then
            // renamed, so the .json name appears only once the record is complete.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = File.Create(temporary))
                {
                    JsonSerializer.Serialize(stream, new PersonalStamp(name, width, height, angle, png), (JsonSerializerOptions?)null);
                }
                File.Move(temporary, path);
            }
            finally
            {
                // This runs on every path: after a successful move the temporary name no longer
                // exists, and after a failed write or move it is there to remove the partial file.
                TryDelete(temporary);
            }
        }
    }

    private sealed class EnvelopeExtraction
    {
        public string path;
        public SignedEnvelope item;
        public MainWindow Owner;

        internal async Task ExtractAsync(CancellationToken cancellation)
        {
            await Task.Run(Write);
            Owner.Status.Text = UiText.Get("Documento originale estratto dalla busta P7M.");
        }

        internal void Write()
        {
            // WriteAtomically is handed WriteContent, which receives the file name to fill with
            // the envelope's content bytes.
            WriteAtomically(path, WriteContent);
        }

        internal void WriteContent(string file)
        {
            File.WriteAllBytes(file, item.Content);
        }
    }

    private sealed class FormPreparationJob
    {
        public MainWindow Owner;
        public Revision source;
        public int page;

        internal async Task PrepareAsync(CancellationToken cancellation)
        {
            // The output path is made before the try block, so the catch below can delete it on
            // any failure, including cancellation, before rethrowing.
            string path = Owner.work.NewPath(".pdf");
            try
            {
                // Progress captures the UI context when it is built here, so reports from the
                // worker reach ReportProgress on that context.
                Progress<string> progress = new(ReportProgress);
                (int count, PdfEngine.Info? info) = await Task.Run(() =>
                {
                    int prepared = FormPreparation.Prepare(source.Path, path, progress, cancellation);
                    // The result is inspected only when fields were prepared; with zero fields
                    // info stays null, and the job ends with a status message and no commit.
                    return (prepared, prepared == 0 ? null : PdfEngine.Inspect(path, null));
                }, cancellation);
                // The token is checked again after the worker returns, so a late cancellation
                // still prevents the commit.
                cancellation.ThrowIfCancellationRequested();
                if (info is null)
                {
                    Owner.Status.Text = UiText.Get("Non sono stati riconosciuti campi sufficienti per la compilazione automatica.");
                    return;
                }

                // The new revision keeps the source's page and selection.
                Owner.Commit(new Revision(path, info, page, source.Selection), true, true);
                Owner.Status.Text = UiText.Format($"Modulo preparato · {count} campi. Fai clic sui campi per compilarli.");
            }
            catch
            {
                TryDelete(path);
                throw;
            }
        }

        internal void ReportProgress(string message)
        {
            Owner.Status.Text = message;
        }
    }

    private sealed class TextPick
    {
        public Revision source;
        public int page;
        public MainWindow Owner;
        public PdfEngine.TextTarget target;

        internal async Task PickAsync(CancellationToken cancellation)
        {
            target = await Task.Run(() => PdfEngine.PickText(source.Path, page, Owner.paragraphPoint, true, null), cancellation);
        }
    }

    private sealed partial class TextBandEditor
    {
        public string source;
        public int page;
        public PdfEngine.TextTarget target;
        public MainWindow Owner;
        public Point location;
        public bool move;

        internal (PdfEngine.TextFlow, PdfEngine.PageImage) ReadBand()
        {
            PdfEngine.TextFlow flow = PdfEngine.ReadEditableBand(source, page, target);
            // A paragraph's object indices are hidden together; without a paragraph list only the
            // style's own object is, for example Paragraph null and Index 7 give {7}.
            int[] objects = flow.Style.Paragraph ?? new[] { flow.Style.Index };
            // The cell rectangle is passed only when the text shares its cell; otherwise it is
            // null.
            Rect? cell = flow.Style.SharedCellText ? flow.Style.Cell : (Rect?)null;
            // The page is rendered without those objects, so the editor can draw the text over a
            // background that lacks the original.
            return (flow, PdfEngine.RenderWithoutObjects(source, page, objects, cell));
        }
    }
}
