namespace CydeVan;

public enum PdfDiagnosticSeverity
{
    Information,
    Warning,
}

/// <summary>User access permissions (the /P bits of the encryption dictionary).</summary>
[Flags]
public enum PdfPermissions
{
    None = 0,
    Print = 4,
    Modify = 8,
    Copy = 16,
    Annotate = 32,
    FillForms = 256,
    ExtractForAccessibility = 512,
    Assemble = 1024,
    PrintHighQuality = 2048,
    All = Print | Modify | Copy | Annotate | FillForms | ExtractForAccessibility | Assemble | PrintHighQuality,
    Default = All,
}

/// <summary>/PageLayout of the catalog; the member names are the PDF names.</summary>
public enum PdfPageLayout
{
    SinglePage,
    OneColumn,
    TwoColumnLeft,
    TwoColumnRight,
    TwoPageLeft,
    TwoPageRight,
}

/// <summary>/PageMode of the catalog; the member names are the PDF names.</summary>
public enum PdfPageMode
{
    UseNone,
    UseOutlines,
    UseThumbs,
    FullScreen,
    UseOC,
    UseAttachments,
}

/// <summary>/AFRelationship of an associated file; the member names are the PDF names.</summary>
public enum AttachmentRelationship
{
    Source,
    Data,
    Alternative,
    Supplement,
    EncryptedPayload,
    FormData,
    Schema,
    Unspecified,
}

/// <summary>Annotation flags (/F).</summary>
[Flags]
public enum AnnotationFlags
{
    None = 0,
    Invisible = 1,
    Hidden = 2,
    Print = 4,
    NoZoom = 8,
    NoRotate = 16,
    NoView = 32,
    ReadOnly = 64,
    Locked = 128,
    ToggleNoView = 256,
    LockedContents = 512,
}

/// <summary>Text markup annotation types; the member names are the PDF subtypes.</summary>
public enum TextMarkupType
{
    Highlight,
    Underline,
    Squiggly,
    StrikeOut,
}

/// <summary>Line endings of line annotations (/LE); the member names are the PDF names.</summary>
public enum LineEnding
{
    None,
    Square,
    Circle,
    OpenArrow,
    ClosedArrow,
}

/// <summary>The PDF/UA part a document claims.</summary>
public enum PdfUAConformance
{
    PdfUA1,
    PdfUA2,
}
