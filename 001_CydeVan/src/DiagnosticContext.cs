using CydeVan.Objects;

namespace CydeVan;

/// <summary>
/// Per-thread "currently processing" pointer: callers enter a scope around the work, and code below it reports
/// through <see cref="Report"/> without having to carry a document or page parameter through all of its call trees.
/// </summary>
internal static class DiagnosticContext
{
    /// <summary>
    /// Each thread has its own scope chain; work moved to another thread reports nothing unless it
    /// enters a scope there.
    /// </summary>
    [ThreadStatic]
    private static Scope? _current;

    /// <remarks>Diagnostics carry the 1-based page number.</remarks>
    public static IDisposable Enter(PdfDocument document, int? page = null)
    {
        // The new scope remembers the previous one so nested scopes restore it on dispose.
        return _current = new(document.DiagnosticSink, page, _current);
    }

    public static IDisposable Enter(PdfPage page) => Enter(page.Document, page.Document.PageNumberOf(page));

    public static void Information(string code, string message, PdfObject? about = null)
        => Report(PdfDiagnosticSeverity.Information, code, message, about);

    public static void Warning(string code, string message, PdfObject? about = null, int? objectNumber = null)
        => Report(PdfDiagnosticSeverity.Warning, code, message, about, objectNumber);

    public static void Report(
        PdfDiagnosticSeverity severity, string code, string message, PdfObject? about = null, int? objectNumber = null)
    {
        // Outside any scope diagnostics are silently dropped.
        if (_current is { } scope)
        {
            scope.Sink.Report(
                severity, code, message, scope.Page,
                objectNumber ?? (about is null ? null : scope.Sink.ObjectNumberOf?.Invoke(about)));
        }
    }

    private sealed class Scope(DiagnosticSink sink, int? page, Scope? outer) : IDisposable
    {
        public DiagnosticSink Sink { get; } = sink;
        public int? Page { get; } = page;
        public Scope? Outer { get; } = outer;

        /// <summary>
        /// Disposal restores the outer scope regardless of order, so scopes must be disposed
        /// innermost first.
        /// </summary>
        public void Dispose() => _current = Outer;
    }
}
