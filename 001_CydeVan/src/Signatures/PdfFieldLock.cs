using CydeVan.Objects;

namespace CydeVan.Signatures;

/// <summary>
/// The SigFieldLock transform-parameter block of a signature: the named form
/// fields are locked against change after this signature.
/// </summary>
public sealed class PdfFieldLock
{
    // Dictionary types of the field-lock block.
    internal static readonly PdfName SigFieldLock = PdfName.Get("SigFieldLock");
    /// <summary>
    /// ToDictionary compares against this instance to decide whether to add /V.
    /// </summary>
    internal static readonly PdfName TransformParams = PdfName.Get("TransformParams");

    /// <summary>
    /// The constructor is private so Fields can only be built through All, Validate or
    /// FromDictionary, which keep Include and Exclude non-empty.
    /// </summary>
    private PdfFieldLock(FieldLockAction action, IReadOnlyList<string> fields)
    {
        Action = action;
        Fields = fields;
    }

    /// <summary>The locking scope (/Action).</summary>
    public FieldLockAction Action { get; }

    /// <summary>
    /// The named fields (/Fields) — the fields to lock for
    /// <see cref="FieldLockAction.Include"/>, the fields to leave editable for
    /// <see cref="FieldLockAction.Exclude"/>; always empty for
    /// <see cref="FieldLockAction.All"/>.
    /// </summary>
    public IReadOnlyList<string> Fields { get; }

    /// <summary>Locks every form field against change after this signature.</summary>
    public static PdfFieldLock All() => new(FieldLockAction.All, Array.Empty<string>());

    /// <summary>Locks just the named form fields; the rest stay editable (≥ 1 name).</summary>
    public static PdfFieldLock Include(params string[] fields)
        => new(FieldLockAction.Include, Validate(fields));

    /// <summary>Leaves just the named form fields editable; the rest are locked (≥ 1 name).</summary>
    public static PdfFieldLock Exclude(params string[] fields)
        => new(FieldLockAction.Exclude, Validate(fields));

    /// <summary>
    /// Does this lock freeze the named form field? Field names are matched
    /// exactly and case-sensitively.
    /// </summary>
    public bool Locks(string fieldName) => Action switch
    {
        FieldLockAction.Include => Fields.Contains(fieldName, StringComparer.Ordinal),
        FieldLockAction.Exclude => !Fields.Contains(fieldName, StringComparer.Ordinal),
        _ => true,
    };

    /// <summary>
    /// All prints without a field list because its Fields are always empty.
    /// </summary>
    public override string ToString()
        => Action == FieldLockAction.All
            ? FieldLockAction.All.ToString()
            : $"{Action}: {string.Join(", ", Fields)}";

    private static string[] Validate(string[] fields)
    {
        // An empty Include would lock nothing and an empty Exclude would equal All, so at least
        // one name is required.
        if (fields.Length == 0)
            throw new ArgumentException(
                "At least one field name is required.", nameof(fields));
        // Null is rejected alongside empty, since the names become PDF strings.
        if (fields.Any(string.IsNullOrEmpty))
            throw new ArgumentException(
                "Field names must not be empty.", nameof(fields));
        // A repeated name is redundant in the array.
        return fields.Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// The dictionary of the given type; a TransformParams dictionary also
    /// carries /V 1.2.
    /// </summary>
    internal PdfDictionary ToDictionary(PdfName type)
    {
        var dict = new PdfDictionary(type);
        dict[PdfName.Get("Action")] = PdfName.Get(Action.ToString());
        // /Fields is written only for Include and Exclude, matching the empty Fields of All.
        if (Action != FieldLockAction.All)
            dict[PdfName.Fields] = new PdfArray(Fields.Select(f => new PdfString(f)));
        if (type == TransformParams)
            dict[PdfName.V] = PdfName.Get("1.2");
        return dict;
    }

    /// <summary>The block carried by a signature's TransformParams (null when there is none).</summary>
    internal static PdfFieldLock? FromDictionary(PdfDictionary? d)
    {
        // Enum.IsDefined stops numeric action names, which TryParse accepts, from becoming
        // undefined enum values.
        if (d is null || !Enum.TryParse(d.GetName(PdfName.Get("Action"))?.Value, out FieldLockAction action)
            || !Enum.IsDefined(action))
            return null;
        // Any /Fields entry is ignored for All, keeping its Fields empty.
        if (action == FieldLockAction.All)
            return All();
        // Entries that are not strings, or are empty, are dropped and duplicates are removed, just
        // as Validate does for constructed locks.
        string[]? fields = d.GetArray(PdfName.Fields)?
            .Select(o => (o.Resolve() as PdfString)?.Text)
            .Where(f => !string.IsNullOrEmpty(f))
            .Select(f => f!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Include/Exclude without any named field is not valid.
        return fields is { Length: > 0 } ? new PdfFieldLock(action, fields) : null;
    }
}
