using System.Security.Cryptography;
using System.Text;

namespace Ixsatia.Core;

/// <summary>
/// The states IxsatiaLicenseClient sets and the launcher compares.
/// </summary>
public static class LicenseState
{
    public const string NotActivated = "NotActivated";
    public const string Active = "Active";
    public const string Grace = "Grace";
    public const string ServerUnavailable = "ServerUnavailable";
}

public static class LicenseAlgorithms
{
    /// <summary>
    /// The device signs its requests with its Ed25519 key (DeviceIdentity).
    /// </summary>
    public const string RequestSignature = "Ed25519";
}

/// <summary>
/// Binary values (keys, signatures, nonces, payloads) travel as standard Base64.
/// </summary>
public static class LicenseEncoding
{
    /// <summary>
    /// First line of every signed request and the context every lease payload must carry.
    /// </summary>
    public const string LeaseContext = "ixsatia-license-lease-v1";

    /// <summary>
    /// The server signs leases with Ed25519.
    /// </summary>
    public const string SignatureAlgorithm = "Ed25519";

    public static string Encode(byte[] bytes) => Convert.ToBase64String(bytes);

    public static byte[] Decode(string text) => Convert.FromBase64String(text);

    /// <summary>
    /// The key itself is never sent in a signed string, only its SHA-256 hash.
    /// </summary>
    public static string HashLicenseKey(string licenseKey)
    {
        using var sha = SHA256.Create();
        return Encode(sha.ComputeHash(Encoding.UTF8.GetBytes(licenseKey)));
    }
}
