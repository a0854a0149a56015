using CydeVan;
using CydeVan.Objects;

namespace PDFSecurityEngine
{
    /// <summary>
    /// Detects Additional Actions (/AA) in a PDF document: actions triggered by document, page,
    /// annotation or form field events.
    ///
    /// This class does not render PDFs and does not execute any content.
    /// </summary>
    public sealed class PdfAdditionalActionDetector
    {
        private static readonly PdfName AdditionalActionsKey = PdfName.Get("AA");

        private PdfAdditionalActionDetector()
        {
        }

        /// <summary>
        /// Determines whether any dictionary reachable from the catalog carries a non-null /AA
        /// entry.
        /// </summary>
        public static bool HasAdditionalActions(PdfDocument document)
        {
            // The same walk as the Launch action detector, with the same limit.
            return PdfLaunchActionDetector.AnyDictionary(document,
                dictionary => dictionary.Get(AdditionalActionsKey) != null);
        }
    }
}
