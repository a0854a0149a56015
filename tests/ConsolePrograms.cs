using CydeVan;

namespace Tests;

/// <summary>
/// A scratch folder per test for the net10.0 console programs (002, 003), which run as processes
/// on PDFs the test makes with CydeVan.
/// </summary>
public abstract class ConsoleProgramTest : IDisposable
{
    protected readonly string Folder = Directory.CreateTempSubdirectory("cydevan-tests-").FullName;

    public void Dispose() => Directory.Delete(Folder, true);

    /// <summary>Runs name.dll (a referenced program, built beside the tests).</summary>
    protected static (int Exit, string Out, string Err) RunProgram(string name, params string[] args) =>
        ProgramRun.Run("dotnet", [Path.Combine(AppContext.BaseDirectory, name + ".dll"), .. args]);

    /// <summary>Saves a one-page PDF in the folder, after <paramref name="build"/> has added to it.</summary>
    protected string SavePdf(string name, Action<PdfDocument, PdfPage>? build = null)
    {
        string path = Path.Combine(Folder, name);
        using var document = PdfDocument.Create();
        var page = document.AddPage();
        build?.Invoke(document, page);
        document.Save(path);
        return path;
    }
}
