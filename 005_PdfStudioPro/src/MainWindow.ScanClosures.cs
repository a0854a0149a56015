/*
 * State and worker callbacks for scan operations: raster redaction, straightening, scan previews
 * and splitting scanned pages. Rendering and rewriting run through Task.Run, and the results are
 * stored in fields that the dialogs read afterwards. ScanSplit draws a seam line across the fitted
 * preview and redraws it when the view resizes or the side option changes. ScanSplitOption records
 * whether every page is split and closes the dialog.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

public partial class MainWindow : Window
{
    private sealed partial class RasterRedaction
    {
        internal async Task ApplyAsync(CancellationToken cancellation)
        {
            // The catch deletes this output file on any failure or cancellation before rethrowing,
            // so an abandoned redaction leaves no work file.
            string output = Owner.work.NewPath(".pdf");
            try
            {
                // Progress is built on the UI thread, so status reports from the worker are posted
                // back there.
                Progress<string> progress = new(ReportProgress);
                PdfEngine.Info info = await Task.Run(() =>
                {
                    PdfEngine.RedactRaster(source.Path, output, page, normalized, progress, cancellation);
                    return PdfEngine.Inspect(output, null);
                }, cancellation);
                // The redacted revision is committed with no selection.
                Owner.Commit(new Revision(output, info, page, null), false, true);
                Owner.Status.Text = UiText.Get("Oscuramento applicato. Verifica la zona e salva la copia.");
            }
            catch
            {
                TryDelete(output);
                throw;
            }
        }

        internal void ReportProgress(string message)
        {
            Owner.Status.Text = message;
        }
    }

    private sealed class StraighteningPreview
    {
        public Revision current;
        public int[] pages;
        public PdfEngine.PageImage preview;
        public Straightening adjustment;

        internal async Task LoadPreviewAsync(CancellationToken cancellation)
        {
            // Only the first entry of pages is previewed, so pages must hold at least one index.
            preview = await Task.Run(() => PdfEngine.Render(current.Path, null, pages[0], 1.1, 1500000, ""), cancellation);
        }

        internal void Write(string output, CancellationToken cancellation)
        {
            PdfEngine.Straighten(current.Path, output, pages, adjustment, cancellation);
        }
    }

    private sealed class ScanPreview
    {
        public Revision source;
        public int index;
        public BitmapSource bitmap;

        internal async Task LoadAsync(CancellationToken token)
        {
            bitmap = await Task.Run(() => PdfEngine.ReadScanPreview(source.Path, index), token);
        }
    }

    private sealed class ScanSplit
    {
        public Revision source;
        public int index;
        public BitmapSource bitmap;
        public bool all;
        public Window dialog;
        public Grid view;
        public RadioButton side;
        public System.Windows.Shapes.Line seam;
        public int[] indices;
        public bool splitVertically;

        internal async Task LoadAsync(CancellationToken token)
        {
            bitmap = await Task.Run(() => PdfEngine.Render(source.Path, null, index, 1d, 1000, "").Bitmap, token);
        }

        internal void UpdateSeam()
        {
            // The smaller ratio fits the whole bitmap into the view; for a 600x400 view and a
            // 1200x1000 bitmap, scale is min(0.5, 0.4) = 0.4, giving a centred 480x400 image.
            double scale = Math.Min(view.ActualWidth / bitmap.PixelWidth, view.ActualHeight / bitmap.PixelHeight);
            double width = bitmap.PixelWidth * scale;
            double height = bitmap.PixelHeight * scale;
            double centerX = view.ActualWidth / 2d;
            double centerY = view.ActualHeight / 2d;
            // When the side option is checked the seam is vertical through the centre and spans
            // the image height; otherwise it is horizontal and spans the image width, never the
            // whole view.
            if (side.IsChecked == true)
            {
                seam.X1 = centerX;
                seam.Y1 = centerY - height / 2d;
                seam.X2 = centerX;
                seam.Y2 = centerY + height / 2d;
            }
            else
            {
                seam.X1 = centerX - width / 2d;
                seam.Y1 = centerY;
                seam.X2 = centerX + width / 2d;
                seam.Y2 = centerY;
            }
        }

        internal void View_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateSeam();
        }

        internal void Side_Checked(object sender, RoutedEventArgs e)
        {
            UpdateSeam();
        }

        /// <summary>
        /// Unchecking needs its own redraw, because it switches the seam back to horizontal.
        /// </summary>
        internal void Side_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateSeam();
        }

        internal void Write(string output, CancellationToken token)
        {
            PdfEngine.SplitScanPages(source.Path, output, indices, splitVertically, token);
        }
    }

    private sealed class ScanSplitOption
    {
        public bool entire;
        public ScanSplit Split;

        internal void Option_Click(object sender, RoutedEventArgs e)
        {
            // all is set first, because setting DialogResult closes the dialog and returns control
            // to the caller, which reads all afterwards.
            Split.all = entire;
            Split.dialog.DialogResult = true;
        }
    }
}
