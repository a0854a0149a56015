namespace CydeVan.Signatures;

/// <summary>A change between the states of a revision, checked against a DocMDP or FieldMDP signature.</summary>
public sealed class DocumentChange
{
    /// <summary>
    /// Instances are only created inside the library; callers receive them already evaluated
    /// against the signature.
    /// </summary>
    internal DocumentChange(DocumentChangeKind kind, string description, bool isPermitted)
    {
        Kind = kind;
        Description = description;
        IsPermitted = isPermitted;
    }

    /// <summary>Gets the kind of change.</summary>
    public DocumentChangeKind Kind { get; }

    /// <summary>Gets a description of the change.</summary>
    public string Description { get; }

    /// <summary>Gets whether the signature permits this change.</summary>
    public bool IsPermitted { get; }

    /// <inheritdoc/>
    public override string ToString() =>
        $"{Kind}: {Description}{(IsPermitted ? "" : " (not permitted)")}";
}
