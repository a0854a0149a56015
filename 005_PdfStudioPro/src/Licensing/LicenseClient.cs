/*
 * Defines the request and response records for trial, refresh and issue calls, plus a static
 * helper that creates and checks license tokens. A token is the Base64 of the JSON-serialized
 * entitlement, a dot, and the Base64 of an ECDSA SHA-256 signature over those same JSON bytes.
 * Sign builds that format. Authenticate splits the token, checks the signature and enforces plan
 * and date consistency. Verify calls Authenticate and then ties the result to one device, one
 * major version and the current time.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using CydeVan;

namespace PdfStudioPro.Licensing;

internal sealed record PublicTrialRequest(
    string Machine,
    int MajorVersion,
    DeviceDetails? DeviceDetails = null,
    string? DocumentUseReceipt = null,
    bool? UsageConsent = null,
    string? UsageOptOutReceipt = null);

internal sealed record RefreshRequest(string Token, Guid Device, int? MajorVersion = null, DeviceDetails? DeviceDetails = null);

/// <summary>
/// Unless set, an issue request carries major version 0 and a device count of 2.
/// </summary>
internal sealed record IssueRequest(string Plan, int MajorVersion = 0, int Devices = 2);

internal sealed record IssueResponse(Guid LicenseId, string Code, DateTimeOffset? EndsAt);

// Firma e verifica ECDSA del token: la verifica usa la sola chiave pubblica.
internal static class LicenseToken
{
    internal static string Sign(Entitlement entitlement, ECDsa key)
    {
        // These exact bytes are both signed and embedded, so Authenticate verifies the bytes it
        // then deserializes rather than a re-serialization.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(entitlement);
        byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256);
        return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(signature);
    }

    internal static Entitlement Verify(string token, ECDsa publicKey, Guid device, int major, DateTimeOffset now)
    {
        // A bad signature or inconsistent content throws here, before any device, version or time
        // comparison.
        var entitlement = Authenticate(token, publicKey);
        bool deviceOk = entitlement.Device == device;
        bool versionOk = entitlement.MajorVersion == major;
        // Issue times up to five minutes ahead of now are accepted; with now at 10:00, IssuedAt
        // 10:04 passes and 10:06 fails.
        bool issuedOk = entitlement.IssuedAt <= now.AddMinutes(5);
        // A null ValidUntil means no expiry; otherwise it must be strictly later than now.
        bool validUntilOk = entitlement.ValidUntil is null || entitlement.ValidUntil > now;
        if (deviceOk && versionOk && issuedOk && validUntilOk)
        {
            return entitlement;
        }

        throw new CryptographicException("Licenza scaduta o incompatibile con questo dispositivo o versione.");
    }

    // Verifica la firma e il formato del blocco di contenuto, senza controlli di dispositivo.
    internal static Entitlement Authenticate(string token, ECDsa publicKey)
    {
        // Tokens over 4096 characters become an empty array, so they fail the two-part check
        // without being split.
        string[] parts = token.Length <= 4096
            ? token.Split('.')
            : Array.Empty<string>();
        if (parts.Length != 2)
        {
            throw new CryptographicException("Formato licenza non valido.");
        }

        // Malformed Base64 throws FormatException here, not CryptographicException.
        byte[] signedData = Convert.FromBase64String(parts[0]);
        byte[] signature = Convert.FromBase64String(parts[1]);
        if (!publicKey.VerifyData(signedData, signature, HashAlgorithmName.SHA256))
        {
            throw new CryptographicException("Firma della licenza non valida.");
        }

        Entitlement? entitlement = JsonSerializer.Deserialize<Entitlement>(signedData);
        // Rejects empty ids and any plan other than perpetua or annuale. A perpetua ValidUntil, if
        // present, must fall after IssuedAt and at most 30 days later; issued on day 0 with day 31
        // fails. An annuale token needs a ValidUntil after IssuedAt. TrialEndsAt and LicenseEndsAt
        // are allowed only on annuale, must be after IssuedAt and not before ValidUntil, and never
        // appear together.
        if (entitlement is null
            || entitlement.LicenseId == Guid.Empty
            || entitlement.Device == Guid.Empty
            || (entitlement.Plan != "perpetua" && entitlement.Plan != "annuale")
            || (entitlement.Plan == "perpetua"
                && entitlement.ValidUntil is { } perpetualValidUntil
                && (perpetualValidUntil <= entitlement.IssuedAt
                    || perpetualValidUntil > entitlement.IssuedAt.AddDays(30)))
            || (entitlement.Plan == "annuale"
                && (entitlement.ValidUntil is not { } annualValidUntil || annualValidUntil <= entitlement.IssuedAt))
            || (entitlement.TrialEndsAt is { } offeredAnnualTrialEndsAt
                && (entitlement.Plan != "annuale"
                    || offeredAnnualTrialEndsAt <= entitlement.IssuedAt
                    || entitlement.ValidUntil > offeredAnnualTrialEndsAt))
            || (entitlement.LicenseEndsAt is { } fixedLicenseEndsAt
                && (entitlement.Plan != "annuale"
                    || entitlement.TrialEndsAt is not null
                    || fixedLicenseEndsAt <= entitlement.IssuedAt
                    || entitlement.ValidUntil > fixedLicenseEndsAt)))
        {
            throw new CryptographicException("Contenuto della licenza non valido.");
        }
        return entitlement;
    }
}
