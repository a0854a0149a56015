/*
 * Runs a command-line scan of one PDF file and reports the result either as colored console text
 * or as JSON. Main checks arguments in a fixed order: no arguments prints usage and fails, then
 * --help, --terms and --licenses each print fixed text and exit before any file is touched.
 * Otherwise it reads an optional --password value, passes the first argument as the path to
 * PdfPreflightScanner.Scan, and writes the result through ToDisplayText or JsonReportWriter.
 * Failures become distinct exit codes: 1 for bad arguments, 2 for a missing file, 3 and 4 for
 * password problems recognized by exact exception message text, and 7 for anything else.
 */
using System;
using System.Linq;

namespace PDFSecurityEngine
{
    internal static class Program
    {
        /// <summary>
        /// Runs the entry thread in a single-threaded COM apartment. Main returns the process exit
        /// code, and each value it returns matches the EXIT CODES list printed by DisplayHelp, so a
        /// changed code needs the help text changed with it.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {

            // With no arguments at all, the banner and usage go to standard output and the exit
            // code is 1, the same code used for an invalid argument.
            if (args.Length == 0)
            {
                DisplayBanner();
                DisplayUsage();
                return 1;
            }

            // The flag is matched case-insensitively anywhere in args. It is computed before the
            // informational checks, but those checks ignore it, so "--help --json" still prints
            // the plain-text banner and help.
            bool jsonMode =
                args.Any(arg => string.Equals(arg, "--json", StringComparison.OrdinalIgnoreCase));

            // Because these three checks run in sequence and each returns, --help wins over
            // --terms and --terms wins over --licenses when several are given.
            if (args.Any(arg => string.Equals(arg, "--help", StringComparison.OrdinalIgnoreCase)))
            {
                DisplayBanner();
                DisplayHelp();
                return 0;
            }

            if (args.Any(arg => string.Equals(arg, "--terms", StringComparison.OrdinalIgnoreCase)))
            {
                DisplayBanner();
                DisplayTerms();
                return 0;
            }

            if (args.Any(arg => string.Equals(arg, "--licenses", StringComparison.OrdinalIgnoreCase)))
            {
                DisplayBanner();
                DisplayLicenses();
                return 0;
            }

            // Stays null when no --password flag is present, and null is what Scan then receives.
            string userPassword = null;
            // The break after a match means only the first --password occurrence is used; later
            // ones are ignored.
            for (int i = 0; i <= args.Length - 1; i++)
            {

                if (string.Equals(args[i], "--password", StringComparison.OrdinalIgnoreCase))
                {

                    // Catches a trailing flag with no value. Example: args {"a.pdf", "--password"}
                    // has length 2, the match is at i = 1, and i + 1 = 2 is not less than 2, so
                    // the error path runs and Main returns 1.
                    if (i + 1 >= args.Length)
                    {

                        // In JSON mode the error is written as a JSON document to standard output;
                        // in text mode the banner goes to standard output and the error text to
                        // standard error.
                        if (jsonMode)
                        {
                            WriteJsonError("invalid_argument", "--password requires a password value.");
                        }
                        else
                        {
                            DisplayBanner();
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.Error.WriteLine("ERROR:");
                            Console.ResetColor();
                            Console.Error.WriteLine("--password requires a password value.");
                        }

                        return 1;
                    }

                    userPassword = args[i + 1];
                    break;
                }
            }

            // The path is always args[0] regardless of where options appear. For example, "--json
            // a.pdf" makes "--json" the path while also switching on JSON mode, so options have to
            // follow the path.
            string filePath = args[0];

            try
            {
                // Scan signals every failure by throwing; the catch clauses below classify the
                // exception by type first and then by message text.
                var result =
                    PdfPreflightScanner.Scan(filePath, userPassword);

                // The banner is skipped here so that standard output carries nothing but the
                // serialized result.
                if (jsonMode)
                {
                    Console.WriteLine(JsonReportWriter.SerializeSuccess(result));
                    return 0;
                }

                DisplayBanner();

                // The report is searched for an exact, case-sensitive marker line so that it alone
                // can be colored red. Only the first occurrence is found.
                string output = result.ToDisplayText();
                const string riskMarker = "RESULT: POTENTIALLY RISKY CONTENT DETECTED";
                int markerIndex = output.IndexOf(riskMarker, StringComparison.Ordinal);

                if (markerIndex >= 0)
                {
                    // Write rather than WriteLine, so the marker begins exactly where the
                    // preceding text ended. Output stops after the marker line; anything
                    // ToDisplayText places after it is not written.
                    Console.Write(output.Substring(0, markerIndex));
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(riskMarker);
                    Console.ResetColor();
                }
                else
                {
                    // No marker means the whole report is printed in the default color.
                    Console.WriteLine(output);
                }

                return 0;

            }
            catch (System.IO.FileNotFoundException ex)
            {

                // The exception's own message is shown unchanged, and the exit code 2
                // distinguishes a missing file from other failures. This clause and the
                // ArgumentException one sit before the general Exception clause, which would
                // otherwise take them.
                if (jsonMode)
                {
                    WriteJsonError("file_not_found", ex.Message);
                }
                else
                {
                    DisplayBanner();
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Error.WriteLine("ERROR:");
                    Console.ResetColor();
                    Console.Error.WriteLine(ex.Message);
                }

                return 2;

            }
            catch (ArgumentException ex)
            {

                // Derived types such as ArgumentNullException and ArgumentOutOfRangeException also
                // land here and share exit code 1 with a missing --password value.
                if (jsonMode)
                {
                    WriteJsonError("invalid_argument", ex.Message);
                }
                else
                {
                    DisplayBanner();
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Error.WriteLine("ERROR:");
                    Console.ResetColor();
                    Console.Error.WriteLine(ex.Message);
                }

                return 1;

            }
            catch (Exception ex)
            {

                // The two password states are recognized only by an exact ordinal comparison of
                // the message text. Any change in wording, casing or punctuation of the message
                // thrown by the scan makes it fall through to the generic failure and exit code 7.
                if (string.Equals(ex.Message,
                                  "The document is password protected.",
                                  StringComparison.Ordinal))
                {

                    // Yellow rather than red, and the text-mode output includes a hint showing how
                    // to pass the password.
                    if (jsonMode)
                    {
                        WriteJsonError("password_required",
                                       "The document is password protected.");
                    }
                    else
                    {
                        DisplayBanner();
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.Error.WriteLine("PASSWORD REQUIRED:");
                        Console.ResetColor();
                        Console.Error.WriteLine(
                            "The document is password protected.");
                        Console.Error.WriteLine();
                        Console.Error.WriteLine(
                            "Specify the document password using:");
                        Console.Error.WriteLine(
                            "  --password <password>");
                    }

                    return 3;

                }

                // Unlike the other branches, the reported message is fixed text rather than
                // ex.Message, in both JSON and text mode.
                if (string.Equals(ex.Message,
                                  "Invalid password.",
                                  StringComparison.Ordinal))
                {

                    if (jsonMode)
                    {
                        WriteJsonError("invalid_password",
                                       "The supplied password is incorrect.");
                    }
                    else
                    {
                        DisplayBanner();
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.Error.WriteLine("INVALID PASSWORD:");
                        Console.ResetColor();
                        Console.Error.WriteLine(
                            "The supplied password is incorrect.");
                    }

                    return 4;

                }

                // Every other exception ends here with its message passed through and exit code 7.
                if (jsonMode)
                {
                    WriteJsonError("scan_failed", ex.Message);
                }
                else
                {
                    DisplayBanner();
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Error.WriteLine("PDF analysis failed:");
                    Console.ResetColor();
                    Console.Error.WriteLine(ex.Message);
                }

                return 7;

            }

        }

        /// <summary>
        /// Always writes to standard output, even on the error paths where the error itself goes to
        /// standard error. Each color change is followed by ResetColor so later output returns to
        /// the console's default colors.
        /// </summary>
        private static void DisplayBanner()
        {

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("============================================================");
            Console.WriteLine(" PDF SECURITY ENGINE");
            Console.ResetColor();
            Console.WriteLine(" Static Analysis and Security Preflight for PDF Documents");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.DarkGray;
            // The version string comes from EngineInfo rather than being written out here, so the
            // banner follows whatever that class reports.
            Console.WriteLine(" Version " + EngineInfo.Version);
            Console.WriteLine(" Written by Jane Doe (https://www.author.example)");
            Console.WriteLine(" Copyright (c) 2026 by Jane Doe. All rights reserved.");
            Console.ResetColor();

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("============================================================");

            Console.ResetColor();
            Console.WriteLine();

        }

        /// <summary>
        /// Printed only when no arguments are given. The option list is static text and has to be
        /// kept in step with the flags Main actually parses.
        /// </summary>
        private static void DisplayUsage()
        {

            Console.WriteLine("Usage:");
            Console.WriteLine("  PDFSecurityEngine.exe <PDF file> [options]");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  --json                  Output results as JSON");
            Console.WriteLine("  --password <password>   Password for protected PDF");
            Console.WriteLine("  --help                  Display help");
            Console.WriteLine("  --terms                 Display software terms and disclaimer");
            Console.WriteLine("  --licenses              Display third-party license information");
            Console.WriteLine();

        }

        /// <summary>
        /// The EXIT CODES section lists exactly the values Main returns; codes 5 and 6 are neither
        /// listed nor returned.
        /// </summary>
        private static void DisplayHelp()
        {

            Console.WriteLine("DESCRIPTION");
            Console.WriteLine();
            Console.WriteLine("  PDF Security Engine performs static security analysis");
            Console.WriteLine("  and preflight inspection of PDF documents.");
            Console.WriteLine();

            Console.WriteLine("USAGE");
            Console.WriteLine();
            Console.WriteLine("  PDFSecurityEngine.exe <PDF file> [options]");
            Console.WriteLine();

            Console.WriteLine("OPTIONS");
            Console.WriteLine();

            Console.WriteLine("  --json");
            Console.WriteLine("      Output scan results as structured JSON.");
            Console.WriteLine("      Intended for automation and integration with");
            Console.WriteLine("      other applications.");
            Console.WriteLine();

            Console.WriteLine("  --password <password>");
            Console.WriteLine("      Supply the password for a password-protected PDF.");
            Console.WriteLine("      The password is used only to open the document");
            Console.WriteLine("      for security analysis.");
            Console.WriteLine();

            Console.WriteLine("  --help");
            Console.WriteLine("      Display detailed help and examples.");
            Console.WriteLine();

            Console.WriteLine("  --terms");
            Console.WriteLine("      Display software terms, warranty disclaimer,");
            Console.WriteLine("      and limitation of liability.");
            Console.WriteLine();

            Console.WriteLine("  --licenses");
            Console.WriteLine("      Display third-party software and license");
            Console.WriteLine("      information.");
            Console.WriteLine();

            Console.WriteLine("EXAMPLES");
            Console.WriteLine();

            Console.WriteLine("  Scan a PDF:");
            Console.WriteLine("    PDFSecurityEngine.exe document.pdf");
            Console.WriteLine();

            Console.WriteLine("  Scan a PDF when the path contains spaces:");
            // The doubled backslashes in this literal print as single backslashes in the example
            // path.
            Console.WriteLine("    PDFSecurityEngine.exe \"C:\\PDF Files\\document.pdf\"");
            Console.WriteLine();

            Console.WriteLine("  Return machine-readable JSON:");
            Console.WriteLine("    PDFSecurityEngine.exe document.pdf --json");
            Console.WriteLine();

            Console.WriteLine("  Scan a password-protected PDF:");
            Console.WriteLine("    PDFSecurityEngine.exe document.pdf --password \"mypassword\"");
            Console.WriteLine();

            Console.WriteLine("  Scan a password-protected PDF and return JSON:");
            Console.WriteLine(
                "    PDFSecurityEngine.exe document.pdf --password \"mypassword\" --json");
            Console.WriteLine();

            Console.WriteLine("  Display software terms and disclaimer:");
            Console.WriteLine("    PDFSecurityEngine.exe --terms");
            Console.WriteLine();

            Console.WriteLine("  Display third-party license information:");
            Console.WriteLine("    PDFSecurityEngine.exe --licenses");
            Console.WriteLine();

            Console.WriteLine("EXIT CODES");
            Console.WriteLine();
            Console.WriteLine("  0    Operation completed successfully");
            Console.WriteLine("  1    Invalid command or argument");
            Console.WriteLine("  2    PDF file not found");
            Console.WriteLine("  3    PDF password required");
            Console.WriteLine("  4    Invalid PDF password");
            Console.WriteLine("  7    PDF analysis failed");
            Console.WriteLine();

        }

        /// <summary>
        /// Prints fixed terms text only and reads no state; Main returns 0 after it.
        /// </summary>
        private static void DisplayTerms()
        {

            Console.WriteLine("SOFTWARE TERMS AND DISCLAIMER");
            Console.WriteLine();
            Console.WriteLine("This software is provided");
            Console.WriteLine("free of charge for informational, educational, research,");
            Console.WriteLine("and utility purposes.");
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
        /// Prints fixed third-party attribution text; nothing here queries the library itself at
        /// runtime.
        /// </summary>
        private static void DisplayLicenses()
        {

            Console.WriteLine("THIRD-PARTY SOFTWARE");
            Console.WriteLine();

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("CydeVan / miPDFlib");
            Console.ResetColor();

            Console.WriteLine("PDF processing library");
            Console.WriteLine("Licensed under the Apache License, Version 2.0.");
            Console.WriteLine();

            Console.WriteLine("This product includes software developed by the");
            Console.WriteLine("miPDFlib project and its contributors.");
            Console.WriteLine();

            Console.WriteLine("Full Apache License 2.0 and applicable NOTICE");
            Console.WriteLine("information will accompany distributed releases.");
            Console.WriteLine();

        }

        /// <summary>
        /// Writes to standard output, not standard error, so in JSON mode success and error
        /// payloads both arrive on standard output. Callers tell them apart by the exit code and by
        /// the JSON content that JsonReportWriter produces from the error code and message.
        /// </summary>
        private static void WriteJsonError(string errorCode,
                                           string message)
        {

            Console.WriteLine(
                JsonReportWriter.SerializeError(errorCode, message));

        }

    }
}
