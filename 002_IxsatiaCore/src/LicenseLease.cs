/*
 * Immutable record of a verified license lease: identifiers, validity times, minimum app version,
 * enabled features and echoed nonce.
 */
namespace Ixsatia.Core;
public sealed record LicenseLease(string LeaseId, string LicenseId, string DeviceId,
    DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, DateTimeOffset OfflineUntil,
    DateTimeOffset LicenseExpiresAt, string AppMinVersion, IReadOnlySet<string> Features,
    DateTimeOffset ServerTime, string ClientNonce);
