using System.Security.Cryptography;

namespace CydeVan.Signatures;

/// <summary>A time-stamp authority client (RFC 3161).</summary>
public interface ITimestampClient
{
    /// <summary>Returns the DER TimeStampToken for <paramref name="imprint"/>, a hash made with <paramref name="hashAlgorithm"/>.</summary>
    byte[] GetTimestampToken(byte[] imprint, HashAlgorithmName hashAlgorithm);
}
