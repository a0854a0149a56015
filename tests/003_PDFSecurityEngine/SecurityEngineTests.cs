/*
 * Runs the PDFSecurityEngine program on generated PDFs and checks its text and JSON reports, exit
 * codes and stderr messages. One built PDF carries several indicators: scripts, an OpenAction
 * chained to a Launch action, a page additional action, an attachment, a URI link and an XFA form.
 * Further tests cover a clean file, an encrypted file with no, wrong and right passwords, a
 * missing file and a damaged file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CydeVan;
using CydeVan.Objects;
using CydeVan.Security;
using Xunit;

namespace Tests.SecurityEngine;

public class SecurityEngineTests : ConsoleProgramTest
{
    const string RedResult = "\u001b[31mRESULT: POTENTIALLY RISKY CONTENT DETECTED";
    static readonly byte[] Payload = Encoding.ASCII.GetBytes("MZ payload");

    static (int Exit, string Out, string Err) Run(params string[] args) =>
        RunProgram("PDFSecurityEngine", args);

    static PdfName N(string name) => PdfName.Get(name);

    /// <summary>
    /// /S names the action type, and key holds the action's script, file or other payload.
    /// </summary>
    static PdfDictionary Action(string type, string key, PdfObject value) => new() { [N("S")] = N(type), [N(key)] = value };

    /// <summary>
    /// Document-level JavaScript (a stream using eval and atob), a JavaScript OpenAction whose /Next
    /// is a Launch action, a page /AA script, a bookmark's script, a URI link, an attachment and a form with XFA.
    /// </summary>
    string SaveRiskyPdf() => SavePdf("risky.pdf", (document, page) =>
    {
        page.AddLink(new PdfRectangle(10, 10, 100, 30), "https://example.com/landing");
        document.AddAttachment("payload.exe", Payload, "application/octet-stream");
        document.GetOrCreateForm().AddTextField(page, "name", new PdfRectangle(10, 50, 200, 70));
        // The form gives the catalog an AcroForm, and an XFA entry is then placed on it.
        document.Catalog.GetDictionary(N("AcroForm"))![N("XFA")] = new PdfString("<xdp:xdp/>");
        var script = new PdfStream(Encoding.ASCII.GetBytes("eval(atob('YWxlcnQoMSk='));"));
        document.Catalog.GetDictionary(N("Names"))![N("JavaScript")] =
            new PdfDictionary { [N("Names")] = new PdfArray(new PdfString("init"), Action("JavaScript", "JS", document.AddObject(script))) };
        var open = Action("JavaScript", "JS", new PdfString("app.alert('hi');"));
        // /Next makes a Launch action run after the OpenAction script.
        open[N("Next")] = Action("Launch", "F", new PdfString("calc.exe"));
        document.Catalog[N("OpenAction")] = document.AddObject(open);
        page.Dictionary[N("AA")] = new PdfDictionary { [N("O")] = Action("JavaScript", "JS", new PdfString("this.print();")) };
        // A bookmark script, whose trigger the report shows as "Unknown".
        document.Outlines.AddChild("Start", page).Dictionary[N("A")] = Action("JavaScript", "JS", new PdfString("app.beep();"));
    });

    [Theory]
    [InlineData("", 1, "Usage:")]
    [InlineData("--help --json", 0, "EXIT CODES")]
    [InlineData("--json --terms", 0, "SOFTWARE TERMS AND DISCLAIMER")]
    [InlineData("--licenses --json", 0, "CydeVan / miPDFlib")]
    public void UsageHelpTermsAndLicensesArePlainText(string args, int expectedExit, string expected)
    {
        // --json doesn't affect help, terms or licenses, and no arguments at all gives exit 1.
        var (exit, output, _) = Run(args.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        Assert.Equal(expectedExit, exit);
        Assert.Contains("PDF SECURITY ENGINE", output);
        Assert.Contains(expected, output);
    }

    [Fact]
    public void ScanReportsEachIndicatorWithARedResultLine()
    {
        // A risky file still exits 0. The count of 4 covers the name-tree, OpenAction, page and
        // bookmark scripts; the Launch action is not counted.
        var (exit, output, _) = Run(SaveRiskyPdf());

        Assert.Equal(0, exit);
        foreach (string line in new[] { "JavaScript: DETECTED (4)", "OpenAction: DETECTED", "Additional Actions: DETECTED",
                     "Launch Action: DETECTED", "Embedded Files: DETECTED (1)", "XFA: DETECTED", "AcroForm: DETECTED", "External URLs: 1",
                     "Trigger: Document-Level JavaScript", "Event: init", "Storage: Stream", "eval(): DETECTED", "atob(): DETECTED",
                     "Trigger: OpenAction", "Trigger: Page Additional Action", "Event: O", "this.print();", "Trigger: Unknown", "app.beep();",
                     "File: payload.exe", "MIME/Subtype: application/octet-stream", "URL: https://example.com/landing", RedResult })
            Assert.Contains(line, output);

        (exit, output, _) = Run(SavePdf("clean.pdf"));

        Assert.Equal(0, exit);
        foreach (string line in new[] { "JavaScript: None", "OpenAction: None", "Additional Actions: None", "Launch Action: None",
                     "Embedded Files: None", "XFA: None", "AcroForm: None", "External URLs: 0", "RESULT: NO SUSPICIOUS INDICATORS IDENTIFIED" })
            Assert.Contains(line, output);
    }

    [Fact]
    public void JsonPrintsTheReportAsOneDocument()
    {
        var (exit, output, _) = Run(SaveRiskyPdf(), "--json");

        Assert.Equal(0, exit);
        var response = JsonDocument.Parse(output).RootElement;
        Assert.True(response.GetProperty("success").GetBoolean());
        Assert.Equal("1.0", response.GetProperty("schemaVersion").GetString());
        var result = response.GetProperty("result");
        Assert.True(result.GetProperty("hasRisk").GetBoolean());
        Assert.Equal(4, result.GetProperty("javaScriptCount").GetInt32());
        Assert.True(result.GetProperty("hasLaunchAction").GetBoolean());
        var file = result.GetProperty("embeddedFiles")[0];
        Assert.Equal(Payload.Length, file.GetProperty("sizeBytes").GetInt64());
        // The attachment's hash is reported as uppercase hex, which is the form
        // Convert.ToHexString gives.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Payload)), file.GetProperty("sha256").GetString());
        Assert.Equal("https://example.com/landing", result.GetProperty("urls")[0].GetProperty("url").GetString());
    }

    [Fact]
    public void EncryptedPdfNeedsItsPassword()
    {
        string path = SavePdf("locked.pdf", (document, page) =>
        {
            page.AddLink(new PdfRectangle(10, 10, 100, 30), "https://example.com/inside");
            document.Encrypt(new PdfEncryptionOptions { UserPassword = "right", Algorithm = PdfEncryptionAlgorithm.Aes256 });
        });

        // Without a password the run exits 3 with the message on stderr. A wrong one exits 4 with
        // a JSON error, and the right one exits 0 and reports the link.
        var (exit, output, error) = Run(path);
        Assert.Equal(3, exit);
        Assert.Contains("PASSWORD REQUIRED:", error);

        (exit, output, _) = Run(path, "--password", "wrong", "--json");
        Assert.Equal(4, exit);
        var failure = JsonDocument.Parse(output).RootElement;
        Assert.False(failure.GetProperty("success").GetBoolean());
        Assert.Equal("invalid_password", failure.GetProperty("error").GetProperty("code").GetString());

        (exit, output, _) = Run(path, "--password", "right");
        Assert.Equal(0, exit);
        Assert.Contains("URL: https://example.com/inside", output);
    }

    [Theory]
    [InlineData("missing.pdf", 2, "The selected PDF does not exist.")]
    [InlineData("damaged.pdf", 7, "PDF analysis failed:")]
    public void MissingOrDamagedFileFails(string name, int expectedExit, string expected)
    {
        // damaged.pdf is written in both cases. It has a PDF header but no usable structure, so it
        // exits 7, not 2.
        File.WriteAllText(Path.Combine(Folder, "damaged.pdf"), "%PDF-1.7\nnot really a PDF");

        var (exit, _, error) = Run(Path.Combine(Folder, name));

        Assert.Equal(expectedExit, exit);
        Assert.Contains(expected, error);
    }
}
