/*
 * Tests of the licence client and lease verifier against an in-process server. TestLicenseServer
 * is an HttpMessageHandler, so HttpClient calls never leave the process, and it signs lease
 * envelopes with an Ed25519 key whose public half the client is given. TestClock replaces both
 * wall time and the monotonic timestamp so tests can move them independently. Each test sets
 * Respond to choose the server's answer, then checks the recorded paths and the client's State,
 * CanControl, LastError or exception codes. The verifier tests change one payload field at a time
 * to show which check refuses it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ixsatia.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace IxsatiaSuite.Tests
{
    /// <summary>A licence clock the test moves by hand.</summary>
    internal sealed class TestClock : ILicenseClock
    {
        /// <summary>
        /// UtcNow stands for wall-clock time and Timestamp for a separate monotonic counter in
        /// ticks, so a test can move one without the other.
        /// </summary>
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;
        public long Timestamp { get; set; }
        /// <summary>
        /// Since returns the tick difference as a span; for example, Timestamp 12,000,000,000 minus
        /// 0 is 20 minutes.
        /// </summary>
        public TimeSpan Since(long timestamp) => TimeSpan.FromTicks(Timestamp - timestamp);
    }

    /// <summary>A licence server in the test: each request's path and JSON body go to respond.</summary>
    internal sealed class TestLicenseServer : HttpMessageHandler
    {
        /// <summary>
        /// The key is generated once and shared by every instance; the client trusts its public
        /// half, so any other signing key yields bad_signature.
        /// </summary>
        public static readonly Ed25519PrivateKeyParameters Key = new Ed25519PrivateKeyParameters(new SecureRandom());
        public static string PublicKey => Convert.ToBase64String(Key.GeneratePublicKey().GetEncoded());
        public readonly List<string> Paths = new List<string>();
        public Func<string, JsonElement, HttpResponseMessage> Respond;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Paths.Add(request.RequestUri.AbsolutePath);
            // Clone is needed because the document is disposed when the using block ends, while
            // the responder may keep the element.
            using (JsonDocument body = JsonDocument.Parse(await request.Content.ReadAsStringAsync()))
                return Respond(request.RequestUri.AbsolutePath, body.RootElement.Clone());
        }

        /// <summary>
        /// This builds a payload that is valid at now: the lease expires in 10 minutes, offline use
        /// runs to 20 minutes and the licence to 30 days. The verifier tests alter one field to
        /// break it.
        /// </summary>
        public static Dictionary<string, object> Payload(string device, string nonce, DateTimeOffset now)
        {
            return new Dictionary<string, object>
            {
                ["version"] = 1, ["context"] = LicenseEncoding.LeaseContext, ["deviceId"] = device, ["clientNonce"] = nonce,
                ["issuedAtUtc"] = now, ["expiresAtUtc"] = now.AddMinutes(10), ["offlineUntilUtc"] = now.AddMinutes(20),
                ["licenseExpiresAtUtc"] = now.AddDays(30), ["features"] = new[] { "Control" }, ["leaseId"] = "lease-1",
                ["licenseId"] = "licence-1", ["appMinVersion"] = "1.0", ["serverTimeUtc"] = now
            };
        }

        /// <summary>
        /// The envelope signs the UTF-8 JSON bytes and carries base64 of those same bytes, so the
        /// signature covers exactly what the verifier decodes. The algorithm label can be
        /// overridden without changing the Ed25519 signature.
        /// </summary>
        public static string Envelope(Dictionary<string, object> payload, string algorithm = "Ed25519", Ed25519PrivateKeyParameters key = null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload));
            Ed25519Signer signer = new Ed25519Signer();
            signer.Init(true, key ?? Key);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return JsonSerializer.Serialize(new Dictionary<string, string>
            {
                ["algorithm"] = algorithm, ["payload"] = Convert.ToBase64String(bytes), ["signature"] = Convert.ToBase64String(signer.GenerateSignature())
            });
        }

        public static HttpResponseMessage Json(HttpStatusCode code, string json)
        {
            return new HttpResponseMessage(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }

        /// <summary>Answers with a lease for the nonce and device of the request, as a real server does.</summary>
        public HttpResponseMessage Lease(string path, JsonElement body)
        {
            // The lease echoes deviceId and nonce from the request, so it binds to this client's
            // request, and it is wrapped under an Envelope property.
            return Json(HttpStatusCode.OK, "{\"Envelope\":" + Envelope(Payload(body.GetProperty("deviceId").GetString(), body.GetProperty("nonce").GetString(), DateTimeOffset.UtcNow)) + "}");
        }
    }

    public sealed class LicenseTests
    {
        readonly TestLicenseServer server = new TestLicenseServer();
        readonly TestClock clock = new TestClock();
        readonly DeviceIdentity device = DeviceIdentity.LoadOrCreate(Path.Combine(Ui.TempRoot(), "device.key"));
        readonly IxsatiaLicenseClient client;

        public LicenseTests()
        {
            // Port 9 is never contacted, because the handler answers in process.
            client = new IxsatiaLicenseClient(new HttpClient(server), new Uri("http://127.0.0.1:9/"), device, TestLicenseServer.PublicKey, clock);
        }

        [Fact]
        public async Task ActivationSendsASignedRequestAndAcceptsTheLease()
        {
            server.Respond = (path, body) =>
            {
                // The server rebuilds the canonical text with an empty lease id and the hashed
                // key, then checks proof against the public key the client sent, which shows the
                // request was signed by the device key.
                string canonical = LicenseRequest.Canonical("activate", body.GetProperty("deviceId").GetString(), "", body.GetProperty("timestamp").GetInt64(),
                    body.GetProperty("nonce").GetString(), LicenseAlgorithms.RequestSignature, LicenseEncoding.HashLicenseKey("KEY-1"));
                // This takes the base64 line that follows the PEM header.
                string pem = body.GetProperty("publicKeyPem").GetString().Split('\n')[1];
                Ed25519Signer verifier = new Ed25519Signer();
                verifier.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(pem)));
                byte[] signed = Encoding.UTF8.GetBytes(canonical);
                verifier.BlockUpdate(signed, 0, signed.Length);
                Assert.True(verifier.VerifySignature(Convert.FromBase64String(body.GetProperty("proof").GetString())));
                // The plain key is sent as well, beside its hash inside the signed text.
                Assert.Equal("KEY-1", body.GetProperty("licenseKey").GetString());
                return server.Lease(path, body);
            };
            await client.ActivateAsync("KEY-1");
            Assert.Equal(new[] { "/api/license/activate" }, server.Paths);
            Assert.Equal(LicenseState.Active, client.State);
            Assert.True(client.CanControl);
            // The payload lists Control, yet lower-case control is found in Features.
            Assert.True(client.Lease.Features.Contains("control"));
        }

        [Fact]
        public async Task RefusalCarriesTheServersCode()
        {
            // A 403 body's message becomes both the exception code and LastError.
            server.Respond = (path, body) => TestLicenseServer.Json(HttpStatusCode.Forbidden, "{\"message\":\"license_revoked\"}");
            LicenseException refused = await Assert.ThrowsAsync<LicenseException>(() => client.ActivateAsync("KEY-1"));
            Assert.Equal("license_revoked", refused.Code);
            Assert.Equal("license_revoked", client.LastError);
            // A 500 with a non-JSON body is reported as LicenseMissing.
            server.Respond = (path, body) => TestLicenseServer.Json(HttpStatusCode.InternalServerError, "<html>");
            Assert.Equal("LicenseMissing", (await Assert.ThrowsAsync<LicenseException>(() => client.RefreshAsync())).Code);
            Assert.Equal("LicenseMissing", client.LastError);
            // A transport failure propagates unchanged, while LastError takes its message.
            server.Respond = (path, body) => throw new HttpRequestException("offline");
            await Assert.ThrowsAsync<HttpRequestException>(() => client.RefreshAsync());
            Assert.Equal("offline", client.LastError);
            // A blank key fails with LicenseMissing before any request, since the responder would
            // otherwise throw HttpRequestException.
            Assert.Equal("LicenseMissing", (await Assert.ThrowsAsync<LicenseException>(() => client.ActivateAsync(" "))).Code);
            Assert.Equal(LicenseState.NotActivated, client.State);
            Assert.False(client.CanControl);
        }

        [Fact]
        public async Task RefreshSendsTheLeaseAndEnsureActivatesOnlyWhenNeeded()
        {
            string leaseSent = null;
            server.Respond = (path, body) =>
            {
                if (path.EndsWith("verify")) leaseSent = body.GetProperty("leaseId").GetString();
                return server.Lease(path, body);
            };
            await client.EnsureActiveAsync("KEY-1");
            await client.EnsureActiveAsync("KEY-1");
            // The first call activates; the second holds a lease and only verifies, sending that
            // lease's id.
            Assert.Equal(new[] { "/api/license/activate", "/api/license/verify" }, server.Paths);
            Assert.Equal("lease-1", leaseSent);
        }

        [Fact]
        public async Task CanControlFollowsTheClockInActiveAndGrace()
        {
            server.Respond = server.Lease;
            await client.ActivateAsync("KEY-1");
            // Control ends at the exact expiry instant, so ExpiresAt is exclusive.
            clock.UtcNow = client.Lease.ExpiresAt;
            Assert.False(client.CanControl);

            // Reflection forces the Grace state so CanControl can be tested there.
            typeof(IxsatiaLicenseClient).GetProperty("State").SetValue(client, LicenseState.Grace);
            Assert.True(client.CanControl);
            // In Grace the monotonic clock governs: 20 minutes of elapsed timestamp ends control,
            // the same span as the payload's offline allowance.
            clock.Timestamp += TimeSpan.FromMinutes(20).Ticks;
            Assert.False(client.CanControl);
            // At 19 minutes the client is back within grace, but wall time at the licence expiry
            // still ends control.
            clock.Timestamp -= TimeSpan.FromMinutes(1).Ticks;
            clock.UtcNow = client.Lease.LicenseExpiresAt;
            Assert.False(client.CanControl);
        }

        [Fact]
        public async Task AcceptLeaseTakesALeaseForTheNonceItsEnvelopeNames()
        {
            string envelope = TestLicenseServer.Envelope(TestLicenseServer.Payload(device.DeviceId, "n1", clock.UtcNow.AddSeconds(-1)));
            string named = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"PayloadJson\":\"n1\"}"));
            // An extra Payload property is appended beside the signed payload; the lease still
            // takes nonce n1, and because no request was made, the nonce accepted is the one the
            // envelope names.
            LicenseLease lease = await client.AcceptLeaseAsync(envelope.TrimEnd('}') + ",\"Payload\":\"" + named + "\"}");
            Assert.Equal("n1", lease.ClientNonce);
            Assert.Equal(LicenseState.Active, client.State);
            Assert.True(client.CanControl);
        }

        [Fact]
        public void CanonicalRequestIsOneFieldALine()
        {
            // The fields are joined with newlines in order: context, action, device, lease,
            // timestamp, nonce, algorithm and key hash, with a trailing newline; an empty field
            // still keeps its line.
            Assert.Equal(LicenseEncoding.LeaseContext + "\nverify\ndev\nlease\n1700000000\nnonce\nEd25519\n\n",
                LicenseRequest.Canonical("verify", "dev", "lease", 1700000000, "nonce", "Ed25519", ""));
        }

        public static IEnumerable<object[]> Refusals()
        {
            // Each row pairs the expected code with one change to an otherwise valid payload.
            // Offline use 31 minutes out and a licence ending at 15 minutes are both refused,
            // while the defaults of 20 minutes and 30 days pass.
            yield return new object[] { "bad_lease", (Func<Dictionary<string, object>, string>)(p => TestLicenseServer.Envelope(p, "RSA")) };
            yield return new object[] { "bad_signature", (Func<Dictionary<string, object>, string>)(p => TestLicenseServer.Envelope(p, key: new Ed25519PrivateKeyParameters(new SecureRandom()))) };
            yield return new object[] { "wrong_device", Changed("deviceId", "other") };
            yield return new object[] { "bad_nonce", Changed("clientNonce", "N") };
            yield return new object[] { "bad_lease", Changed("context", "other") };
            yield return new object[] { "expired_lease", Changed("expiresAtUtc", DateTimeOffset.UtcNow.AddSeconds(-1)) };
            yield return new object[] { "bad_lease", Changed("offlineUntilUtc", DateTimeOffset.UtcNow.AddMinutes(31)) };
            yield return new object[] { "bad_lease", Changed("licenseExpiresAtUtc", DateTimeOffset.UtcNow.AddMinutes(15)) };
        }

        static Func<Dictionary<string, object>, string> Changed(string field, object value)
        {
            // The change is made on the dictionary passed in, which is a fresh Payload on each
            // run.
            return payload => { payload[field] = value; return TestLicenseServer.Envelope(payload); };
        }

        [Theory]
        [MemberData(nameof(Refusals))]
        public void VerifierRefuses(string code, Func<Dictionary<string, object>, string> envelope)
        {
            LicenseLeaseVerifier verifier = new LicenseLeaseVerifier(TestLicenseServer.PublicKey);
            string lease = envelope(TestLicenseServer.Payload("dev", "nonce", DateTimeOffset.UtcNow.AddSeconds(-5)));
            Assert.Equal(code, Assert.Throws<LicenseException>(() => verifier.Verify(lease, "DEV", "nonce")).Code);
        }

        [Fact]
        public void VerifierNeedsA32ByteKey()
        {
            // A 31-byte key is refused at construction with bad_public_key; Ed25519 public keys
            // are 32 bytes.
            Assert.Equal("bad_public_key", Assert.Throws<LicenseException>(() => new LicenseLeaseVerifier(Convert.ToBase64String(new byte[31]))).Code);
        }
    }
}
