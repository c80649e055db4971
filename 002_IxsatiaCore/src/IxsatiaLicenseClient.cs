/*
 * Runs the device side of license activation and renewal against a license server. Each request is
 * signed by the device identity over a fresh nonce and timestamp. The reply must pass
 * LicenseLeaseVerifier for this device and that nonce. CanControl reads the accepted lease and the
 * monotonic time of the last success. Failures set LastError but leave State and the lease as they
 * were.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ixsatia.Core;

public sealed class IxsatiaLicenseClient : IDisposable
{
    private readonly HttpClient http;
    private readonly Uri baseUri;
    private readonly DeviceIdentity identity;
    private readonly LicenseLeaseVerifier verifier;
    private readonly ILicenseClock clock;
    private LicenseLease? lease;
    private long lastSuccessMonotonic;
    private string? licenseKey;

    /// <summary>
    /// Trailing slashes are trimmed and api/license/ is appended with its own slash, so activate
    /// and verify resolve beneath it rather than replacing the last path segment.
    /// </summary>
    public IxsatiaLicenseClient(HttpClient http, Uri baseUri, DeviceIdentity identity, string serverPublicKeyBase64, ILicenseClock? clock = null)
    { this.http = http; this.baseUri = new Uri(baseUri.ToString().TrimEnd('/') + "/api/license/"); this.identity = identity; verifier = new(serverPublicKeyBase64); this.clock = clock ?? new SystemLicenseClock(); }
    public string State { get; private set; } = LicenseState.NotActivated;
    public LicenseLease? Lease => lease;
    public string? LastError { get; private set; }
    /// <summary>
    /// Active allows control until ExpiresAt. Grace also needs the license to be unexpired, and
    /// less time since the last accepted lease than OfflineUntil minus IssuedAt. Other states give
    /// false.
    /// </summary>
    public bool CanControl => lease is not null && (State == LicenseState.Active ? clock.UtcNow < lease.ExpiresAt : State == LicenseState.Grace && clock.UtcNow < lease.LicenseExpiresAt && clock.Since(lastSuccessMonotonic) < lease.OfflineUntil - lease.IssuedAt);
    public async Task ActivateAsync(string licenseKey, CancellationToken cancel = default)
    {
        if (string.IsNullOrWhiteSpace(licenseKey)) throw new LicenseException("LicenseMissing", LicenseState.NotActivated);
        // The key is kept only during the call and is cleared on both success and failure.
        this.licenseKey = licenseKey;
        try
        {
            var lease = await PostAsync("activate", licenseKey, "", cancel);
            accept(lease, LicenseState.Active);
            this.licenseKey = null;
        }
        catch (Exception ex) { this.licenseKey = null; fail(ex); throw; }
    }
    public async Task EnsureActiveAsync(string activationCode, CancellationToken cancel = default)
    {
        // If the refresh throws, the exception escapes and activation is not tried.
        if (lease is not null && CanControl) await RefreshAsync(cancel);
        if (!CanControl) await ActivateAsync(activationCode, cancel);
    }
    public async Task RefreshAsync(CancellationToken cancel = default)
    {
        // Sends the current lease id, or an empty string before any lease exists.
        try { accept(await PostAsync("verify", null, lease?.LeaseId ?? "", cancel), LicenseState.Active); }
        catch (Exception ex) { fail(ex); throw; }
    }
    private async Task<LicenseLease> PostAsync(string action, string? key, string leaseId, CancellationToken cancel)
    {
        var nonce = LicenseEncoding.Encode(RandomNumberGenerator.GetBytes(32));
        var ts = clock.UtcNow.ToUnixTimeSeconds();
        var keyHash = string.IsNullOrEmpty(key) ? "" : LicenseEncoding.HashLicenseKey(key);
        var proof = LicenseRequest.Canonical(action, identity.DeviceId, leaseId, ts, nonce, LicenseAlgorithms.RequestSignature, keyHash);
        // Any action other than activate is posted to verify.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, action == "activate" ? "activate" : "verify"));
        request.Content = JsonContent.Create(action == "activate" ? (object)new { LicenseKey = key, DeviceId = identity.DeviceId, PublicKeyPem = identity.PublicKeyPem, Nonce = nonce, Proof = LicenseEncoding.Encode(identity.Sign(Encoding.UTF8.GetBytes(proof))), Algorithm = LicenseAlgorithms.RequestSignature, Timestamp = ts } : new { DeviceId = identity.DeviceId, PublicKeyPem = identity.PublicKeyPem, LeaseId = leaseId, Nonce = nonce, Proof = LicenseEncoding.Encode(identity.Sign(Encoding.UTF8.GetBytes(proof))), Algorithm = LicenseAlgorithms.RequestSignature, Timestamp = ts });
        using var response = await http.SendAsync(request, cancel);
        var body = await response.Content.ReadAsStringAsync(cancel);
        if (!response.IsSuccessStatusCode)
        {
            // The body's message property becomes the exception code; bodies that fail to parse or
            // lack a message fall back to LicenseMissing.
            var message = "LicenseMissing"; try { using var doc = JsonDocument.Parse(body); if (doc.RootElement.TryGetProperty("message", out var m)) message = m.GetString() ?? message; } catch { }
            throw new LicenseException(message, LicenseState.ServerUnavailable);
        }
        // The lease must carry back the nonce this request sent.
        return verifier.Verify(EnvelopeJson(body), identity.DeviceId, nonce);
    }
    /// <summary>
    /// Unwraps an Envelope property when present; otherwise the whole body is treated as the
    /// envelope.
    /// </summary>
    private static string EnvelopeJson(string json)
    {
        using var d = JsonDocument.Parse(json);
        return d.RootElement.TryGetProperty("Envelope", out var envelope) ? envelope.GetRawText() : json;
    }
    /// <summary>
    /// A missing Payload or PayloadJson property throws KeyNotFoundException.
    /// </summary>
    private static string PayloadJson(string envelope)
    {
        using var d = JsonDocument.Parse(envelope);
        var canonical = d.RootElement.GetProperty("Payload").GetString() ?? "";
        using var payload = JsonDocument.Parse(LicenseEncoding.Decode(canonical));
        return payload.RootElement.GetProperty("PayloadJson").GetString() ?? "";
    }
    /// <summary>
    /// CanControl measures the grace window from the timestamp recorded here.
    /// </summary>
    private void accept(LicenseLease candidate, string state) { lease = candidate; lastSuccessMonotonic = clock.Timestamp; State = state; LastError = null; }
    /// <summary>
    /// A failed call keeps the server's code from a refusal, or else the failure's message, until
    /// a success clears it.
    /// </summary>
    private void fail(Exception failure) => LastError = failure is LicenseException refusal ? refusal.Code : failure.Message;
    /// <summary>
    /// Checks an envelope obtained elsewhere, without a server call, against its own payload and
    /// the current time instead of a nonce.
    /// </summary>
    public async Task<LicenseLease> AcceptLeaseAsync(string envelope, CancellationToken cancel = default) { var candidate = verifier.Verify(envelope, identity.DeviceId, PayloadJson(envelope), clock.UtcNow); accept(candidate, LicenseState.Active); await Task.CompletedTask; return candidate; }
    /// <summary>
    /// Disposes the HttpClient passed in, so this client owns it.
    /// </summary>
    public void Dispose() => http.Dispose();
}
