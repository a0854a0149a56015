/*
 * Carries the outcome of a form data import: how many fields were set, the unknown field names,
 * and the error messages.
 */
using System.Text.Json;
using CydeVan.Objects;

namespace CydeVan.Forms;

/// <summary>Result of a data import.</summary>
public sealed class FormDataImportResult
{
    public int FieldsSet { get; init; }
    public IReadOnlyList<string> UnknownFields { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}
