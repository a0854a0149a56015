namespace PdfStudioPro;

public partial class MainWindow
{
    /// <summary>
    /// Makes a change computed from source the current unsaved revision. A document that changed
    /// meanwhile keeps its state and the result is dropped.
    /// </summary>
    void ApplyAdvancedChange(Revision source, Revision revision, string message)
    {
        if (Current != source)
        {
            TryDelete(revision.Path);
            return;
        }
        Commit(revision, false, true);
        Status.Text = message;
    }
}
