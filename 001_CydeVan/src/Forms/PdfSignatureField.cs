/*
 * Models a signature field. It counts as signed once V holds a dictionary, and its Lock entry can
 * change only before that.
 */
using CydeVan.Images;
using CydeVan.Objects;
using CydeVan.Signatures;

namespace CydeVan.Forms;

public sealed class PdfSignatureField : PdfFormField
{
    internal PdfSignatureField(PdfAcroForm form, PdfDictionary d, string name, List<PdfWidget> w) : base(form, d, name, w) { }

    public bool IsSigned => Dictionary.GetDictionary(PdfName.V) is not null;
    /// <summary>The signature dictionary (when signed).</summary>
    public PdfDictionary? SignatureDictionary => Dictionary.GetDictionary(PdfName.V);
    /// <summary>/Lock dictionary (locks this and other fields after signing).</summary>
    public PdfFieldLock? Lock
    {
        get => PdfFieldLock.FromDictionary(Dictionary.GetDictionary(PdfName.Get("Lock")));
        set
        {
            if (IsSigned) throw new InvalidOperationException($"Signature field '{FullName}' is already signed.");
            // A lock is stored as a new document object built from its dictionary, while null
            // writes null for the entry.
            Dictionary[PdfName.Get("Lock")] = value is null ? null
                : Form.Document.AddObject(value.ToDictionary(PdfFieldLock.SigFieldLock));
        }
    }
    /// <summary>
    /// Reports the Name from the signature dictionary, "(signed)" when it has none, and null while
    /// unsigned. Signing goes through PdfSigner.
    /// </summary>
    public override string? Value { get => IsSigned ? SignatureDictionary?.GetText(PdfName.Name) ?? "(signed)" : null;
        set => throw new NotSupportedException("Use PdfSigner to sign a signature field."); }
}
