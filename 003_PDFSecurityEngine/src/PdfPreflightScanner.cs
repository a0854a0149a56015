using System.Security.Cryptography;
using CydeVan;

namespace PDFSecurityEngine;

/// <summary>
/// Performs non-destructive PDF preflight scanning.
///
/// This class:
/// - opens a PDF using CydeVan
/// - inspects document structures
/// - extracts suspicious metadata
/// - does not render the PDF
/// - does not execute JavaScript
/// - does not follow or open URLs
/// </summary>
public sealed class PdfPreflightScanner
{
    private PdfPreflightScanner()
    {
    }

    /// <summary>
    /// Scans a PDF file and returns detailed preflight information.
    /// </summary>
    /// <param name="filePath">
    /// Full path to the PDF file.
    /// </param>
    /// <param name="password">
    /// Optional password for encrypted PDFs.
    /// </param>
    /// <returns>
    /// A PdfPreflightResult object containing all detected indicators.
    /// </returns>
    public static PdfPreflightResult Scan(string filePath, string password = null)
    {
        // Both checks run before any hashing or parsing, so a bad path fails without opening
        // anything.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException(
                "A PDF file path is required.",
                nameof(filePath)
            );
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException(
                "The selected PDF does not exist.",
                filePath
            );
        }

        var result = new PdfPreflightResult();

        result.FileName = Path.GetFileName(filePath);
        // The file is read twice, once streamed for the hash and once in full for parsing below.
        result.Sha256 = CalculateSha256(filePath);

        // The whole file is loaded into memory. A null password means none was supplied. The
        // document is disposed when Scan returns, after every detector has run.
        using var document = PdfDocument.Open(
            File.ReadAllBytes(filePath),
            password
        );

        // If any detector throws, for example when the object graph limit is exceeded, the
        // exception leaves Scan and no partial result is returned.
        result.JavaScripts = PdfJavaScriptDetector.ExtractJavaScript(document);
        result.HasOpenAction = PdfOpenActionDetector.HasOpenAction(document);
        result.HasAdditionalActions = PdfAdditionalActionDetector.HasAdditionalActions(document);
        result.HasLaunchAction = PdfLaunchActionDetector.HasLaunchAction(document);
        result.EmbeddedFiles = PdfEmbeddedFileDetector.ExtractEmbeddedFiles(document);
        // This value is derived from the extracted list, so the flag and the count always agree.
        result.HasEmbeddedFiles = result.EmbeddedFiles.Count > 0;
        result.HasAcroForm = PdfAcroFormDetector.HasAcroForm(document);
        result.HasXfa = PdfXfaDetector.HasXfa(document);
        result.Urls = PdfUriDetector.ExtractUris(document);
        result.UrlCount = result.Urls.Count;

        return result;
    }

    /// <summary>
    /// Calculates the SHA-256 hash of a file.
    /// </summary>
    private static string CalculateSha256(string filePath)
    {
        string result;

        using (SHA256 sha = SHA256.Create())
        {
            using (FileStream stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            {
                byte[] hash = sha.ComputeHash(stream);

                // BitConverter produces "AB-CD-..." with uppercase pairs. Removing the dashes
                // leaves 64 uppercase hex characters for the 32-byte hash.
                result = BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        return result;
    }
}
