using System.Security.Cryptography.X509Certificates;
using CydeVan.Objects;

namespace CydeVan.Signatures;

/// <summary>
/// Options for adding long-term validation data; all values are read as set when processing runs.
/// </summary>
public sealed class LtvOptions
{
    /// <summary>Use CRLs (RFC 5280); default true.</summary>
    public bool UseCrls { get; set; } = true;

    /// <summary>Use OCSP responses (RFC 6960); default true.</summary>
    public bool UseOcsp { get; set; } = true;

    /// <summary>Also include CRLs where an OCSP response is available; default false.</summary>
    public bool IncludeCrlsWithOcsp { get; set; }

    /// <summary>Signature field names to process; null for the default selection.</summary>
    public IReadOnlyCollection<string>? FieldNames { get; set; }

    /// <summary>Also record a /VRI entry for the signature; default false.</summary>
    public bool IncludeVri { get; set; }

    /// <summary>Additionally embedded certificates (e.g. roots).</summary>
    public IList<X509Certificate2> AdditionalCertificates { get; } = new List<X509Certificate2>();

    /// <summary>Upper limit on the number of certificates; default 100.</summary>
    public int MaxCertificates { get; set; } = 100;

    /// <summary>Revocation data source; default an HttpRevocationSource.</summary>
    public IRevocationSource RevocationSource { get; set; } = new HttpRevocationSource();

    /// <summary>Password for an encrypted target PDF.</summary>
    public string? Password { get; set; }
}

/// <summary>
/// The outcome of adding validation data; the counts cover only newly added items, not data already
/// present.
/// </summary>
public sealed class LtvResult
{
    internal LtvResult(byte[] pdf, int certificates, int ocsps, int crls,
        bool complete, IReadOnlyList<string> warnings, PadesLevel? level = null)
    {
        // The warnings list is stored as given, not copied.
        Pdf = pdf;
        CertificatesAdded = certificates;
        OcspResponsesAdded = ocsps;
        CrlsAdded = crls;
        IsComplete = complete;
        Warnings = warnings;
        Level = level;
    }

    /// <summary>The output PDF.</summary>
    public byte[] Pdf { get; }

    /// <summary>Certificates newly added.</summary>
    public int CertificatesAdded { get; }

    /// <summary>OCSP responses newly added.</summary>
    public int OcspResponsesAdded { get; }

    /// <summary>CRLs newly added.</summary>
    public int CrlsAdded { get; }

    /// <summary>Whether the validation data is complete.</summary>
    public bool IsComplete { get; }

    /// <summary>Problems met while gathering the validation data.</summary>
    public IReadOnlyList<string> Warnings { get; }

    /// <summary>The PAdES level reached, or null.</summary>
    public PadesLevel? Level { get; }
}
