/*
 * Adds native form fields to a PDF whose visual layout looks like a form. Documents that are
 * protected, signed, XFA-based or already AcroForm are left alone and 0 is returned. Otherwise
 * every page is rendered and scanned by FormRecognition. Fewer than three fields in total also
 * returns 0. In every 0 case no output is written. When enough fields are found, a copy is written
 * with a text field or checkbox for each detected field, and the count of added fields is
 * returned.
 */
using CydeVan.Forms;
using DetectedField = PdfStudioPro.FormRecognition.Field;

namespace PdfStudioPro;

/// <summary>Trasforma form visivi coerenti in campi AcroForm nativi senza alterare documenti cifrati, firmati o già digitalizzati.</summary>
internal static class FormPreparation
{
    internal static int Prepare(string source, string output, IProgress<string>? progress, CancellationToken token)
    {
        PdfEngine.Info? info = PdfEngine.Inspect(source);
        if (info is null || info.Protected || info.Signatures != 0 || info.Xfa || info.AcroForm) return 0;
        var pages = new List<(int Index, DetectedField[] Fields)>();
        // Opened once and kept open for the whole loop, so recognition can read each page through
        // it.
        using var native = CydeVan.PdfDocument.Open(source);
        for (int index = 0; index < info.Pages; index++)
        {
            token.ThrowIfCancellationRequested();
            progress?.Report(UiText.Format($"Riconoscimento modulo · pagina {index + 1} di {info.Pages}"));
            var rendered = PdfEngine.Render(source, null, index, 2.8, 2500, "");
            // The native page API is 1-based, while the loop index is 0-based.
            var fields = FormRecognition.Detect(rendered, PdfEngine.ReadGlyphs(source, index), token, native.GetPage(index + 1));
            if (fields.Length != 0) pages.Add((index, fields));
        }
        int total = pages.Sum(page => page.Fields.Length);
        // With two detections in the whole document, for example, nothing is written and 0 is
        // returned.
        if (total < 3) return 0;
        token.ThrowIfCancellationRequested();
        ProfessionalPdf.Modify(source, output, doc =>
        {
            var form = doc.GetOrCreateForm();
            foreach (var (index, fields) in pages)
            {
                var page = doc.GetPage(index + 1);
                for (int fieldIndex = 0; fieldIndex < fields.Length; fieldIndex++)
                {
                    token.ThrowIfCancellationRequested();
                    var field = fields[fieldIndex];
                    var rect = ProfessionalPdf.Position(page, field.Bounds);
                    // Unique, sortable names built from page and position: page index 0, field
                    // index 4 gives "P001_005".
                    string name = FormattableString.Invariant($"P{index + 1:D3}_{fieldIndex + 1:D3}");
                    if (field.CheckBox)
                        form.AddCheckBox(page, name, rect).ToolTip = field.Label;
                    else
                    {
                        var text = form.AddTextField(page, name, rect, "", field.Slots > 0 ? 8 : 0);
                        text.ToolTip = field.Label;
                        if (field.Slots > 0)
                        {
                            // A comb field holds exactly Slots characters, spread evenly across
                            // the boxes. The appearance is regenerated after the flag changes so
                            // the display matches.
                            text.MaxLength = field.Slots;
                            text.Flags |= FieldFlags.Comb;
                            text.RegenerateAppearance();
                        }
                    }
                }
            }
        });
        // Equals the number of fields added to the output.
        return total;
    }
}
