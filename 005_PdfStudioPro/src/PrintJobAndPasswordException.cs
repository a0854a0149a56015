/*
 * Defines an immutable print request record and an IOException raised when a PDF needs a valid
 * password.
 */
using System.Collections.Generic;
using System.IO;

namespace PdfStudioPro;

internal sealed record PrintPdfJob(string Destination, int[] Pages, PdfPrintLayout Layout, PdfPrintScale Scale,
                             PrintArrangement Arrangement, IReadOnlyDictionary<int, PrintFrame> Frames);
internal sealed class PdfPasswordException : IOException
{
    public PdfPasswordException() : base("Il PDF richiede una password valida.")
    {
    }
}
