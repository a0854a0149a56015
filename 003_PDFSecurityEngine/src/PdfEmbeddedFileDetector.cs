using System.Security.Cryptography;
using CydeVan;

namespace PDFSecurityEngine
{
    /// <summary>
    /// Lists the files embedded in a PDF document (the /Names /EmbeddedFiles tree).
    /// The files are hashed in memory; none is written out or opened.
    /// </summary>
    public sealed class PdfEmbeddedFileDetector
    {
        private PdfEmbeddedFileDetector()
        {
        }

        /// <summary>
        /// Returns one entry per embedded file, in name-tree order. The list is empty, never null,
        /// when there are none.
        /// </summary>
        public static List<PdfEmbeddedFileInfo> ExtractEmbeddedFiles(PdfDocument document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            var files = new List<PdfEmbeddedFileInfo>();

            foreach (PdfAttachment attachment in document.Attachments)
            {
                var file = new PdfEmbeddedFileInfo
                {
                    FileName = attachment.FileName ?? string.Empty,
                    MimeSubtype = attachment.MimeType ?? "Unknown"
                };

                try
                {
                    byte[] data = attachment.GetData();
                    file.SizeBytes = data.LongLength;
                    file.Sha256 = Convert.ToHexString(SHA256.HashData(data));
                }
                catch (PdfException)
                {
                    // A file specification without an embedded stream is still listed, with the
                    // declared size (0 when none) and no hash.
                    file.SizeBytes = attachment.Size ?? 0;
                }

                files.Add(file);
            }

            return files;
        }
    }
}
