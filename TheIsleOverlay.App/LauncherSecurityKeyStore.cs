/*
 * Keeps one Ed25519 signing key, stored as a DPAPI-protected PKCS#8 blob, and derives a Base64
 * public key and a device id from it. GetOrCreate loads the key, or generates and saves a new one,
 * then caches the result under a lock so later calls get the same material. Sign goes through
 * GetOrCreate, so it needs no earlier setup call. Load and save errors are swallowed: an
 * unreadable file leads to a new key, and a failed save keeps the key only in this instance's
 * memory.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace TheIsleOverlay.App;

public sealed record LauncherSecurityAck(
    string SessionId,
    bool Success,
    string Status,
    string IncidentId,
    string Verdict,
    string Severity,
    string WebEnforcement,
    string GameKick,
    string Message,
    int HttpStatus,
    bool WebBanned);

internal sealed class LauncherSecurityKeyStore
{
    /// <summary>
    /// Used by both Protect and Unprotect, so changing it makes existing key files unreadable,
    /// which silently produces a new key and device id.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DalrivikArena.SecurityKey.v1");
    private readonly string _path;
    private readonly object _gate = new();
    /// <summary>
    /// Set once under _gate; after that, every caller gets this same instance.
    /// </summary>
    private KeyMaterial? _cached;

    internal sealed record KeyMaterial(byte[] PrivateKeyDer, string PublicKey, string DeviceId);

    public LauncherSecurityKeyStore(string? path = null)
    {
        _path = path ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VNArenaLauncher", "security-key.bin");
    }

    public KeyMaterial GetOrCreate()
    {
        lock (_gate)
        {
            if (_cached != null) return _cached;
            var privateKeyDer = TryLoadPrivateKey();
            if (privateKeyDer == null)
            {
                var generator = new Org.BouncyCastle.Crypto.Generators.Ed25519KeyPairGenerator();
                generator.Init(new Org.BouncyCastle.Crypto.Parameters.Ed25519KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom()));
                var pair = generator.GenerateKeyPair();
                // Stored as PKCS#8 DER, the same form that TryLoadPrivateKey parses back.
                privateKeyDer = Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetDerEncoded();
                TrySavePrivateKey(privateKeyDer);
            }
            var privateKey = (Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters)Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(privateKeyDer);
            var publicDer = Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(privateKey.GeneratePublicKey()).GetDerEncoded();
            var publicKey = Convert.ToBase64String(publicDer);
            // The first 32 hex characters (128 bits) of SHA-256 over the DER public key, so the id
            // changes whenever the key is regenerated.
            var deviceId = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(publicDer)).ToLowerInvariant()[..32];
            return _cached = new KeyMaterial(privateKeyDer, publicKey, deviceId);
        }
    }

    public byte[] Sign(ReadOnlySpan<byte> payload)
    {
        var material = GetOrCreate();
        // Parses the cached DER again on each call; the lock covers only GetOrCreate, so the
        // signing itself runs outside it.
        var privateKey = (Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters)Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(material.PrivateKeyDer);
        var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        signer.Init(true, privateKey);
        // Copies the span into an array because BlockUpdate is called with an array, offset and
        // length.
        var buffer = payload.ToArray();
        signer.BlockUpdate(buffer, 0, buffer.Length);
        return signer.GenerateSignature();
    }

    private byte[]? TryLoadPrivateKey()
    {
        try
        {
            if (!System.IO.File.Exists(_path))
                return null;
            var protectedBytes = System.IO.File.ReadAllBytes(_path);
            var raw = System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // Accepts only an Ed25519 key; any other key type returns null, and GetOrCreate then
            // replaces it.
            return Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(raw) is Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters
                ? raw
                : null;
        }
        catch
        {
            // Any failure, such as corrupt bytes or a blob protected for another user, counts as
            // no key.
            return null;
        }
    }

    private void TrySavePrivateKey(byte[] privateKey)
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(dir))
                System.IO.Directory.CreateDirectory(dir);
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(privateKey, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // The process id in the temp name keeps concurrent processes from writing the same
            // temp file. The real file is replaced only after the whole blob is written.
            var tmp = _path + ".tmp." + Environment.ProcessId;
            System.IO.File.WriteAllBytes(tmp, protectedBytes);
            System.IO.File.Move(tmp, _path, true);
        }
        catch
        {
            try
            {
                // Best-effort removal of a leftover temp file; errors here are ignored too.
                if (System.IO.File.Exists(_path + ".tmp." + Environment.ProcessId))
                    System.IO.File.Delete(_path + ".tmp." + Environment.ProcessId);
            }
            catch
            {
            }
        }
    }
}
