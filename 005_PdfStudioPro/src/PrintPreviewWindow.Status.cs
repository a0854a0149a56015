using System.Windows;

namespace PdfStudioPro;

internal partial class PrintPreviewWindow
{
    /// <summary>
    /// Enables printing and print to PDF only when the pages, the sheet options and (for printing)
    /// the printer settings and copies are valid, and shows the first problem or a summary.
    /// </summary>
    private void RefreshStatus()
    {
        bool hasSheets = imposed.Sheets.Length > 0, laid = hasSheets && ReadLayout() is not null, copies = ReadCopies(out var count);
        PrintPdf.Visibility = canExportPdf ? Visibility.Visible : Visibility.Collapsed;
        PrintPdf.IsEnabled = canExportPdf && laid && displayedLayout is not null;
        PrintSubmit.IsEnabled = laid && copies && printerSettings is not null && PrinterPick.SelectedItem is WindowsPrinting.Destination;
        PrintStatus.Text = !hasSheets ? rangeError ?? UiText.Get("Nessuna pagina corrisponde alla selezione.")
            : !laid ? layoutError ?? ""
            : !copies ? UiText.Format($"Indica un numero di copie da 1 a {MaxCopies}.")
            : !string.IsNullOrEmpty(printerMessage) ? printerMessage
            : UiText.Format($"{pages.Length} pagine su {imposed.Sheets.Length} fogli · {count} copie");
    }
}
