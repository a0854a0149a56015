using CydeVan.Objects;

namespace CydeVan;

/// <summary>
/// Thread-safe collector of a <see cref="PdfDocument"/>'s diagnostic events; <see cref="Items"/> is lock-protected.
/// </summary>
internal sealed class DiagnosticSink
{
    /// <remarks>
    /// Some files contain very many objects; each failing one logs a diagnostic, so the collection is capped at
    /// 1000 entries (distinct code/message/page/object combinations). Repeated events and events past the cap are
    /// dropped and do not reach the callback.
    /// </remarks>
    private const int MaxEntries = 1000;

    private readonly List<PdfDiagnostic> _items = [];
    private readonly HashSet<(string Code, string Message, int? Page, int? ObjectNumber)> _seen = [];
    private readonly object _lock = new();

    /// <summary>Called, on the reporting thread, once per recorded event.</summary>
    public Action<PdfDiagnostic>? Callback { get; set; }

    /// <summary>Resolves the object number of an object a diagnostic is about, when known.</summary>
    public Func<PdfObject, int?>? ObjectNumberOf { get; set; }

    public IReadOnlyList<PdfDiagnostic> Items
    {
        get
        {
            lock (_lock)
            {
                // Returns a snapshot copy so callers can enumerate while other threads keep
                // reporting.
                return _items.ToArray();
            }
        }
    }

    public void Report(
        PdfDiagnosticSeverity severity, string code, string message, int? page = null, int? objectNumber = null)
    {
        PdfDiagnostic? diagnostic = null;

        lock (_lock)
        {
            // The cap is checked first, so once 1000 entries exist nothing new is even added to
            // the seen set.
            if (_items.Count < MaxEntries
                && _seen.Add((code, message, page, objectNumber)))
            {
                // Severity is not part of the de-duplication key, so the same event reported at
                // two severities keeps only the first.
                diagnostic = new(severity, code, message, page, objectNumber);
                _items.Add(diagnostic);
            }
        }

        // The callback runs outside the lock so a slow or re-entrant handler cannot block other
        // reporting threads.
        if (diagnostic is not null)
        {
            Callback?.Invoke(diagnostic);
        }
    }
}
