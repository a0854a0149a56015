/*
 * Creates a blank one-page file in the temp folder and runs the README example on it between the
 * two marker comments, then checks the output's page count and text. It then reads this source
 * file and requires the text between the markers, with its eight-space indent removed, to appear
 * verbatim in README.md.
 */
using CydeVan;
using CydeVan.Fonts;
using Xunit;

namespace Tests.CydeVanLibrary;

/// <summary>The README's example, run as it stands there (the test fails when the two differ).</summary>
public class ReadmeExampleTests
{
    [Fact]
    public void ReadmeExampleRunsAndMatchesTheReadme()
    {
        string input = Path.Combine(Path.GetTempPath(), $"readme-{Guid.NewGuid():N}.pdf");
        string output = Path.ChangeExtension(input, ".out.pdf");
        using (var blank = PdfDocument.Create()) { blank.AddPage(); blank.Save(input); }

        // README example begin
        using (var document = PdfDocument.Open(input))
        {
            document.GetPage(1).GetCanvas().DrawText("Hello, PDF", PdfStandardFont.Helvetica, 24, 72, 720).Flush();
            document.AddPage();
            document.Save(output);
        }
        // README example end

        using (var saved = PdfDocument.Open(output))
        {
            Assert.Equal(2, saved.PageCount);
            Assert.Contains("Hello, PDF", saved.GetPage(1).ExtractText());
        }
        string source = File.ReadAllText(Path.Combine(ProgramRun.Root, "tests", "001_CydeVan", "ReadmeExampleTests.cs"));
        // The begin marker includes its newline and the end marker its indent, so the slice holds
        // exactly the example lines.
        string example = source.Split("// README example begin\n")[1].Split("        // README example end")[0];
        // README line ends are turned into \n to match the example lines joined with \n.
        string readme = File.ReadAllText(Path.Combine(ProgramRun.Root, "README.md")).Replace("\r\n", "\n");
        // Lines shorter than eight characters, such as blank ones, are kept as they are.
        Assert.Contains(string.Join('\n', example.Split('\n').Select(line => line.Length >= 8 ? line[8..] : line)), readme);
        File.Delete(input);
        File.Delete(output);
    }
}
