/*
 * Builds a visible signature's normal appearance as a form XObject covering the widget rectangle,
 * turned with the page when KeepUpright asks for it. Apply fills the background and splits the
 * field between the image and the text by TextStripRatio. It insets both boxes, draws the text at
 * a given or fitted size, then draws the caller's Draw callback and the border on top. Finally it
 * points /AP /N at the XObject and, for a nonzero rotation, stores that rotation in /MK /R.
 */
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using CydeVan.Fonts;
using CydeVan.Forms;
using CydeVan.Graphics;
using CydeVan.Layout;
using CydeVan.Objects;

namespace CydeVan.Signatures;

/// <summary>Builds the normal appearance (/AP /N) of a visible signature from its <see cref="PdfSignatureAppearance"/>.</summary>
internal static class SignatureAppearanceBuilder
{
    /// <summary>
    /// Margin that Inset takes off every side of the image and text boxes.
    /// </summary>
    private const double Padding = 2;

    public static void Apply(PdfDocument document, PdfWidget widget, PdfSignatureOptions options,
        X509Certificate2? certificate, DateTimeOffset signingTime)
    {
        PdfSignatureAppearance appearance = options.Appearance;
        // Upright on a rotated page means turning the appearance with the page, as /MK /R records.
        int rotation = appearance.KeepUpright ? AppearanceGenerator.NormalizeRotation(widget.Page?.Rotation ?? 0) : 0;
        // Drawing below uses the w and h returned here, not the sides of the widget rectangle.
        PdfFormXObject xobject = AppearanceGenerator.CreateRotated(document, widget.Rect, rotation, out double w, out double h);
        // Only a null Text falls back to the default lines; an empty string draws no text and
        // gives the image the whole field.
        string text = appearance.Text ?? DefaultText(options, certificate, signingTime, appearance.DateFormat);
        var box = new PdfRectangle(0, 0, w, h);
        PdfRectangle textBox = box;

        using (PdfCanvas canvas = xobject.GetCanvas())
        {
            if (appearance.Background is { } background)
                canvas.DrawRectangle(0, 0, w, h, fill: background);
            if (appearance.Image is { } image)
            {
                // The text keeps its strip (TextStripRatio of the field) on the side away from the
                // image; without text the image takes the whole field.
                double ratio = text.Length == 0 ? 0 : Math.Clamp(appearance.TextStripRatio, 0, 1);
                // For an ImagePosition outside the four cases, the image and the text both keep
                // the full box.
                PdfRectangle imageBox = box;
                switch (appearance.ImagePosition)
                {
                    case SignatureImagePosition.Left:
                        // For example, with w = 200 and ratio 0.4, the image gets x 0..120 and the
                        // text gets x 120..200.
                        imageBox = new PdfRectangle(0, 0, w * (1 - ratio), h);
                        textBox = new PdfRectangle(imageBox.Right, 0, w, h);
                        break;
                    case SignatureImagePosition.Right:
                        textBox = new PdfRectangle(0, 0, w * ratio, h);
                        imageBox = new PdfRectangle(textBox.Right, 0, w, h);
                        break;
                    case SignatureImagePosition.Top:
                        textBox = new PdfRectangle(0, 0, w, h * ratio);
                        imageBox = new PdfRectangle(0, textBox.Top, w, h);
                        break;
                    case SignatureImagePosition.Bottom:
                        imageBox = new PdfRectangle(0, 0, w, h * (1 - ratio));
                        textBox = new PdfRectangle(0, imageBox.Top, w, h);
                        break;
                }
                imageBox = Inset(imageBox);
                // Inset never gives a negative size, but a side shorter than twice the padding
                // collapses to zero, and this check then skips the drawing.
                if (imageBox.Width > 0 && imageBox.Height > 0)
                    canvas.DrawImage(image, imageBox);
            }

            textBox = Inset(textBox);
            if (text.Length > 0 && textBox.Width > 0 && textBox.Height > 0)
            {
                PdfFont font = appearance.Font ?? PdfStandardFont.Helvetica;
                // A FontSize of zero or less means the size is fitted to the box.
                double size = appearance.FontSize > 0 ? appearance.FontSize : FitSize(text, font, textBox);
                canvas.DrawTextBox(text, font, size, textBox, TextAlignment.Left, VerticalAlignment.Middle, appearance.TextColor);
            }

            // Runs after the image and text and before the border, in the w-by-h space of the
            // appearance.
            appearance.Draw?.Invoke(canvas, w, h);

            // Inset by half a unit so that the 1-unit line stays inside the box.
            if (appearance.Border is { } border)
                canvas.DrawRectangle(0.5, 0.5, w - 1, h - 1, border, null, 1);
        }

        // Replaces any earlier /AP dictionary, including its /D and /R appearances.
        widget.Dictionary[PdfName.AP] = new PdfDictionary { [PdfName.N] = xobject.Reference };
        if (rotation != 0)
        {
            var mk = widget.Dictionary.GetDictionary(PdfName.MK);
            if (mk is null) widget.Dictionary[PdfName.MK] = mk = new PdfDictionary();
            mk.Set(PdfName.Get("R"), rotation);
        }
    }

    /// <summary>The signer, the signing time and, when given, the reason and location, one per line.</summary>
    private static string DefaultText(PdfSignatureOptions options, X509Certificate2? certificate, DateTimeOffset signingTime, string dateFormat)
    {
        var lines = new List<string>();
        string? signer = options.SignerName ?? certificate?.GetNameInfo(X509NameType.SimpleName, false);
        if (!string.IsNullOrEmpty(signer))
            lines.Add("Digitally signed by " + signer);
        // The date line is always added, so the default text is never empty.
        lines.Add("Date: " + signingTime.ToString(dateFormat, CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(options.Reason))
            lines.Add("Reason: " + options.Reason);
        if (!string.IsNullOrEmpty(options.Location))
            lines.Add("Location: " + options.Location);
        return string.Join("\n", lines);
    }

    /// <summary>The largest size from 24 pt down in half points (4 pt at least) at which the text fits the box.</summary>
    private static double FitSize(string text, PdfFont font, PdfRectangle box)
    {
        // Tries 24, 23.5, … down to 4.5; when none fits, 4 is returned even though the text then
        // overflows the box.
        for (double size = 24; size > 4; size -= 0.5)
            if (TextLayout.MeasureHeight(text, font, size, box.Width) <= box.Height)
                return size;
        return 4;
    }

    /// <summary>
    /// For example, (0, 0, 3, 10) becomes (2, 2, 2, 8): the right edge is clamped to the left,
    /// which gives width 0.
    /// </summary>
    private static PdfRectangle Inset(PdfRectangle r) =>
        new(r.Left + Padding, r.Bottom + Padding, Math.Max(r.Left + Padding, r.Right - Padding), Math.Max(r.Bottom + Padding, r.Top - Padding));
}
