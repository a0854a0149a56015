/*
 * Runs SetupLauncher.exe under mono and checks the arguments it passes on, which appear as
 * bracketed output lines, and its exit code when the language option is bad.
 */
using Xunit;

namespace Tests.SetupLauncherPart;

public class SetupLauncherTests
{
    static readonly string Launcher = Path.Combine(AppContext.BaseDirectory, "SetupLauncher.exe");

    [Fact]
    public void QuietRunWithLanguageForwardsArgumentsToTheBundle()
    {
        var (exit, output, _) = ProgramRun.Run("mono", Launcher, "/quiet", "-lang", "de", "/no-pdf-printer", @"C:\dir\", "a\"b");

        Assert.Equal(0, exit);
        var received = output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith('[')).ToArray();
        // Plain arguments pass first and unchanged, keeping the trailing backslash and the quote.
        // Then -lang de becomes locale ID 1031, and /no-pdf-printer becomes PdfPrinterOffer=0.
        Assert.Equal(new[] { "[/quiet]", @"[C:\dir\]", "[a\"b]", "[-lang]", "[1031]", "[UiLanguage=1031]", "[PdfPrinterOffer=0]" }, received);
    }

    [Theory]
    [InlineData("xx")]
    [InlineData(null)]
    public void UnknownOrMissingLanguageReturns87(string? code)
    {
        var args = code == null ? new[] { Launcher, "/quiet", "-lang" } : new[] { Launcher, "/quiet", "-lang", code };
        var (exit, output, _) = ProgramRun.Run("mono", args);

        // 87 is the Windows invalid-parameter error code.
        Assert.Equal(87, exit);
        Assert.DoesNotContain("stand-in", output);
    }
}
