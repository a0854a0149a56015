using System.ComponentModel;
using System.Diagnostics;

namespace PdfStudioPro;

/// <summary>
/// Converts the legacy binary Office formats (.doc, .xls, .ppt) to PDF through LibreOffice, started
/// headless (soffice --headless --convert-to pdf).
/// </summary>
internal static class LegacyOffice
{
    internal static void Write(string input, string output, CancellationToken cancellation)
    {
        using var work = new WorkFolder();
        // LibreOffice names its result after the input inside the output folder. A private profile
        // lets the conversion run while the user has LibreOffice open.
        string folder = Path.ChangeExtension(work.NewPath(".out"), null), profile = Path.ChangeExtension(work.NewPath(".profile"), null);
        Directory.CreateDirectory(folder);
        var start = new ProcessStartInfo(Program()) { UseShellExecute = false, CreateNoWindow = true };
        foreach (string argument in new[] { "--headless", "--norestore", "-env:UserInstallation=" + new Uri(profile).AbsoluteUri,
            "--convert-to", "pdf", "--outdir", folder, Path.GetFullPath(input) })
            start.ArgumentList.Add(argument);
        Process process;
        try { process = Process.Start(start)!; }
        catch (Win32Exception) { throw new InvalidOperationException(UiText.Get("Per convertire i file .doc, .xls e .ppt installa LibreOffice.")); }
        int exit;
        using (process)
        {
            try { process.WaitForExitAsync(cancellation).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { process.Kill(true); throw; }
            exit = process.ExitCode;
        }
        string converted = Path.Combine(folder, Path.GetFileNameWithoutExtension(input) + ".pdf");
        if (exit != 0 || !File.Exists(converted))
            throw new InvalidOperationException(UiText.Format($"LibreOffice non ha convertito {Path.GetFileName(input)}."));
        File.Move(converted, output);
    }

    /// <summary>soffice.exe from the standard install folders, otherwise from PATH.</summary>
    private static string Program()
    {
        foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string candidate = Path.Combine(Environment.GetFolderPath(root), "LibreOffice", "program", "soffice.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return "soffice";
    }
}
