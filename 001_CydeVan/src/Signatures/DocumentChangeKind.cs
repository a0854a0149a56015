namespace CydeVan.Signatures;

/// <summary>What a change made after a signature touched.</summary>
public enum DocumentChangeKind
{
    Other,
    Structure,
    Metadata,
    ValidationData,
    DocumentTimestamp,
    Signature,
    FormFields,
    FormFill,
    Annotation,
    Pages,
    PageContent,
}
