namespace CydeVan.Signatures;

/// <summary>The revocation status of a certificate.</summary>
public enum RevocationStatus
{
    Unknown,
    Good,
    Revoked,
}
