/*
 * Builds one PDF from a mixed list of files, keeping their order. PDFs are used as they are; every
 * other file is first converted to a temporary PDF in a work folder. The work folder lives until
 * assembly ends. When a password map is given, assembly goes through the authorized path.
 */
namespace PdfStudioPro;

/// <summary>Conversione di immagini, Office e documenti legacy in PDF temporanei, poi assemblati con i PDF originali in un unico file.</summary>
internal static class FileImport
{
    /// <summary>
    /// Dialog filter in description|pattern pairs; its extensions match those accepted by Supports.
    /// </summary>
    internal const string Filter = "File supportati|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.docx;*.xlsx;*.pptx;*.doc;*.xls;*.ppt|Documenti PDF|*.pdf|Immagini|*.png;*.jpg;*.jpeg;*.bmp|Documenti Office|*.docx;*.xlsx;*.pptx;*.doc;*.xls;*.ppt";
    internal static bool Supports(string file) => Path.GetExtension(file).ToLowerInvariant() is ".pdf" or ".png" or ".jpg" or ".jpeg" or ".bmp" or ".docx" or ".xlsx" or ".pptx" or ".doc" or ".xls" or ".ppt";

    internal static void CreatePdf(string[] files, string output, CancellationToken cancellation, IReadOnlyDictionary<string, string>? passwords = null)
    {
        using var workspace = new WorkFolder();
        var sources = new List<(string Path, int[] Pages)>();
        foreach (string @file in files)
        {
            // Checked before each file, so a cancel stops between conversions.
            cancellation.ThrowIfCancellationRequested();
            string extension = Path.GetExtension(@file).ToLowerInvariant();
            if (extension == ".pdf") { sources.Add((@file, null!)); continue; }
            string converted = workspace.NewPath(".pdf");
            // OfficeImports is asked first; .doc, .xls and .ppt go to LegacyOffice only when it
            // declines them.
            if (OfficeImports.Supports(@file)) OfficeImports.Write(@file, converted, cancellation);
            else if (extension is ".doc" or ".xls" or ".ppt") LegacyOffice.Write(@file, converted, cancellation);
            else if (extension is ".png" or ".jpg" or ".jpeg" or ".bmp") PdfEngine.FromImages(converted, ImageFiles.Load([@file]));
            else throw new InvalidOperationException(UiText.Format($"Formato non supportato: {Path.GetFileName(@file)}."));
            sources.Add((converted, null!));
        }
        cancellation.ThrowIfCancellationRequested();
        // Page selection is left null for every source.
        if (passwords is null) PdfEngine.Assemble(output, sources.ToArray());
        else PdfEngine.AssembleAuthorized(output, sources.ToArray(), passwords);
    }
}
