namespace PdfStudioPro;

/// <summary>The observable state of the account licence.</summary>
internal readonly record struct LicenseState(
    LicensePhase Phase,
    DateTimeOffset? EndsAt = null);
