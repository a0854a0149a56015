using System.Windows;

namespace PdfStudioPro;

static partial class PdfEngine
{
    /// <summary>
    /// Sets the page's crop box to the area to keep, given as fractions of the displayed page;
    /// the content outside stays in the file but is no longer shown or printed.
    /// </summary>
    internal static void CropPage(string source, string output, int index, Rect area) =>
        Edit(source, output, (_, page) =>
        {
            // DevicePoint maps through the page's rotation and current crop box, so the corners
            // land in PDF user space whatever the page's orientation.
            Point first = DevicePoint(page, area.Left, area.Top), second = DevicePoint(page, area.Right, area.Bottom);
            Pdfium.FPDFPage_SetCropBox(page.Handle, (float)Math.Min(first.X, second.X), (float)Math.Min(first.Y, second.Y),
                (float)Math.Max(first.X, second.X), (float)Math.Max(first.Y, second.Y));
        }, index);
}
