using System.Text.Json;

namespace PdfStudioPro;

/// <summary>The ten PDFs opened or saved most recently, newest first, kept in the user's LocalAppData.</summary>
internal sealed class RecentDocuments
{
    private const int Limit = 10;
    private readonly string store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RG-Tech", "PdfStudioPro", "recent.json");

    /// <summary>A missing or unreadable list reads as empty.</summary>
    internal string[] Read()
    {
        try
        {
            using var input = File.OpenRead(store);
            return JsonSerializer.Deserialize<string[]>(input)?.OfType<string>().ToArray() ?? [];
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    /// <summary>Puts the path first; an earlier entry for it (compared without case) is dropped.</summary>
    internal void Record(string path)
    {
        string[] paths = [path, .. Read().Where(known => !string.Equals(known, path, StringComparison.OrdinalIgnoreCase)).Take(Limit - 1)];
        Directory.CreateDirectory(Path.GetDirectoryName(store)!);
        // Written beside the list and moved over it, so a reader never sees half a list.
        string temporary = $"{store}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(paths));
            File.Move(temporary, store, true);
        }
        finally { File.Delete(temporary); }
    }
}
