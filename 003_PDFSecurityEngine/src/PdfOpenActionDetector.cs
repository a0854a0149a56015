using CydeVan;
using CydeVan.Objects;

namespace PDFSecurityEngine
{
    /// <summary>
    /// Detects whether a PDF contains an OpenAction in its catalog.
    /// This does not execute actions.
    /// </summary>
    public sealed class PdfOpenActionDetector
    {
        private static readonly PdfName OpenActionKey = PdfName.Get("OpenAction");

        private PdfOpenActionDetector()
        {
        }

        /// <summary>
        /// Any non-null value under the catalog's OpenAction key counts. The value is neither
        /// resolved nor checked for what kind of action it is.
        /// </summary>
        public static bool HasOpenAction(PdfDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            var openAction = document.Catalog.Get(OpenActionKey);
            return openAction != null;
        }
    }
}
