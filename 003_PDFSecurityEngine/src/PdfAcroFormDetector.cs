using CydeVan;
using CydeVan.Objects;

namespace PDFSecurityEngine
{
    /// <summary>
    /// Detects whether a PDF contains an interactive form (AcroForm).
    ///
    /// This is detection only.
    /// No rendering or executing.
    /// </summary>
    public sealed class PdfAcroFormDetector
    {
        private static readonly PdfName AcroFormKey = PdfName.Get("AcroForm");

        private PdfAcroFormDetector()
        {
        }

        /// <summary>
        /// The catalog's AcroForm entry counts when it is a dictionary, whether or not it lists
        /// any fields.
        /// </summary>
        public static bool HasAcroForm(PdfDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            return document.Catalog.Get(AcroFormKey) is PdfDictionary;
        }
    }
}
