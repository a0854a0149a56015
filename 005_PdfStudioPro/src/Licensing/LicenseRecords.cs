using System;

namespace PdfStudioPro.Licensing;

/// <summary>
/// The signed content of a licence or trial receipt. The property names are those of the
/// server's JSON, read and written with the default serializer options.
/// </summary>
internal sealed record Entitlement(
    Guid LicenseId,
    Guid Device,
    int MajorVersion,
    DateTimeOffset IssuedAt,
    DateTimeOffset? ValidUntil,
    string Plan,
    DateTimeOffset? TrialEndsAt = null,
    DateTimeOffset? LicenseEndsAt = null);

/// <summary>The PC name and Windows version, sent only when the user agrees.</summary>
internal sealed record DeviceDetails(string Name, string Os);

internal sealed record ActivationRequest(string Code, Guid Device, int MajorVersion, DeviceDetails? DeviceDetails = null);

internal sealed record ActivationResponse(string Token);
