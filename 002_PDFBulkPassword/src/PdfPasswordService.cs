/*
 * Writes a password-protected copy of one PDF to a new file with the CydeVan library, leaving the
 * input untouched. ProtectPdf validates the paths and password first, then opens, encrypts and
 * saves the document, then checks that the output is a file that is not empty. If any step after
 * validation fails, it deletes the output file and raises a PdfProtectionException.
 */
using System;
using System.IO;
using CydeVan;
using CydeVan.Security;

namespace PDFBulkPassword
{
    public sealed class PdfPasswordService
    {
        /// <summary>
        /// Every member is static, so a private constructor stops anyone from creating an instance.
        /// </summary>
        private PdfPasswordService()
        {
        }

        public static void ProtectPdf(
            string inputPdfPath,
            string outputPdfPath,
            string password)
        {
            // Validation runs outside the try block, so its failures never reach
            // DeleteIncompleteOutput. For example, an output file that already exists causes a
            // throw here and is left in place.
            ValidateInput(
                inputPdfPath,
                outputPdfPath,
                password);

            // Full paths are resolved once, so opening, saving, verifying and deleting all refer
            // to the same files.
            string fullInputPath = Path.GetFullPath(inputPdfPath);
            string fullOutputPath = Path.GetFullPath(outputPdfPath);

            try
            {
                using (var document = PdfDocument.Open(fullInputPath))
                {
                    // The given password becomes the user password, and the algorithm is set to
                    // AES-256.
                    var options = new PdfEncryptionOptions
                    {
                        UserPassword = password,
                        OwnerPassword = string.Empty,
                        Algorithm = PdfEncryptionAlgorithm.Aes256
                    };

                    document.Encrypt(options);
                    document.Save(fullOutputPath);
                }

                // The check runs after the using block has disposed the document, so it looks at
                // the file as saved.
                VerifyOutput(fullOutputPath);
            }
            catch (PdfProtectionException)
            {
                // VerifyOutput's own exceptions land here. Any partial or empty output is removed,
                // and the original message is kept.
                DeleteIncompleteOutput(fullOutputPath);
                throw;
            }
            catch (UnauthorizedAccessException exception)
            {
                DeleteIncompleteOutput(fullOutputPath);

                throw new PdfProtectionException(
                    "Access to the input or output PDF was denied.",
                    exception);
            }
            catch (IOException exception)
            {
                DeleteIncompleteOutput(fullOutputPath);

                throw new PdfProtectionException(
                    "Unable to read or write the PDF file.",
                    exception);
            }
            catch (Exception exception)
            {
                // Failures of any other kind from the library also remove the output and are
                // reported as PdfProtectionException.
                DeleteIncompleteOutput(fullOutputPath);

                throw new PdfProtectionException(
                    "Unable to apply password protection to the PDF.",
                    exception);
            }
        }

        /// <summary>
        /// The checks run in order and the first failure throws. The input must exist and end in
        /// .pdf, the output must end in .pdf, be a different path, sit in an existing directory and
        /// not exist yet, and the password must be non-empty.
        /// </summary>
        private static void ValidateInput(
            string inputPdfPath,
            string outputPdfPath,
            string password)
        {
            if (string.IsNullOrWhiteSpace(inputPdfPath))
            {
                throw new PdfProtectionException(
                    "An input PDF path was not specified.");
            }

            if (!File.Exists(inputPdfPath))
            {
                throw new PdfProtectionException(
                    "Input PDF file not found.");
            }

            if (!Path.GetExtension(inputPdfPath).Equals(
                    ".pdf",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new PdfProtectionException(
                    "The input file must have a .pdf extension.");
            }

            if (string.IsNullOrWhiteSpace(outputPdfPath))
            {
                throw new PdfProtectionException(
                    "An output PDF path was not specified.");
            }

            if (!Path.GetExtension(outputPdfPath).Equals(
                    ".pdf",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new PdfProtectionException(
                    "The output file must have a .pdf extension.");
            }

            string fullInputPath = Path.GetFullPath(inputPdfPath);
            string fullOutputPath = Path.GetFullPath(outputPdfPath);

            // The comparison ignores case, so "a.pdf" and "A.PDF" in the same folder count as the
            // same path and are rejected.
            if (fullInputPath.Equals(
                    fullOutputPath,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new PdfProtectionException(
                    "The input and output PDF paths must be different.");
            }

            string outputDirectory = Path.GetDirectoryName(fullOutputPath);

            if (string.IsNullOrWhiteSpace(outputDirectory) ||
                !Directory.Exists(outputDirectory))
            {
                throw new PdfProtectionException(
                    "The output directory does not exist.");
            }

            // This refuses to overwrite, so an earlier protected copy is never replaced.
            if (File.Exists(fullOutputPath))
            {
                throw new PdfProtectionException(
                    "Protected PDF already exists.");
            }

            if (string.IsNullOrEmpty(password))
            {
                throw new PdfProtectionException(
                    "A password was not specified.");
            }
        }

        /// <summary>
        /// Confirms that Save produced a file with at least one byte. It throws
        /// PdfProtectionException otherwise.
        /// </summary>
        private static void VerifyOutput(string outputPdfPath)
        {
            if (!File.Exists(outputPdfPath))
            {
                throw new PdfProtectionException(
                    "The protected PDF was not created.");
            }

            var fileInfo = new FileInfo(outputPdfPath);

            if (fileInfo.Length == 0)
            {
                throw new PdfProtectionException(
                    "The protected PDF is empty.");
            }
        }

        /// <summary>
        /// Best-effort cleanup. Errors during deletion are swallowed, so the exception that
        /// triggered the cleanup is the one the caller sees.
        /// </summary>
        private static void DeleteIncompleteOutput(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The single error type ProtectPdf raises. The inner exception holds the underlying I/O,
    /// access or library error when there is one.
    /// </summary>
    public class PdfProtectionException : Exception
    {
        public PdfProtectionException(string message)
            : base(message)
        {
        }

        public PdfProtectionException(
            string message,
            Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
