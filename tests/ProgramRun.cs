using System.Diagnostics;

namespace Tests;

/// <summary>Runs a built program of the solution as a process and captures what it prints.</summary>
internal static class ProgramRun
{
    internal static readonly string Root = FindRoot();

    static string FindRoot() => FindRoot(AppContext.BaseDirectory) ?? FindRoot(Directory.GetCurrentDirectory())
        ?? throw new InvalidOperationException("Product.slnx not found");

    static string? FindRoot(string start)
    {
        var dir = new DirectoryInfo(start);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Product.slnx")))
            dir = dir.Parent;
        return dir?.FullName;
    }

    internal static (int ExitCode, string Output) Run(string fileName, params string[] args)
    {
        var info = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }
}
