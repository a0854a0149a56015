using System.Linq;

namespace CydeVan;

/// <summary>A recovery event the library logged while reading or writing a document.</summary>
public sealed class PdfDiagnostic
{
    internal PdfDiagnostic(
        PdfDiagnosticSeverity severity, string code, string message, int? pageNumber, int? objectNumber)
    {
        Severity = severity;
        Code = code;
        Message = message;
        PageNumber = pageNumber;
        ObjectNumber = objectNumber;
    }

    public PdfDiagnosticSeverity Severity { get; }

    /// <summary>Stable, machine-readable identifier; log and match on this.</summary>
    public string Code { get; }

    /// <summary>Human-readable explanation; wording may change between releases.</summary>
    public string Message { get; }

    /// <summary>1-based page number when the event concerns a specific page.</summary>
    public int? PageNumber { get; }

    /// <summary>Object number involved, when known.</summary>
    public int? ObjectNumber { get; }

    public override string ToString()
    {
        // Absent locators are filtered out, so one known value yields "page 3" or "object 12" and
        // both yield "page 3, object 12".
        var locator = string.Join(", ", new[]
        {
            PageNumber is { } page ? $"page {page}" : null,
            ObjectNumber is { } obj ? $"object {obj}" : null,
        }.Where(s => s is not null));

        // An empty locator means neither number is set; the parentheses are then left out
        // entirely.
        return locator is "" ? $"{Severity} {Code}: {Message}" : $"{Severity} {Code} ({locator}): {Message}";
    }
}
