namespace CydeVan.Forms;

/// <summary>
/// The XFA part of a form (/AcroForm /XFA): its XDP packets (template, datasets, config, ...),
/// stored either as one stream or as an array of name/stream pairs.
/// </summary>
public sealed class XfaForm {
    private readonly PdfAcroForm _form;

    internal XfaForm(PdfAcroForm form) => _form = form;
}
