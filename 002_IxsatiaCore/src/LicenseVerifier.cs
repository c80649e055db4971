/*
 * Verifies a signed lease envelope and maps its payload onto a LicenseLease. The verifier holds
 * one Ed25519 public key. Verify checks the algorithm tag and the signature over the raw payload
 * bytes first, then checks version, context, device, nonce and times. It throws a LicenseException
 * with a short code at the first failing check. LicenseRequest joins request fields into one
 * newline-separated string.
 */
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Ixsatia.Core;
public sealed class LicenseException(string code, string message, Exception? inner = null) : Exception(message, inner) { public string Code { get; } = code; }
/// <summary>
/// Decoding and the 32-byte Ed25519 key-length check happen here, so a bad key fails at
/// construction rather than on every Verify.
/// </summary>
public sealed class LicenseLeaseVerifier{private readonly byte[] key;public LicenseLeaseVerifier(string publicKeyBase64){key=LicenseEncoding.Decode(publicKeyBase64);if(key.Length!=32)throw new LicenseException("bad_public_key","授权公钥无效");}
public LicenseLease Verify(string envelope,string expectedDeviceId,string expectedNonce,DateTimeOffset? now=null){
// Empty, whitespace-only or longer-than-16384-character envelopes are rejected before any JSON
// parsing.
if(string.IsNullOrWhiteSpace(envelope) || envelope.Length>16384)throw new LicenseException("bad_lease","授权租约无效");
// The signature covers the decoded payload bytes, and no payload field is read until it verifies.
using var doc=JsonDocument.Parse(envelope);var root=doc.RootElement;if(!root.TryGetProperty("algorithm",out var algo) || algo.GetString()!=LicenseEncoding.SignatureAlgorithm)throw new LicenseException("bad_lease","授权签名算法无效");var payload=LicenseEncoding.Decode(root.GetProperty("payload").GetString()??"");var sig=LicenseEncoding.Decode(root.GetProperty("signature").GetString()??"");var verifier=new Ed25519Signer();verifier.Init(false,new Ed25519PublicKeyParameters(key,0));verifier.BlockUpdate(payload,0,payload.Length);if(!verifier.VerifySignature(sig))throw new LicenseException("bad_signature","授权签名验证失败");
using var payloadDoc=JsonDocument.Parse(payload);var p=payloadDoc.RootElement;if(p.GetProperty("version").GetInt32()!=1 || p.GetProperty("context").GetString()!=LicenseEncoding.LeaseContext)throw new LicenseException("bad_lease","租约版本或上下文无效");
// Device ids match ignoring case, while the nonce below must match exactly.
var device=p.GetProperty("deviceId").GetString()??"";if(!StringComparer.OrdinalIgnoreCase.Equals(device,expectedDeviceId))throw new LicenseException("wrong_device","租约不属于当前设备");
var nonce=p.GetProperty("clientNonce").GetString()??"";if(!StringComparer.Ordinal.Equals(nonce,expectedNonce))throw new LicenseException("bad_nonce","租约 nonce 无效");
// With issuedAt 10:00, offlineUntil may be at most 10:30, so 10:45 fails as bad_lease; it also may
// not pass licenseExpiresAt.
var actual=now??DateTimeOffset.UtcNow;var issued=p.GetProperty("issuedAtUtc").GetDateTimeOffset();var expires=p.GetProperty("expiresAtUtc").GetDateTimeOffset();var offline=p.GetProperty("offlineUntilUtc").GetDateTimeOffset();var licenseExpires=p.GetProperty("licenseExpiresAtUtc").GetDateTimeOffset();if(expires<=actual || offline<=actual || issued>expires)throw new LicenseException("expired_lease","租约已过期");if(offline>issued.AddMinutes(30) || offline>licenseExpires)throw new LicenseException("bad_lease","租约时间范围无效");
// Null entries become empty strings, and names differing only in case collapse into one.
var features=new HashSet<string>(p.GetProperty("features").EnumerateArray().Select(x=>x.GetString()??""),StringComparer.OrdinalIgnoreCase);
return new(p.GetProperty("leaseId").GetString()??"",p.GetProperty("licenseId").GetString()??"",device,issued,expires,offline,licenseExpires,p.GetProperty("appMinVersion").GetString()??"",features,p.GetProperty("serverTimeUtc").GetDateTimeOffset(),nonce);
}}
/// <summary>
/// The trailing empty element makes the result end with a newline; for example, timestamp 5 gives
/// "context\nop\ndev\nlease\n5\nnonce\nver\nhash\n".
/// </summary>
public static class LicenseRequest{public static string Canonical(string operation,string deviceId,string leaseId,long timestamp,string nonce,string appVersion,string licenseKeyHash)=>string.Join('\n',LicenseEncoding.LeaseContext,operation,deviceId,leaseId,timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture),nonce,appVersion,licenseKeyHash,"");}
