namespace PdfStudioPro;

/// <summary>A private temporary folder for intermediate files; it is deleted with its contents on Dispose.</summary>
internal sealed class WorkFolder : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("rgpdfpro-work-").FullName;

    /// <summary>A new, unused file name inside the folder, with the given extension (".pdf").</summary>
    internal string NewPath(string extension) => Path.Combine(root, Guid.NewGuid().ToString("N") + extension);

    public void Dispose()
    {
        // A file still held open elsewhere leaves the folder behind rather than failing the caller.
        try { Directory.Delete(root, true); }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException) { }
    }
}
