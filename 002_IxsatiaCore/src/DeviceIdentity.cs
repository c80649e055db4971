using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Ixsatia.Core;

/// <summary>
/// This device's Ed25519 key pair. DeviceId is the first 16 bytes of the public key's SHA-256 as
/// hex; the server learns the public key from PublicKeyPem and checks each request's signature.
/// </summary>
public sealed class DeviceIdentity
{
    private readonly Ed25519PrivateKeyParameters key;

    private DeviceIdentity(Ed25519PrivateKeyParameters key)
    {
        this.key = key;
        var publicKey = key.GeneratePublicKey();
        using var sha = SHA256.Create();
        DeviceId = Convert.ToHexString(sha.ComputeHash(publicKey.GetEncoded()), 0, 16).ToLowerInvariant();
        PublicKeyPem = "-----BEGIN PUBLIC KEY-----\n"
            + Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetEncoded())
            + "\n-----END PUBLIC KEY-----\n";
    }

    public string DeviceId { get; }

    public string PublicKeyPem { get; }

    public byte[] Sign(byte[] data)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    /// <summary>
    /// Reads the private key kept at path, or makes a new one and keeps it there.
    /// </summary>
    public static DeviceIdentity LoadOrCreate(string path)
    {
        if (File.Exists(path))
            return new(new Ed25519PrivateKeyParameters(LicenseEncoding.Decode(File.ReadAllText(path).Trim()), 0));
        var key = new Ed25519PrivateKeyParameters(new SecureRandom());
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, LicenseEncoding.Encode(key.GetEncoded()));
        return new(key);
    }
}
