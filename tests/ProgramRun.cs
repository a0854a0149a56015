using System.Diagnostics;
using System.Reflection;

namespace Tests;

/// <summary>Runs a built program of the solution as a process and captures what it prints.</summary>
internal static class ProgramRun
{
    /// <summary>The repository's folder, recorded when the tests are built.</summary>
    internal static readonly string Root = typeof(ProgramRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(attribute => attribute.Key == "RepositoryRoot").Value!;

    /// <summary>Runs a program; stdout and stderr stay apart, colours come out as ANSI codes.</summary>
    internal static (int Exit, string Out, string Err) Run(string fileName, params string[] args)
    {
        var info = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        info.Environment["DOTNET_SYSTEM_CONSOLE_ALLOW_ANSI_COLOR_REDIRECTION"] = "1";
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }
}
