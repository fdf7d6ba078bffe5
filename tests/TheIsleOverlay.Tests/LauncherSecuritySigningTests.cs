/*
 * Checks the signed payload of a security report, meaning its fixed key order and how values are
 * normalised. It also checks that a signature from LauncherSecuritySigning.Sign verifies as
 * Ed25519 against the public key that LauncherSecurityKeyStore hands out, and the form of the
 * device id.
 */
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class LauncherSecuritySigningTests
{
    /// <summary>
    /// A padded, mixed-case process name, a malformed hash, an IP address as the domain, a file
    /// path and a null detection type, plus module evidence.
    /// </summary>
    private static LauncherSecurityReport Report(string type = null!) =>
        new("s1", "n1", 3, "  CheatEngine.EXE ", "not-a-hash", "192.168.0.1", "C:\\Tools\\ce.exe", null!, type, null!,
            Module: new LoadedModuleEvidence("x.dll", "C:\\x.dll", null, "unknown", null, "theisleclient-win64-shipping.exe", 1, null!, "2026-01-01T00:00:00Z"));

    [Fact]
    public void PayloadNormalisesValuesAndKeepsTheKeyOrder()
    {
        var payload = Encoding.UTF8.GetString(LauncherSecuritySigning.Payload(Report()));

        using var document = JsonDocument.Parse(payload);
        // No "module" key here: with the type resolved to filesystem, the module evidence stays
        // out of the payload.
        Assert.Equal(["sessionId", "nonce", "sequence", "detectedProcess", "sha256", "domain", "processPath", "launcherVersion", "detectionType", "reason"],
            document.RootElement.EnumerateObject().Select(property => property.Name));
        // The name is trimmed and lowercased, and the malformed hash becomes null.
        Assert.Equal("cheatengine.exe", document.RootElement.GetProperty("detectedProcess").GetString());
        Assert.Equal(JsonValueKind.Null, document.RootElement.GetProperty("sha256").ValueKind);
        // An address is never a domain, so the type falls back to the file path.
        Assert.Equal(JsonValueKind.Null, document.RootElement.GetProperty("domain").ValueKind);
        Assert.Equal("filesystem", document.RootElement.GetProperty("detectionType").GetString());
        Assert.Contains("\"reason\":\"Phát hiện tín hiệu anti-cheat: cheatengine.exe\"", payload);
        // Only the loaded_module type brings the module evidence into the payload.
        Assert.Contains("\"module\":", Encoding.UTF8.GetString(LauncherSecuritySigning.Payload(Report("loaded_module"))));
    }

    [Fact]
    public void SignatureVerifiesWithThePublicKeyTheStoreHandsOut()
    {
        // A fresh temporary directory, so the store starts with no key and creates one.
        var keys = new LauncherSecurityKeyStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "key.bin"));
        var report = Report();

        var signature = LauncherSecuritySigning.Sign(report, keys);

        var material = keys.GetOrCreate();
        // PublicKey is base64 of an encoded public key that BouncyCastle's factory reads back into
        // Ed25519 parameters.
        var publicKey = (Ed25519PublicKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(material.PublicKey));
        var verifier = new Ed25519Signer();
        verifier.Init(false, publicKey);
        var payload = LauncherSecuritySigning.Payload(report);
        verifier.BlockUpdate(payload, 0, payload.Length);
        // The signature is base64url without padding: '-' and '_' are swapped back, then '=' is
        // added up to a multiple of 4. A 64-byte signature is 86 characters, so (4 - 86 % 4) % 4 =
        // 2 '=' are added.
        var raw = signature.Replace('-', '+').Replace('_', '/');
        Assert.True(verifier.VerifySignature(Convert.FromBase64String(raw.PadRight(raw.Length + (4 - raw.Length % 4) % 4, '='))));
        // The device id is 32 lowercase hex characters.
        Assert.Matches("^[0-9a-f]{32}$", material.DeviceId);
    }
}
