/*
 * Reads a two-column CSV that maps PDF base names to passwords, and looks up the password for a
 * given PDF path. Load checks the header and every record, then returns a case-insensitive
 * dictionary. TryGetPassword reduces a path to its base name the same way, so its results match
 * the keys Load stores. Any failure while loading is raised as a PasswordFileException, with
 * low-level I/O errors wrapped inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace PDFBulkPassword
{
    public sealed class PasswordFileService
    {
        /// <summary>
        /// Every member is static, so a private constructor stops anyone from creating an instance.
        /// </summary>
        private PasswordFileService()
        {
        }

        /// <summary>
        /// Parses the whole file before returning, so one bad record rejects the entire file. It
        /// never returns an empty dictionary; it throws instead.
        /// </summary>
        public static Dictionary<string, string> Load(string passwordFilePath)
        {
            if (string.IsNullOrWhiteSpace(passwordFilePath))
            {
                throw new PasswordFileException("A password file path was not specified.");
            }

            if (!File.Exists(passwordFilePath))
            {
                throw new PasswordFileException("Password file not found.");
            }

            try
            {
                // Keys compare case-insensitively, so "Report" and "REPORT" count as the same
                // entry, both for the duplicate check and for later lookups.
                var passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                using (var parser = new TextFieldParser(passwordFilePath))
                {
                    // Quoted fields let a password contain commas. With TrimWhiteSpace, the parser
                    // already trims every field, passwords included.
                    parser.TextFieldType = FieldType.Delimited;
                    parser.SetDelimiters(",");
                    parser.HasFieldsEnclosedInQuotes = true;
                    parser.TrimWhiteSpace = true;

                    // An empty file is reported here, before ReadFields is asked for a header that
                    // is not there.
                    if (parser.EndOfData)
                    {
                        throw new PasswordFileException("Password file is empty.");
                    }

                    string[] headers = parser.ReadFields();

                    // The header is checked for its column count first, so the name checks below
                    // can safely index headers[0] and headers[1].
                    if (headers == null || headers.Length != 2)
                    {
                        throw new PasswordFileException("Password file must contain exactly two columns: filename,password.");
                    }

                    string filenameHeader = headers[0].Trim();
                    string passwordHeader = headers[1].Trim();

                    if (!filenameHeader.Equals("filename", StringComparison.OrdinalIgnoreCase) ||
                        !passwordHeader.Equals("password", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new PasswordFileException("Password file header must be: filename,password.");
                    }

                    // The header counts as 1, and each record read adds one. The messages then
                    // give the record's position with the header included.
                    var lineNumber = 1;

                    while (!parser.EndOfData)
                    {
                        lineNumber++;

                        string[] fields;

                        try
                        {
                            fields = parser.ReadFields();
                        }
                        catch (MalformedLineException)
                        {
                            throw new PasswordFileException(
                                "Malformed CSV data on line " + lineNumber + ".");
                        }

                        // A row that yields a single blank field is skipped rather than treated as
                        // a one-column error.
                        if (fields == null || fields.Length == 1 && string.IsNullOrWhiteSpace(fields[0]))
                        {
                            continue;
                        }

                        if (fields.Length != 2)
                        {
                            throw new PasswordFileException(
                                "Invalid password file entry on line " + lineNumber + ". Expected exactly two columns.");
                        }

                        string filename = fields[0].Trim();
                        // The password is not trimmed again here. A value made only of spaces is
                        // already empty after the parser trims it, so the check below rejects it.
                        string password = fields[1];

                        if (string.IsNullOrWhiteSpace(filename))
                        {
                            throw new PasswordFileException(
                                "Filename is missing on line " + lineNumber + ".");
                        }

                        // Keys must be bare base names, because TryGetPassword removes the
                        // directory and the .pdf extension before it looks one up.
                        if (filename.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new PasswordFileException(
                                "Filename on line " + lineNumber + " must not include the .pdf extension.");
                        }

                        if (filename.Contains("\\") || filename.Contains("/"))
                        {
                            throw new PasswordFileException(
                                "Filename on line " + lineNumber + " must not contain a path.");
                        }

                        if (string.IsNullOrEmpty(password))
                        {
                            throw new PasswordFileException(
                                "Password is missing for the entry on line " + lineNumber + ".");
                        }

                        // A name that repeats in a different case also counts as a duplicate,
                        // because of the dictionary's comparer.
                        if (passwords.ContainsKey(filename))
                        {
                            throw new PasswordFileException(
                                "Duplicate filename '" + filename + "' found on line " + lineNumber + ".");
                        }

                        passwords.Add(filename, password);
                    }
                }

                // A file with a valid header but no usable rows is rejected here.
                if (passwords.Count == 0)
                {
                    throw new PasswordFileException("Password file does not contain any password entries.");
                }

                return passwords;
            }
            catch (PasswordFileException)
            {
                // PasswordFileException is rethrown unchanged, so the general catch below does not
                // wrap it a second time.
                throw;
            }
            catch (UnauthorizedAccessException exception)
            {
                throw new PasswordFileException("Access to the password file was denied.", exception);
            }
            catch (IOException exception)
            {
                throw new PasswordFileException("Unable to read the password file.", exception);
            }
            catch (Exception exception)
            {
                // Any other failure, such as one raised by the parser, is still reported to
                // callers as a PasswordFileException.
                throw new PasswordFileException("Unable to process the password file.", exception);
            }
        }

        /// <summary>
        /// Returns false, leaving password empty, for a null dictionary or a blank name. Otherwise
        /// the result comes from the dictionary's own TryGetValue, so case sensitivity depends on
        /// that dictionary's comparer.
        /// </summary>
        public static bool TryGetPassword(
            IReadOnlyDictionary<string, string> passwords,
            string pdfFileName,
            ref string password)
        {
            // Cleared first, so every early false return leaves the caller's variable empty.
            password = string.Empty;

            if (passwords == null)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(pdfFileName))
            {
                return false;
            }

            // For example, "C:\docs\Report.PDF" becomes "Report.PDF" and then "Report". Against a
            // dictionary from Load, that matches a "report" key.
            string lookupName = Path.GetFileName(pdfFileName);

            if (lookupName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                lookupName = Path.GetFileNameWithoutExtension(lookupName);
            }

            return passwords.TryGetValue(lookupName, out password);
        }
    }

    /// <summary>
    /// The single error type Load raises. The inner exception holds the underlying I/O or parsing
    /// error when there is one.
    /// </summary>
    public class PasswordFileException : Exception
    {
        public PasswordFileException(string message)
            : base(message)
        {
        }

        public PasswordFileException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
