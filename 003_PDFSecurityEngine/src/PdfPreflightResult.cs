using System.Text;

namespace PDFSecurityEngine;

/// <summary>
/// Represents the result of a PDF preflight scan.
/// </summary>
public class PdfPreflightResult
{
    /// <summary>
    /// The lists start empty, so the counts and report sections work even when a scan never assigns
    /// them.
    /// </summary>
    public PdfPreflightResult()
    {
        JavaScripts = new List<PdfJavaScriptInfo>();
        EmbeddedFiles = new List<PdfEmbeddedFileInfo>();
        Urls = new List<PdfUrlInfo>();
    }

    /// <summary>
    /// Gets or sets the filename of the scanned PDF.
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    /// Gets the SHA-256 hash of the PDF file.
    /// </summary>
    public string Sha256 { get; set; }

    /// <summary>
    /// Gets or sets the list of discovered JavaScript entries.
    /// </summary>
    public List<PdfJavaScriptInfo> JavaScripts { get; set; }

    /// <summary>
    /// Gets the number of JavaScript entries that were discovered.
    /// </summary>
    public int JavaScriptCount
    {
        // JavaScripts is settable and may be set to null, in which case the count is 0 rather than
        // an exception.
        get
        {
            if (JavaScripts == null)
            {
                return 0;
            }

            return JavaScripts.Count;
        }
    }

    /// <summary>
    /// Indicates whether JavaScript was detected.
    /// </summary>
    public bool HasJavaScript
    {
        get
        {
            return JavaScriptCount > 0;
        }
    }

    /// <summary>
    /// Indicates whether an OpenAction was detected.
    /// </summary>
    public bool HasOpenAction { get; set; }

    /// <summary>
    /// Indicates whether an Additional Action was detected.
    /// </summary>
    public bool HasAdditionalActions { get; set; }

    /// <summary>
    /// Indicates whether a Launch action was detected.
    /// </summary>
    public bool HasLaunchAction { get; set; }

    /// <summary>
    /// Indicates whether an embedded file was detected.
    /// </summary>
    public bool HasEmbeddedFiles { get; set; }

    /// <summary>
    /// Indicates whether the PDF contains an XFA form.
    /// </summary>
    public bool HasXfa { get; set; }

    /// <summary>
    /// Indicates whether the PDF contains an AcroForm.
    /// </summary>
    public bool HasAcroForm { get; set; }

    /// <summary>
    /// Gets or sets the list of embedded files discovered in the PDF.
    /// </summary>
    public List<PdfEmbeddedFileInfo> EmbeddedFiles { get; set; }

    /// <summary>
    /// Gets the number of embedded files discovered in the PDF.
    /// </summary>
    public int EmbeddedFileCount
    {
        get
        {
            if (EmbeddedFiles == null)
            {
                return 0;
            }

            return EmbeddedFiles.Count;
        }
    }

    /// <summary>
    /// Gets or sets the list of external URLs discovered in the PDF.
    /// </summary>
    public List<PdfUrlInfo> Urls { get; set; }

    /// <summary>
    /// Gets or sets the number of URI actions discovered in the PDF.
    /// </summary>
    public int UrlCount { get; set; }

    /// <summary>
    /// Indicates whether any high-value risk indicators were identified.
    /// </summary>
    public bool HasRisk
    {
        // Only these five flags decide the final RESULT line. XFA, AcroForm and URLs are reported
        // but never make a result risky on their own.
        get
        {
            return HasJavaScript ||
                   HasOpenAction ||
                   HasAdditionalActions ||
                   HasLaunchAction ||
                   HasEmbeddedFiles;
        }
    }

    /// <summary>
    /// Builds a human-readable text report for the CLI.
    /// </summary>
    public string ToDisplayText()
    {
        StringBuilder output = new StringBuilder();

        output.AppendLine("PDF SECURITY PREFLIGHT");
        output.AppendLine();

        output.AppendLine("File: " + FileName);
        output.AppendLine();

        output.AppendLine("SHA-256:");
        output.AppendLine(Sha256);
        output.AppendLine();

        output.AppendLine("RESULTS");
        output.AppendLine();

        // The count is shown only when something was found, for example "DETECTED (3)"; otherwise
        // the line reads "None".
        output.AppendLine(
            "JavaScript: " +
            (HasJavaScript ? "DETECTED (" + JavaScriptCount + ")" : "None")
        );

        output.AppendLine(
            "OpenAction: " +
            DetectedOrNone(HasOpenAction)
        );

        output.AppendLine(
            "Additional Actions: " +
            DetectedOrNone(HasAdditionalActions)
        );

        output.AppendLine(
            "Launch Action: " +
            DetectedOrNone(HasLaunchAction)
        );

        output.AppendLine(
            "Embedded Files: " +
            (HasEmbeddedFiles ? "DETECTED (" + EmbeddedFileCount + ")" : "None")
        );

        output.AppendLine(
            "XFA: " +
            DetectedOrNone(HasXfa)
        );

        output.AppendLine(
            "AcroForm: " +
            DetectedOrNone(HasAcroForm)
        );

        // This prints UrlCount, a separately settable value, not Urls.Count. The scanner keeps the
        // two equal.
        output.AppendLine(
            "External URLs: " +
            UrlCount
        );

        if (JavaScripts != null && JavaScripts.Count > 0)
        {
            output.AppendLine();
            output.AppendLine("JAVASCRIPT");

            int index = 1;

            foreach (PdfJavaScriptInfo js in JavaScripts)
            {
                output.AppendLine();
                output.AppendLine("  Finding " + index);
                output.AppendLine("  Trigger: " + js.Trigger);

                // The Event line is left out when the event name is null, empty or whitespace.
                if (!string.IsNullOrWhiteSpace(js.EventName))
                {
                    output.AppendLine("  Event: " + js.EventName);
                }

                output.AppendLine("  Storage: " + js.StorageType);

                // A failed extraction prints only the reason. Length, hash, eval/atob flags and
                // code are left out for that finding.
                if (js.ExtractionFailed)
                {
                    output.AppendLine("  Extraction: FAILED");
                    output.AppendLine("  Reason: " + js.ExtractionMessage);
                }
                else
                {
                    output.AppendLine("  Length: " + js.Length + " characters");
                    output.AppendLine("  SHA-256: " + js.Sha256);
                    output.AppendLine("  eval(): " + DetectedOrNone(js.HasEval));
                    output.AppendLine("  atob(): " + DetectedOrNone(js.HasAtob));
                    output.AppendLine();

                    output.AppendLine("  Code:");

                    // CRLF is normalised first and then lone CR, so "a\r\nb\rc" gives the three
                    // lines a, b, c. Replacing CR first would turn each CRLF into an extra blank
                    // line.
                    string[] lines = js.Code
                        .Replace("\r\n", "\n")
                        .Replace("\r", "\n")
                        .Split('\n');

                    for (int i = 0; i < lines.Length; i++)
                    {
                        string line = lines[i];
                        output.AppendLine("    " + line);
                    }
                }

                index++;
            }
        }

        if (EmbeddedFiles != null && EmbeddedFiles.Count > 0)
        {
            output.AppendLine();
            output.AppendLine("EMBEDDED FILES");

            foreach (PdfEmbeddedFileInfo file in EmbeddedFiles)
            {
                output.AppendLine();
                output.AppendLine("  File: " + file.FileName);
                // "N0" groups thousands using the current culture, for example 1234567 becomes
                // "1,234,567" under en-US.
                output.AppendLine("  Size: " + file.SizeBytes.ToString("N0") + " bytes");
                output.AppendLine("  MIME/Subtype: " + file.MimeSubtype);
                output.AppendLine("  SHA-256: " + file.Sha256);
            }
        }

        if (Urls != null && Urls.Count > 0)
        {
            output.AppendLine();
            output.AppendLine("URLS");

            int index = 1;

            foreach (PdfUrlInfo urlInfo in Urls)
            {
                output.AppendLine();
                output.AppendLine("  Finding " + index);
                output.AppendLine("  Type: " + urlInfo.SourceType);

                // The Page line appears only when a page number is known.
                if (urlInfo.PageNumber.HasValue)
                {
                    output.AppendLine("  Page: " + urlInfo.PageNumber.Value);
                }

                if (!string.IsNullOrWhiteSpace(urlInfo.Action))
                {
                    output.AppendLine("  Action: " + urlInfo.Action);
                }

                output.AppendLine("  URL: " + urlInfo.Url);

                index++;
            }
        }

        output.AppendLine();

        if (HasRisk)
        {
            output.AppendLine("RESULT: POTENTIALLY RISKY CONTENT DETECTED");
        }
        else
        {
            output.AppendLine("RESULT: NO SUSPICIOUS INDICATORS IDENTIFIED");
        }

        return output.ToString();
    }

    /// <summary>
    /// Gives the same wording as the JavaScript and embedded-file lines: "DETECTED" or "None".
    /// </summary>
    private string DetectedOrNone(bool value)
    {
        string result;

        if (value)
        {
            result = "DETECTED";
        }
        else
        {
            result = "None";
        }

        return result;
    }
}
