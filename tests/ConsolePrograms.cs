using System.Diagnostics;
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

    /// <summary>Runs name.dll (a referenced program, built beside the tests); stdout and stderr stay apart, colours come out as ANSI codes.</summary>
    protected static (int Exit, string Out, string Err) RunProgram(string name, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        info.Environment["DOTNET_SYSTEM_CONSOLE_ALLOW_ANSI_COLOR_REDIRECTION"] = "1";
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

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
