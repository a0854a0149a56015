/*
 * Runs the PDFBulkPassword program on PDFs saved in the test's Folder and checks its output, exit
 * codes and files. The program encrypts the top-level PDFs into a Protected subfolder, using
 * either one password or a CSV that maps names to passwords. The exit codes seen here are 0 for
 * success, 1 for bad arguments, 2 for missing paths, 3 for a malformed password file, 4 when a
 * file fails and 5 when the log can't be written.
 */
using CydeVan;
using CydeVan.Security;
using Xunit;

namespace Tests.BulkPassword;

public class BulkPasswordTests : ConsoleProgramTest
{
    static (int Exit, string Out, string Err) Run(params string[] args) =>
        RunProgram("PDFBulkPassword", args);

    string Protected(string name) => Path.Combine(Folder, "Protected", name);

    [Theory]
    [InlineData("", "PDFBulkPassword.exe <folder> [options]")]
    [InlineData("--help", "PASSWORD FILE FORMAT")]
    [InlineData("--terms", "SOFTWARE TERMS AND DISCLAIMER")]
    [InlineData("--licenses", "CydeVan / miPDFlib")]
    public void InformationRunsExitZero(string option, string expected)
    {
        // An empty option means no arguments at all: usage is printed and the exit code is still
        // 0.
        var (exit, output, _) = option.Length == 0 ? Run() : Run(option);

        Assert.Equal(0, exit);
        Assert.Contains("PDF BULK PASSWORD", output);
        Assert.Contains(expected, output);
    }

    [Fact]
    public void PasswordProtectsEveryTopLevelPdfIntoProtectedAndNeverOverwrites()
    {
        string source = SavePdf("a.pdf");
        SavePdf("b.pdf");
        Directory.CreateDirectory(Path.Combine(Folder, "sub"));
        SavePdf(Path.Combine("sub", "c.pdf"));
        byte[] original = File.ReadAllBytes(source);

        var (exit, output, _) = Run(Folder, "--password", "s3cret");

        Assert.Equal(0, exit);
        Assert.Contains("b.pdf: Password set", output);
        Assert.Contains("RESULT: PASSWORD PROCESSING COMPLETED", output);
        Assert.Equal(original, File.ReadAllBytes(source));
        // Only the two top-level files get copies: sub/c.pdf is skipped and the source stays byte
        // for byte the same.
        Assert.Equal(new[] { "a.pdf", "b.pdf" }, Directory.GetFiles(Path.Combine(Folder, "Protected")).Select(Path.GetFileName).Order());
        Assert.Throws<PdfPasswordException>(() => PdfDocument.Open(Protected("a.pdf")));
        using (var copy = PdfDocument.Open(Protected("a.pdf"), "s3cret"))
        {
            // Revision 6 is the AES-256 standard security handler, and no permission is withheld.
            Assert.Equal(6, copy.EncryptionRevision);
            Assert.Equal(PdfPermissions.All, copy.Permissions);
        }

        byte[] protectedCopy = File.ReadAllBytes(Protected("a.pdf"));
        (exit, output, _) = Run(Folder, "--password", "other");

        Assert.Equal(4, exit);
        Assert.Contains("a.pdf: FAILED - Protected PDF already exists", output);
        Assert.Contains("Failed:                     2", output);
        Assert.Contains("Protected file exists:      2", output);
        Assert.Equal(protectedCopy, File.ReadAllBytes(Protected("a.pdf")));
    }

    [Fact]
    public void PasswordFileGivesEachPdfItsOwnPassword()
    {
        SavePdf("Alpha.pdf");
        SavePdf("beta.pdf");
        SavePdf("gamma.pdf");
        string csv = Path.Combine(Folder, "passwords.csv");
        // Names are given without the extension and matched ignoring case and surrounding spaces,
        // so "alpha" finds Alpha.pdf and " BETA " finds beta.pdf. A quoted password may contain a
        // comma, " pw2 " is trimmed, and gamma has no row.
        File.WriteAllText(csv, "filename,password\n\"alpha\",\"pw, one\"\n BETA , pw2 \n");

        var (exit, output, _) = Run(Folder, "--password-file", csv);

        Assert.Equal(4, exit);
        Assert.Contains("Password mode: Password file", output);
        Assert.Contains("gamma.pdf: FAILED - No password found", output);
        Assert.Contains("No password found:          1", output);
        PdfDocument.Open(Protected("Alpha.pdf"), "pw, one").Dispose();
        PdfDocument.Open(Protected("beta.pdf"), "pw2").Dispose();
        Assert.False(File.Exists(Protected("gamma.pdf")));
    }

    [Fact]
    public void MalformedPasswordFileExitsThreeBeforeAnyPdfIsTouched()
    {
        SavePdf("a.pdf");
        string csv = Path.Combine(Folder, "passwords.csv");
        File.WriteAllText(csv, "filename,password\na.pdf,pw\n");

        var (exit, output, _) = Run(Folder, "--password-file", csv);

        Assert.Equal(3, exit);
        Assert.Contains("Filename on line 2 must not include the .pdf extension.", output);
        Assert.False(Directory.Exists(Path.Combine(Folder, "Protected")));
    }

    [Fact]
    public void LogResultsWritesTheReportToATimestampedLogOrExitsFive()
    {
        SavePdf("a.pdf");

        var (exit, output, _) = Run(Folder, "--password", "pw", "--log-results");

        Assert.Equal(0, exit);
        string log = Assert.Single(Directory.GetFiles(Folder, "PDFBulkPassword-results-*.log"));
        Assert.Contains(log, output);
        // With logging on, per-file lines go only to the log, and the console shows the log's
        // path.
        Assert.DoesNotContain("a.pdf: Password set", output);
        Assert.Contains("a.pdf: Password set", File.ReadAllText(log));

        // Folders under the log names of the coming minute leave the log nowhere to be written.
        File.Delete(log);
        // A directory for every timestamp of the next 60 seconds takes each log name this run
        // could pick, so the run exits 5. The shorter --log option is accepted too.
        for (int second = 0; second < 60; second++)
            Directory.CreateDirectory(Path.Combine(Folder, $"PDFBulkPassword-results-{DateTime.Now.AddSeconds(second):yyyyMMdd-HHmmss}.log"));
        (exit, output, _) = Run(Folder, "--password", "pw", "--log");

        Assert.Equal(5, exit);
        Assert.Contains("ERROR", output);
    }

    [Fact]
    public void ArgumentErrorsExitOneAndPathErrorsExitTwo()
    {
        Assert.Equal(1, Run(Folder, "--password", "pw", "--bogus").Exit);
        // Giving both password sources is an argument error with exit 1, even though x.csv doesn't
        // exist.
        Assert.Equal(1, Run(Folder, "--password", "pw", "--password-file", "x.csv").Exit);
        Assert.Equal(2, Run(Path.Combine(Folder, "missing"), "--password", "pw").Exit);
        Assert.Equal(2, Run(Folder, "--password-file", Path.Combine(Folder, "missing.csv")).Exit);
    }
}
