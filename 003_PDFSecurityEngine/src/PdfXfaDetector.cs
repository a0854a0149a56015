using CydeVan;
using CydeVan.Objects;

namespace PDFSecurityEngine
{
    /// <summary>
    /// Detects whether a PDF contains an XFA form.
    ///
    /// PDF AcroForm dictionaries can contain:
    /// - AcroForm/XFA
    ///
    /// This is detection only.
    /// No rendering or executing.
    /// </summary>
    public sealed class PdfXfaDetector
    {
        private static readonly PdfName AcroFormKey = PdfName.Get("AcroForm");
        private static readonly PdfName XfaKey = PdfName.Get("XFA");

        private PdfXfaDetector()
        {
        }

        /// <summary>
        /// Determines whether the PDF contains an XFA form.
        /// </summary>
        public static bool HasXfa(PdfDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // Only the catalog's AcroForm entry is inspected.
            var acroFormObject = document.Catalog.Get(AcroFormKey);

            if (acroFormObject == null)
            {
                return false;
            }

            // The reference is resolved only once. If it resolves to something other than a
            // dictionary, the check below fails and the result is false.
            if (acroFormObject is PdfReference reference)
            {
                acroFormObject = reference.Resolve();
            }

            if (acroFormObject is not PdfDictionary acroFormDictionary)
            {
                return false;
            }

            // Any non-null value under the XFA key counts, whatever its type.
            return acroFormDictionary.Get(XfaKey) != null;
        }
    }
}
