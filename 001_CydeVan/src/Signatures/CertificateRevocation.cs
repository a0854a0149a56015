using System;
using System.Security.Cryptography.X509Certificates;

namespace CydeVan.Signatures;

/// <summary>The revocation status of a certificate together with its provenance.</summary>
public sealed record CertificateRevocation(
    X509Certificate2 Certificate,
    RevocationStatus Status,
    string Source,
    DateTimeOffset? IssuedAt,
    DateTimeOffset? RevocationTime,
    bool IsFresh);
