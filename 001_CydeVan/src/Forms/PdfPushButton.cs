using CydeVan.Graphics;
using CydeVan.Images;
using CydeVan.Objects;

namespace CydeVan.Forms;

public sealed class PdfPushButton : PdfFormField
{
    internal PdfPushButton(PdfAcroForm form, PdfDictionary d, string name, List<PdfWidget> w) : base(form, d, name, w) { }

    /// <summary>
    /// Only the caption of the first widget is read, even when several widgets have their own.
    /// </summary>
    public string? Caption => Widgets.FirstOrDefault()?.Dictionary.GetDictionary(PdfName.MK)?.GetText(PdfName.Get("CA"));

    /// <summary>Sets the button face (and optionally a caption) as the normal appearance.</summary>
    public void SetAppearance(PdfImage? icon, string? caption = null)
    {
        // Every widget gets the same face; a null icon with a null caption is passed on as is.
        foreach (var w in Widgets)
            Form.SetPushButtonAppearance(w.Dictionary, icon, caption);
    }
    /// <summary>Sets an icon as button face.</summary>
    public void SetImage(PdfImage image) => SetAppearance(image);
}
