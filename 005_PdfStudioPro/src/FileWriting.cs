namespace PdfStudioPro;

/// <summary>The last step of a write through a temporary file: moving it into place, and removing it.</summary>
internal static class FileWriting
{
    /// <summary>Moves the written file onto the target. FileMode.Create replaces an existing target; CreateNew refuses it.</summary>
    internal static void Replace(string written, string target, FileMode mode) =>
        File.Move(written, target, mode != FileMode.CreateNew);

    /// <summary>Deletes a file; a missing file is no error.</summary>
    internal static void Delete(string path) => File.Delete(path);
}
