namespace CydeVan.Signatures;

/// <summary>The /Action of a field lock; the names are the PDF names.</summary>
public enum FieldLockAction
{
    All,
    Include,
    Exclude,
}
