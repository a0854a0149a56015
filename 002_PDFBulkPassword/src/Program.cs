/*
 * Protects every PDF in a single folder by writing password-protected copies into a Protected
 * subfolder, using either one password for all files or per-file passwords loaded from a CSV list.
 * Main runs as a straight pipeline: banner, help-only modes, argument parsing and validation,
 * password list loading, file enumeration, output folder creation, a per-file loop, and finally a
 * summary that is either printed or written to a log file. Each early failure prints a message
 * through DisplayError, sets Environment.ExitCode to one of the Exit constants and returns, so a
 * later step only runs after every earlier one succeeded. Result text builds up in one list of
 * strings that the AddResult helpers append to and WriteOrDisplayResults consumes once at the end.
 * Password lookup and the PDF protection itself are handed to PasswordFileService and
 * PdfPasswordService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CydeVan;

namespace PDFBulkPassword
{
    /// <summary>
    /// Holds only constants and static methods; all run state lives in locals of Main and is passed
    /// explicitly to the helpers.
    /// </summary>
    internal static class Program
    {
        // Public product metadata
        private const string ApplicationName = "PDF BULK PASSWORD";
        /// <summary>
        /// Shown in the console banner and repeated in the header of the result log file, so both
        /// always carry the same version string.
        /// </summary>
        private const string ApplicationVersion = "0.1.0";

        // Output subfolder for protected copies
        private const string protectedFolderName = "Protected";

        // Public process exit codes
        private const int ExitSuccess = 0;
        private const int ExitInvalidArguments = 1;
        /// <summary>
        /// Used for more than missing paths: access-denied and I/O failures while enumerating the
        /// target folder or creating the Protected folder also end with this code.
        /// </summary>
        private const int ExitPathNotFound = 2;
        private const int ExitInvalidPasswordFile = 3;
        /// <summary>
        /// Set only after a run in which at least one PDF failed, and only when the results were
        /// then displayed or logged successfully.
        /// </summary>
        private const int ExitProcessingIncomplete = 4;
        /// <summary>
        /// Takes precedence over ExitProcessingIncomplete, because Main returns with this code
        /// before it checks the failure count.
        /// </summary>
        private const int ExitLoggingFailure = 5;

        [STAThread]
        public static void Main(string[] args)
        {
            // Enable UTF-8 console output.
            Console.OutputEncoding = System.Text.Encoding.UTF8;

            // Printed before any argument is examined, so the banner appears on every run,
            // including help output and argument errors.
            DisplayBanner();

            // Explicit no-argument help mode.
            if (args.Length == 0)
            {
                // Calling the tool with no arguments is treated as a request for the short usage
                // text and exits with success, not as invalid arguments.
                DisplayUsage();
                Environment.ExitCode = ExitSuccess;
                return;
            }

            // Help mode requires no target path.
            if (args.Length == 1)
            {
                // Help keywords are only recognized when they are the sole argument; the value is
                // lowercased first, so "--HELP" also matches. With more arguments, "--help" would
                // be taken as the folder path and fail as not found with exit code 2. A single
                // argument that matches no keyword falls through and is treated as the folder,
                // which then fails later for lack of a password option.
                switch (args[0].ToLowerInvariant())
                {
                    case "--help":
                    case "-h":
                    case "/?":

                        DisplayHelp();
                        Environment.ExitCode = ExitSuccess;
                        return;

                    case "--terms":

                        DisplayTerms();
                        Environment.ExitCode = ExitSuccess;
                        return;

                    case "--licenses":

                        DisplayLicenses();
                        Environment.ExitCode = ExitSuccess;
                        return;
                }
            }

            // First argument is normally the target folder.

            string targetFolder = args[0];

            // Existence is checked before normalization; a relative path is resolved against the
            // current working directory by Directory.Exists and by Path.GetFullPath alike.
            if (!Directory.Exists(targetFolder))
            {
                DisplayError("Folder not found.");

                Environment.ExitCode = ExitPathNotFound;

                return;
            }

            try
            {
                // Making the folder absolute means the source folder line in the results and the
                // location of the result log are reported as full paths.
                targetFolder = Path.GetFullPath(targetFolder);
            }
            catch (Exception ex)
            {
                DisplayError(
                    "The target folder path is invalid.");

                Environment.ExitCode = ExitInvalidArguments;

                return;
            }

            // Command-line option state.

            bool passwordSpecified = false;
            bool passwordFileSpecified = false;
            // Each flag records that its option was seen, which drives the duplicate checks inside
            // the loop and the mutual-exclusion checks after it.
            bool logResultsSpecified = false;

            // Both strings stay empty unless the matching option supplies a value; the
            // empty-password check further down relies on this.
            string password = string.Empty;
            string passwordFilePath = string.Empty;

            // Parse arguments not already validated.

            int nextArgument = 1;

            // Parsing starts at index 1 because args[0] is the folder. Each case advances
            // nextArgument by the number of tokens it consumed: two for options that take a value,
            // one for the log flag. For example, with args "dir --password x --log", index 1
            // consumes 1 and 2, index 3 consumes 3, and the loop stops at 4.
            while (nextArgument < args.Length)
            {
                switch (args[nextArgument].ToLowerInvariant())
                {
                    case "--password":

                        // Rejects an option given as the last token, where no value follows. The
                        // following token is taken as the value verbatim, so "--password --log"
                        // makes "--log" the password and does not enable logging.
                        if (nextArgument + 1 >= args.Length)
                        {
                            DisplayError(
                                "--password requires a password.");

                            Environment.ExitCode = ExitInvalidArguments;

                            return;
                        }

                        // A repeated option stops the run instead of letting the later value win
                        // silently.
                        if (passwordSpecified)
                        {
                            DisplayError(
                                "--password was specified more than once.");

                            Environment.ExitCode = ExitInvalidArguments;

                            return;
                        }

                        passwordSpecified = true;

                        password = args[nextArgument + 1];

                        nextArgument += 2;

                        // Every case ends in continue or return, so no case falls through to the
                        // next label.
                        continue;

                    case "--password-file":

                        if (nextArgument + 1 >= args.Length)
                        {
                            DisplayError(
                                "--password-file requires a CSV file.");

                            Environment.ExitCode = ExitInvalidArguments;

                            return;
                        }

                        if (passwordFileSpecified)
                        {
                            DisplayError(
                                "--password-file was specified more than once.");

                            Environment.ExitCode = ExitInvalidArguments;

                            return;
                        }

                        passwordFileSpecified = true;

                        passwordFilePath = args[nextArgument + 1];

                        nextArgument += 2;

                        continue;

                    case "--log-results":
                    // "--log" is an alias that sets the same flag, so giving "--log" together with
                    // "--log-results" is rejected as a duplicate.
                    case "--log":

                        if (logResultsSpecified)
                        {
                            DisplayError(
                                "--log-results was specified more than once.");

                            Environment.ExitCode = ExitInvalidArguments;

                            return;
                        }

                        logResultsSpecified = true;

                        nextArgument += 1;

                        continue;

                    default:

                        // Any token that is not a known option, including a stray extra path, ends
                        // the run with exit code 1 and echoes that token.
                        DisplayError(
                            "Unknown option: " + args[nextArgument]);

                        Environment.ExitCode = ExitInvalidArguments;

                        return;
                }
            }

            // Validate required password mode.

            if (!passwordSpecified &&
                !passwordFileSpecified)
            {
                // Exactly one password mode must be chosen; this check and the next one together
                // enforce that.
                DisplayError(
                    "Specify either --password or --password-file.");

                Environment.ExitCode = ExitInvalidArguments;

                return;
            }

            if (passwordSpecified &&
                passwordFileSpecified)
            {
                DisplayError(
                    "--password and --password-file cannot be used together.");

                Environment.ExitCode = ExitInvalidArguments;

                return;
            }

            // Explicit empty passwords are not allowed.

            if (passwordSpecified &&
                string.IsNullOrEmpty(password))
            {
                // IsNullOrEmpty only rejects a zero-length value such as --password "". A password
                // made only of spaces passes this check and is applied as given.
                DisplayError(
                    "The supplied password must not be empty.");

                Environment.ExitCode = ExitInvalidArguments;

                return;
            }

            // Validate password file path when supplied.

            if (passwordFileSpecified)
            {
                // Catches an explicit empty or whitespace-only value passed after --password-file.
                if (string.IsNullOrWhiteSpace(passwordFilePath))
                {
                    DisplayError(
                        "A password file path was not specified.");

                    Environment.ExitCode = ExitInvalidArguments;

                    return;
                }

                // Existence is checked before the file is parsed, so a missing CSV ends with exit
                // code 2 and never reaches the format check that yields exit code 3.
                if (!File.Exists(passwordFilePath))
                {
                    DisplayError(
                        "Password file not found.");

                    Environment.ExitCode = ExitPathNotFound;

                    return;
                }

                try
                {
                    // Normalized to an absolute path before the file is handed to the loader.
                    passwordFilePath =
                        Path.GetFullPath(passwordFilePath);
                }
                catch (Exception ex)
                {
                    DisplayError(
                        "The password file path is invalid.");

                    Environment.ExitCode = ExitInvalidArguments;

                    return;
                }
            }

            // Load and validate password list when supplied.

            Dictionary<string, string> passwordList = null;

            if (passwordFileSpecified)
            {
                try
                {
                    // Load returns the filename-to-password dictionary that the per-file loop
                    // later passes to TryGetPassword. Only PasswordFileException is mapped to exit
                    // code 3 here, and its message is shown to the user unchanged.
                    passwordList =
                        PasswordFileService.Load(
                            passwordFilePath);
                }
                catch (PasswordFileException ex)
                {
                    DisplayError(ex.Message);

                    Environment.ExitCode = ExitInvalidPasswordFile;

                    return;
                }
            }

            // Enumerate PDF files.

            string[] pdfFiles;

            try
            {
                // TopDirectoryOnly keeps subfolders out of the search, so PDFs already written to
                // the Protected subfolder are never picked up again as inputs on a later run.
                pdfFiles =
                    Directory.GetFiles(
                        targetFolder,
                        "*.pdf",
                        SearchOption.TopDirectoryOnly);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denial, other I/O errors and any remaining exception each get their own
                // message, but all three end with ExitPathNotFound.
                DisplayError(
                    "Access to the target folder was denied.");

                Environment.ExitCode = ExitPathNotFound;

                return;
            }
            catch (IOException ex)
            {
                DisplayError(
                    "Unable to read the target folder.");

                Environment.ExitCode = ExitPathNotFound;

                return;
            }
            catch (Exception ex)
            {
                DisplayError(
                    "Unable to enumerate PDF files in the target folder.");

                Environment.ExitCode = ExitPathNotFound;

                return;
            }

            // Process files in a predictable alphabetical order.

            Array.Sort(
                pdfFiles,
                StringComparer.OrdinalIgnoreCase);

            // Prepare protected output folder.

            string protectedFolderPath =
                Path.Combine(
                    targetFolder,
                    protectedFolderName);

            try
            {
                // The Protected folder is created before the empty-folder check below, so it
                // exists after any run that passes validation, even when the folder holds no PDFs.
                if (!Directory.Exists(protectedFolderPath))
                {
                    Directory.CreateDirectory(protectedFolderPath);
                }

                // Stored as an absolute path; both the output folder line in the results and each
                // output file path are built from it.
                protectedFolderPath =
                    Path.GetFullPath(protectedFolderPath);
            }
            catch (UnauthorizedAccessException ex)
            {
                DisplayError(
                    "Access was denied while creating the Protected folder.");

                Environment.ExitCode = ExitPathNotFound;

                return;
            }
            catch (IOException ex)
            {
                DisplayError(
                    "Unable to create the Protected folder.");

                Environment.ExitCode = ExitPathNotFound;

                return;
            }
            catch (Exception ex)
            {
                DisplayError(
                    "Unable to prepare the Protected output folder.");

                Environment.ExitCode = ExitPathNotFound;

                return;
            }

            // Result tracking.

            List<string> resultLines = new List<string>();

            // Every file increments exactly one of protectedPdfsCreated or failed, so the two
            // always add up to pdfFiles.Length. noPasswordFound and protectedFileAlreadyExists are
            // breakdowns that are also included in failed.
            int protectedPdfsCreated = 0;
            int failed = 0;
            int noPasswordFound = 0;
            int protectedFileAlreadyExists = 0;

            // The header records the folders and which password mode was used, but never a
            // password value.
            AddResultLine(
                resultLines,
                "PDF PASSWORD PROCESSING");
            AddResultLine(resultLines, string.Empty);
            AddResultLine(
                resultLines,
                "Source folder: " + targetFolder);
            AddResultLine(
                resultLines,
                "Output folder: " + protectedFolderPath);

            if (passwordSpecified)
            {
                AddResultLine(
                    resultLines,
                    "Password mode: Single password");
            }
            else
            {
                AddResultLine(
                    resultLines,
                    "Password mode: Password file");
            }

            AddResultLine(resultLines, string.Empty);

            // An empty folder still produces a full report with an all-zero summary, is displayed
            // or logged like any other run, and exits with success unless logging fails.
            if (pdfFiles.Length == 0)
            {
                AddResultLine(
                    resultLines,
                    "No PDF files found.");

                AddResultLine(resultLines, string.Empty);

                AddResultSummary(
                    resultLines,
                    0,
                    0,
                    0,
                    0,
                    0);

                AddSourcePreservationNotice(resultLines);

                if (!WriteOrDisplayResults(
                        resultLines,
                        targetFolder,
                        logResultsSpecified))
                {
                    // The password local is reset to empty before each return from this point on,
                    // including this one for a logging failure.
                    password = string.Empty;
                    Environment.ExitCode = ExitLoggingFailure;
                    return;
                }

                password = string.Empty;
                Environment.ExitCode = ExitSuccess;
                return;
            }

            foreach (string pdfFilePath in pdfFiles)
            {
                // The output copy keeps the source file name and is placed directly inside the
                // Protected folder.
                string fileName =
                    Path.GetFileName(pdfFilePath);

                string outputFilePath =
                    Path.Combine(
                        protectedFolderPath,
                        fileName);

                string passwordToApply = string.Empty;

                // Never overwrite an existing protected output file.

                if (File.Exists(outputFilePath))
                {
                    // The existing-output check comes before the password lookup, so a file that
                    // already has a protected copy and also lacks a CSV entry is counted only
                    // under "already exists". Skipping the file leaves the earlier copy untouched.
                    AddResultLine(
                        resultLines,
                        fileName +
                        ": FAILED - Protected PDF already exists");

                    protectedFileAlreadyExists += 1;
                    failed += 1;

                    continue;
                }

                // Select the password for this PDF.

                if (passwordSpecified)
                {
                    // In single-password mode every file receives the same value and no lookup can
                    // fail.
                    passwordToApply = password;
                }
                else if (!PasswordFileService.TryGetPassword(
                             passwordList,
                             fileName,
                             ref passwordToApply))
                {
                    // TryGetPassword receives the file name including its .pdf extension and fills
                    // passwordToApply through ref when it returns true; a false return marks the
                    // file as failed without attempting protection.
                    AddResultLine(
                        resultLines,
                        fileName + ": FAILED - No password found");

                    noPasswordFound += 1;
                    failed += 1;

                    passwordToApply = string.Empty;

                    continue;
                }

                try
                {
                    // Receives the source path, the output path inside Protected and the selected
                    // password; a success line is added only after this call returns without
                    // throwing.
                    PdfPasswordService.ProtectPdf(
                        pdfFilePath,
                        outputFilePath,
                        passwordToApply);

                    AddResultLine(
                        resultLines,
                        fileName + ": Password set");

                    protectedPdfsCreated += 1;
                }
                catch (PdfProtectionException ex)
                {
                    // The message of a PdfProtectionException is copied into the results, while
                    // any other exception is reported only with fixed text, so exception details
                    // from elsewhere do not reach the console or the log.
                    AddResultLine(
                        resultLines,
                        fileName + ": FAILED - " + ex.Message);

                    failed += 1;
                }
                catch (Exception ex)
                {
                    AddResultLine(
                        resultLines,
                        fileName +
                        ": FAILED - Unexpected processing error");

                    failed += 1;
                }
                finally
                {
                    // Runs on success and on either failure path, so no password value carries
                    // over into the next iteration.
                    passwordToApply = string.Empty;
                }
            }

            AddResultLine(resultLines, string.Empty);

            // Example: 5 PDFs where 1 already has a protected copy, 1 has no CSV entry and 1
            // throws during protection gives found 5, created 2, failed 3, no password 1, already
            // exists 1, and the verdict INCOMPLETE.
            AddResultSummary(
                resultLines,
                pdfFiles.Length,
                protectedPdfsCreated,
                failed,
                noPasswordFound,
                protectedFileAlreadyExists);

            AddSourcePreservationNotice(resultLines);

            // Display all processing results to the console only when
            // no result log has been requested.

            // Write to a result file when --log-results is specified;
            // otherwise display the same results to the console.

            if (!WriteOrDisplayResults(
                    resultLines,
                    targetFolder,
                    logResultsSpecified))
            {
                // A log that cannot be written ends the run with exit code 5, even when every PDF
                // was protected; the failure count is not examined in this case.
                password = string.Empty;
                Environment.ExitCode = ExitLoggingFailure;
                return;
            }

            if (failed > 0)
            {
                // Any failed file, for whatever reason, yields exit code 4 even though the other
                // files were written.
                Environment.ExitCode = ExitProcessingIncomplete;
            }
            else
            {
                Environment.ExitCode = ExitSuccess;
            }

            // Clear the password value from local processing memory.

            password = string.Empty;
        }

        /// <summary>
        /// Appends the RESULTS block. The labels are padded with spaces to the same width so the
        /// counts line up in one column. The two breakdown lines appear only when their count is
        /// above zero.
        /// </summary>
        private static void AddResultSummary(
            List<string> resultLines,
            int pdfFilesFound,
            int protectedPdfsCreated,
            int failed,
            int noPasswordFound,
            int protectedFileAlreadyExists)
        {
            AddResultLine(resultLines, "RESULTS");

            AddResultLine(resultLines, string.Empty);

            AddResultLine(
                resultLines,
                "PDF files found:            " +
                pdfFilesFound);

            AddResultLine(
                resultLines,
                "Protected PDFs created:     " +
                protectedPdfsCreated);

            AddResultLine(
                resultLines,
                "Failed:                     " +
                failed);

            if (noPasswordFound > 0)
            {
                AddResultLine(
                    resultLines,
                    "No password found:          " +
                    noPasswordFound);
            }

            if (protectedFileAlreadyExists > 0)
            {
                AddResultLine(
                    resultLines,
                    "Protected file exists:      " +
                    protectedFileAlreadyExists);
            }

            AddResultLine(resultLines, string.Empty);

            // The verdict is chosen in this order: no files found first, then any failure,
            // otherwise completed. A zero-file run therefore reads NO PDF FILES FOUND rather than
            // COMPLETED.
            if (pdfFilesFound == 0)
            {
                AddResultLine(
                    resultLines,
                    "RESULT: NO PDF FILES FOUND");
            }
            else if (failed > 0)
            {
                AddResultLine(
                    resultLines,
                    "RESULT: PASSWORD PROCESSING INCOMPLETE");
            }
            else
            {
                AddResultLine(
                    resultLines,
                    "RESULT: PASSWORD PROCESSING COMPLETED");
            }
        }

        /// <summary>
        /// Appended after the summary in both the empty-folder path and the normal path, so every
        /// report ends with the same two fixed lines.
        /// </summary>
        private static void AddSourcePreservationNotice(
            List<string> resultLines)
        {
            AddResultLine(resultLines, string.Empty);

            AddResultLine(
                resultLines,
                "Original PDF files were not modified.");

            AddResultLine(
                resultLines,
                "Protected copies were written to the Protected subfolder.");
        }

        /// <summary>
        /// Every line of the report goes through this method into the shared list that
        /// WriteOrDisplayResults later prints or writes.
        /// </summary>
        private static void AddResultLine(
            List<string> resultLines,
            string message)
        {
            resultLines.Add(message);
        }

        /// <summary>
        /// Returns true when the results were shown on the console or written to the log, and false
        /// only when writing the log failed. After an error message is shown, Main turns false into
        /// ExitLoggingFailure.
        /// </summary>
        private static bool WriteOrDisplayResults(
            List<string> resultLines,
            string folderPath,
            bool logResults)
        {
            if (!logResults)
            {
                Console.WriteLine();

                foreach (string resultLine in resultLines)
                {
                    Console.WriteLine(resultLine);
                }

                return true;
            }

            // The name embeds the local time as year, month and day, a hyphen, then hour, minute
            // and second on a 24-hour clock. The file goes into the source folder, not into
            // Protected, and its .log extension keeps it out of the "*.pdf" search on later runs.
            string resultFileName =
                "PDFBulkPassword-results-" +
                DateTime.Now.ToString(
                    "yyyyMMdd-HHmmss") +
                ".log";

            string resultFilePath =
                Path.Combine(
                    folderPath,
                    resultFileName);

            try
            {
                // The application name, version and processing time are added only to the log
                // file; console output has the banner instead, which already shows the name and
                // version.
                List<string> lines =
                    new List<string>
                    {
                        ApplicationName,
                        "Version " + ApplicationVersion,
                        "Processing time: " +
                        DateTime.Now.ToString(
                            "yyyy-MM-dd HH:mm:ss"),
                        string.Empty
                    };

                lines.AddRange(resultLines);

                // UTF8Encoding(false) writes UTF-8 without a byte-order mark; WriteAllLines
                // creates the file or replaces an existing one with the same name.
                File.WriteAllLines(
                    resultFilePath,
                    lines,
                    new System.Text.UTF8Encoding(
                        false));

                // When logging, the console shows only where the log was written; the per-file
                // lines are not displayed on screen.
                Console.WriteLine();
                Console.WriteLine(
                    "Processing results written to:");

                Console.WriteLine(resultFilePath);

                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Each catch prints its own message and returns false instead of rethrowing, which
                // leaves the choice of exit code to Main.
                DisplayError(
                    "Access to the result log location was denied.");

                return false;
            }
            catch (IOException ex)
            {
                DisplayError(
                    "Unable to write the result log.");

                return false;
            }
            catch (Exception ex)
            {
                DisplayError(
                    "Unable to create the result log.");

                return false;
            }
        }

        /// <summary>
        /// The foreground color is saved first and restored after each colored section, so the
        /// console keeps the user's color after the banner.
        /// </summary>
        private static void DisplayBanner()
        {
            ConsoleColor originalColor = Console.ForegroundColor;

            Console.ForegroundColor = ConsoleColor.Cyan;

            Console.WriteLine(
                "============================================================");

            Console.WriteLine(ApplicationName);

            Console.ForegroundColor = originalColor;

            Console.WriteLine(
                "Bulk Password Protection for PDF Documents");

            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.DarkGray;

            Console.WriteLine("Version " + ApplicationVersion);

            Console.WriteLine(
                "Written by Tom Torvedex (https://www.torvedex.example)");

            Console.WriteLine(
                "Copyright (c) 2026 by Tom Torvedex. All rights reserved.");

            Console.ForegroundColor = ConsoleColor.Cyan;

            Console.WriteLine(
                "============================================================");

            Console.ForegroundColor = originalColor;
        }

        /// <summary>
        /// Short option summary printed for the no-argument case; the full text lives in
        /// DisplayHelp.
        /// </summary>
        private static void DisplayUsage()
        {
            Console.WriteLine();
            Console.WriteLine("USAGE");
            Console.WriteLine();

            Console.WriteLine(
                "  PDFBulkPassword.exe <folder> [options]");

            Console.WriteLine();
            Console.WriteLine("OPTIONS");
            Console.WriteLine();

            Console.WriteLine("  --password <password>");
            Console.WriteLine(
                "      Apply the same password to all PDF files.");

            Console.WriteLine();

            Console.WriteLine("  --password-file <csv>");
            Console.WriteLine(
                "      Apply individual passwords using a CSV password list.");

            Console.WriteLine();

            Console.WriteLine("  --log-results");
            Console.WriteLine(
                "      Write processing results to a log file.");

            Console.WriteLine();

            Console.WriteLine("  --help");
            Console.WriteLine(
                "      Display detailed help and examples.");

            Console.WriteLine();

            Console.WriteLine("  --terms");
            Console.WriteLine(
                "      Display software terms, warranty disclaimer,");

            Console.WriteLine(
                "      and limitation of liability.");

            Console.WriteLine();

            Console.WriteLine("  --licenses");
            Console.WriteLine(
                "      Display third-party software and license");

            Console.WriteLine(
                "      information.");

            Console.WriteLine();
            Console.WriteLine(
                "For detailed help use --help.");
        }

        /// <summary>
        /// Static help text only. The exit code table at its end lists values 0 to 5, matching
        /// ExitSuccess through ExitLoggingFailure in order.
        /// </summary>
        private static void DisplayHelp()
        {
            Console.WriteLine();
            Console.WriteLine("DESCRIPTION");
            Console.WriteLine();

            Console.WriteLine(
                "  PDF Bulk Password applies AES-256 password protection");

            Console.WriteLine(
                "  to PDF documents in a folder.");

            Console.WriteLine();

            Console.WriteLine(
                "  A single password can be applied to all PDF files, or");

            Console.WriteLine(
                "  individual passwords can be assigned using a CSV");

            Console.WriteLine(
                "  password list.");

            Console.WriteLine();

            Console.WriteLine(
                "  Protected copies are written to a Protected subfolder.");

            Console.WriteLine(
                "  Original PDF files are never modified or deleted.");

            Console.WriteLine();

            Console.WriteLine(
                "  Existing PDFs in the Protected folder are not overwritten.");

            Console.WriteLine();

            Console.WriteLine(
                "  PDF files are processed in the specified folder only.");

            Console.WriteLine(
                "  Subdirectories are not processed.");

            Console.WriteLine();
            Console.WriteLine("USAGE");
            Console.WriteLine();

            Console.WriteLine(
                "  PDFBulkPassword.exe <folder> [options]");

            Console.WriteLine();
            Console.WriteLine("OPTIONS");
            Console.WriteLine();

            Console.WriteLine(
                "  --password <password>");

            Console.WriteLine(
                "      Apply the same password to all PDF files in the");

            Console.WriteLine(
                "      specified folder.");

            Console.WriteLine();

            Console.WriteLine(
                "      This option cannot be used with --password-file.");

            Console.WriteLine();

            Console.WriteLine(
                "  --password-file <csv>");

            Console.WriteLine(
                "      Apply individual passwords using a CSV password list.");

            Console.WriteLine();

            Console.WriteLine(
                "      The password file must contain a filename and password");

            Console.WriteLine(
                "      for each PDF to be processed.");

            Console.WriteLine();

            Console.WriteLine(
                "      This option cannot be used with --password.");

            Console.WriteLine();

            Console.WriteLine(
                "      See PASSWORD FILE FORMAT below.");

            Console.WriteLine();

            Console.WriteLine(
                "  --log-results");

            Console.WriteLine(
                "      Write processing results to a timestamped log file");

            Console.WriteLine(
                "      in the source folder instead of displaying individual");

            Console.WriteLine(
                "      processing results on screen.");

            Console.WriteLine();

            Console.WriteLine(
                "      Password values are never written to the result log.");

            Console.WriteLine();

            Console.WriteLine(
                "  --help");

            Console.WriteLine(
                "      Display detailed help and examples.");

            Console.WriteLine();

            Console.WriteLine(
                "  --terms");

            Console.WriteLine(
                "      Display software terms, warranty disclaimer,");

            Console.WriteLine(
                "      and limitation of liability.");

            Console.WriteLine();

            Console.WriteLine(
                "  --licenses");

            Console.WriteLine(
                "      Display third-party software and license");

            Console.WriteLine(
                "      information.");

            Console.WriteLine();
            Console.WriteLine("PASSWORD FILE FORMAT");
            Console.WriteLine();

            Console.WriteLine(
                "  The --password-file option accepts a CSV file containing");

            Console.WriteLine(
                "  a filename and password for each PDF to be processed.");

            Console.WriteLine();

            Console.WriteLine(
                "  The header row is required and must contain:");

            Console.WriteLine();

            Console.WriteLine(
                "      filename,password");

            Console.WriteLine();

            Console.WriteLine(
                "  The filename must be specified without the .pdf extension.");

            Console.WriteLine();

            Console.WriteLine("  Example:");
            Console.WriteLine();

            Console.WriteLine(
                "      filename,password");

            Console.WriteLine(
                "      Drawing-001,ExamplePassword1");

            Console.WriteLine(
                "      Drawing-002,ExamplePassword2");

            Console.WriteLine(
                "      Project-Specification,ExamplePassword3");

            Console.WriteLine();

            Console.WriteLine(
                "  The corresponding source PDF files would be:");

            Console.WriteLine();

            Console.WriteLine(
                "      Drawing-001.pdf");

            Console.WriteLine(
                "      Drawing-002.pdf");

            Console.WriteLine(
                "      Project-Specification.pdf");

            Console.WriteLine();

            Console.WriteLine(
                "  Passwords containing commas must be enclosed in quotes.");

            Console.WriteLine();

            Console.WriteLine("  Example:");
            Console.WriteLine();

            Console.WriteLine(
                "      Drawing-004,\"Password,Containing,Commas\"");

            Console.WriteLine();

            Console.WriteLine(
                "  Filename matching is case-insensitive.");

            Console.WriteLine();

            Console.WriteLine(
                "  Passwords are never displayed in processing results or");

            Console.WriteLine(
                "  written to result logs.");

            Console.WriteLine();
            Console.WriteLine("OUTPUT BEHAVIOR");
            Console.WriteLine();

            Console.WriteLine(
                "  The Protected subfolder is created automatically.");

            Console.WriteLine();

            Console.WriteLine("  For example:");
            Console.WriteLine();

            Console.WriteLine(
                "      C:\\PDF Files\\Drawing-001.pdf");

            Console.WriteLine();

            Console.WriteLine("  produces:");
            Console.WriteLine();

            Console.WriteLine(
                "      C:\\PDF Files\\Protected\\Drawing-001.pdf");

            Console.WriteLine();

            Console.WriteLine(
                "  The original source PDF remains unchanged.");

            Console.WriteLine();

            Console.WriteLine(
                "  If the protected output already exists, processing for");

            Console.WriteLine(
                "  that PDF fails rather than overwriting the existing file.");

            Console.WriteLine();

            Console.WriteLine(
                "  If one PDF fails, processing continues with the remaining");

            Console.WriteLine(
                "  PDF files.");

            Console.WriteLine();
            Console.WriteLine("EXAMPLES");
            Console.WriteLine();

            Console.WriteLine(
                "  Apply one password to all PDFs:");

            Console.WriteLine();

            Console.WriteLine(
                "    PDFBulkPassword.exe \"C:\\PDF Files\" --password \"ExamplePassword\"");

            Console.WriteLine();

            Console.WriteLine(
                "  Apply passwords using a CSV password list:");

            Console.WriteLine();

            Console.WriteLine(
                "    PDFBulkPassword.exe \"C:\\PDF Files\" --password-file \"passwords.csv\"");

            Console.WriteLine();

            Console.WriteLine(
                "  Apply passwords and write results to a log:");

            Console.WriteLine();

            Console.WriteLine(
                "    PDFBulkPassword.exe \"C:\\PDF Files\" --password-file \"passwords.csv\" --log-results");

            Console.WriteLine();
            Console.WriteLine("SECURITY");
            Console.WriteLine();

            Console.WriteLine(
                "  Password values are never displayed in processing");

            Console.WriteLine(
                "  results or written to result logs.");

            Console.WriteLine();

            Console.WriteLine(
                "  When --password is used, the password may still be visible");

            Console.WriteLine(
                "  in shell history or process command-line inspection.");

            Console.WriteLine();

            Console.WriteLine(
                "  Protect password-list files using appropriate filesystem");

            Console.WriteLine(
                "  permissions and securely remove them when no longer needed.");

            Console.WriteLine();

            Console.WriteLine(
                "  Review protected copies before manually deleting any");

            Console.WriteLine(
                "  source PDF files.");

            Console.WriteLine();
            Console.WriteLine("EXIT CODES");
            Console.WriteLine();

            Console.WriteLine(
                "  0    Password processing completed successfully");

            Console.WriteLine(
                "  1    Invalid command or argument");

            Console.WriteLine(
                "  2    Required path was not found or was inaccessible");

            Console.WriteLine(
                "  3    Invalid password file");

            Console.WriteLine(
                "  4    One or more PDFs were not processed successfully");

            Console.WriteLine(
                "  5    Unable to write the result log");
        }

        /// <summary>
        /// Prints fixed text only, reached through the single-argument --terms mode.
        /// </summary>
        private static void DisplayTerms()
        {
            Console.WriteLine(
                "SOFTWARE TERMS AND DISCLAIMER");

            Console.WriteLine();

            Console.WriteLine(
                "This software is provided");

            Console.WriteLine(
                "free of charge for informational, educational, research,");

            Console.WriteLine(
                "and utility purposes.");

            Console.WriteLine();

            Console.WriteLine(
                "THIS SOFTWARE IS PROVIDED \"AS IS\" AND \"AS AVAILABLE,\"");

            Console.WriteLine(
                "WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING,");

            Console.WriteLine(
                "WITHOUT LIMITATION, WARRANTIES OF MERCHANTABILITY, FITNESS");

            Console.WriteLine(
                "FOR A PARTICULAR PURPOSE, ACCURACY, RELIABILITY, AVAILABILITY,");

            Console.WriteLine(
                "SECURITY, OR NON-INFRINGEMENT.");

            Console.WriteLine();

            Console.WriteLine(
                "Use of the software is entirely at the user's own risk.");

            Console.WriteLine(
                "The user is solely responsible for determining whether the");

            Console.WriteLine(
                "software is appropriate for the user's intended purpose,");

            Console.WriteLine(
                "environment, systems, and data, and for independently");

            Console.WriteLine(
                "reviewing and validating any results produced by the software.");

            Console.WriteLine();

            Console.WriteLine(
                "TO THE MAXIMUM EXTENT PERMITTED BY APPLICABLE LAW, THE AUTHOR");

            Console.WriteLine(
                "SHALL NOT BE LIABLE FOR ANY DIRECT, INDIRECT, INCIDENTAL,");

            Console.WriteLine(
                "SPECIAL, CONSEQUENTIAL, EXEMPLARY, OR OTHER DAMAGES, OR FOR");

            Console.WriteLine(
                "ANY LOSS OF DATA, LOSS OF PROFITS, BUSINESS INTERRUPTION,");

            Console.WriteLine(
                "SYSTEM DAMAGE, SECURITY INCIDENT, OR OTHER LOSS ARISING FROM");

            Console.WriteLine(
                "OR RELATED TO THE DOWNLOAD, INSTALLATION, USE, MISUSE,");

            Console.WriteLine(
                "INABILITY TO USE, OR RELIANCE UPON THE SOFTWARE OR ITS RESULTS.");

            Console.WriteLine();

            Console.WriteLine(
                "The software is not intended to replace professional judgment,");

            Console.WriteLine(
                "independent security analysis, or other controls appropriate");

            Console.WriteLine(
                "to the user's environment.");

            Console.WriteLine();

            Console.WriteLine(
                "By downloading, installing, executing, or otherwise using");

            Console.WriteLine(
                "the software, the user acknowledges and accepts these terms.");

            Console.WriteLine();
        }

        /// <summary>
        /// Unlike DisplayBanner, this restores the color with Console.ResetColor, which returns to
        /// the console's default colors rather than a previously saved color.
        /// </summary>
        private static void DisplayLicenses()
        {
            Console.WriteLine(
                "THIRD-PARTY SOFTWARE");

            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Cyan;

            Console.WriteLine(
                "CydeVan / miPDFlib");

            Console.ResetColor();

            Console.WriteLine(
                "PDF processing library");

            Console.WriteLine(
                "Licensed under the Apache License, Version 2.0.");

            Console.WriteLine();

            Console.WriteLine(
                "This product includes software developed by the");

            Console.WriteLine(
                "miPDFlib project and its contributors.");

            Console.WriteLine();

            Console.WriteLine(
                "Full Apache License 2.0 and applicable NOTICE");

            Console.WriteLine(
                "information will accompany distributed releases.");

            Console.WriteLine();
        }

        /// <summary>
        /// Writes to standard output, not standard error, in red and then back to the saved color.
        /// Every error, including the logging failures reported from WriteOrDisplayResults, ends
        /// with the same pointer to --help.
        /// </summary>
        private static void DisplayError(string message)
        {
            ConsoleColor originalColor = Console.ForegroundColor;

            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Red;

            Console.WriteLine("ERROR: " + message);

            Console.ForegroundColor = originalColor;

            Console.WriteLine();

            Console.WriteLine(
                "For detailed help use --help.");
        }
    }
}
