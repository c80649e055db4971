/*
 * Immutable snapshot of license state, control permission, optional expiry and error text.
 */
namespace App.Activation;

internal sealed record LicenseStatus(
    string State,
    bool CanControl,
    DateTimeOffset? LicenseExpiresAt,
    string Error);
