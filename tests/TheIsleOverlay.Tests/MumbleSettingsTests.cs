/*
 * Tests how WindowsAudioDeviceService rewrites a Mumble JSON settings tree for the launcher and
 * how it creates the client certificate. The settings test starts from a tree with foreign audio
 * values and three plugin entries, applies the launcher settings and reads values back by dotted
 * path. A second apply checks that nothing changes, and an empty tree shows what is added from
 * scratch. The certificate test checks that a certificate is written to the backup path only when
 * neither the settings nor that file already hold one.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class MumbleSettingsTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();

    public void Dispose() => _folder.Delete(true);

    [Fact]
    public void LauncherSettingsEnableExactlyItsOwnLinkPluginAndLeaveTheRestAlone()
    {
        // A plugins folder beside the executable holds an empty link.dll; this is the plugin the
        // launcher treats as its own.
        var plugins = Directory.CreateDirectory(Path.Combine(_folder.FullName, "plugins"));
        File.WriteAllText(Path.Combine(plugins.FullName, "link.dll"), "");
        var exe = Path.Combine(_folder.FullName, "mumble.exe");
        // The full path with forward slashes matches how plugin entries store paths. Entry c uses
        // it, while entry b has the same file name in another folder.
        var link = Path.GetFullPath(Path.Combine(plugins.FullName, "link.dll")).Replace('\\', '/');
        var root = JsonNode.Parse($$"""
            {"audio":{"echo":"speex","volume":1.0},"positional_audio":{"minimum_volume":0.4},
             "plugins":{"a":{"path":"C:/old/exile_voice.dll","enabled":true},
                        "b":{"path":"C:/other/link.dll","enabled":true,"positional_data_enabled":true},
                        "c":{"path":"{{link}}","enabled":false,"keyboard_monitoring_allowed":true} } }
            """)!.AsObject();

        // A true result means the tree was changed.
        Assert.True(WindowsAudioDeviceService.ApplyLauncherSettings(root, "mic", "spk", exe));
        // Walks a dotted path from the root and returns that node's JSON text, so strings keep
        // their quotes.
        string Text(string path) => path.Split('.').Aggregate((JsonNode)root, (node, key) => node[key]!).ToJsonString();
        // The echo setting is kept. Volume, transmit mode, mute, the positional distances and both
        // device names are set, and update checks are switched off.
        Assert.Equal(["\"speex\"", "2", "\"PTT\"", "true", "0", "100", "\"mic\"", "\"spk\"", "false"],
            new[] { "audio.echo", "audio.volume", "audio.transmit_mode", "audio.mute", "positional_audio.minimum_volume",
                "positional_audio.maximum_distance", "audio_backend.wasapi_input", "audio_backend.wasapi_output",
                "update.check_for_updates" }.Select(Text));
        // Foreign plugins are disabled, including b's positional flag even though b shares the
        // file name. Entry c is enabled with keyboard monitoring off, and no entry is added or
        // removed.
        Assert.Equal(["false", "false", "false", "true", "false"],
            new[] { "plugins.a.enabled", "plugins.b.enabled", "plugins.b.positional_data_enabled", "plugins.c.enabled",
                "plugins.c.keyboard_monitoring_allowed" }.Select(Text));
        Assert.Equal(3, root["plugins"]!.AsObject().Count);

        // A float read back slightly off is the same value, so a second run writes nothing.
        root["positional_audio"]!["maximum_distance"] = 100.00000001;
        Assert.False(WindowsAudioDeviceService.ApplyLauncherSettings(root, "mic", "spk", exe));
        // HasLauncherSettings also compares device names, so a different output device fails the
        // check.
        Assert.True(WindowsAudioDeviceService.HasLauncherSettings(root, "mic", "spk"));
        Assert.False(WindowsAudioDeviceService.HasLauncherSettings(root, "mic", "other"));
        Assert.Equal("spk", (string?)root["audio_backend"]!["wasapi_output"]);

        var fresh = new JsonObject();
        // An empty tree also accepts empty device names. The launcher's plugin is added under the
        // lowercase hex SHA-1 of its UTF-8 path.
        Assert.True(WindowsAudioDeviceService.ApplyLauncherSettings(fresh, "", "", exe));
        var key = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(link))).ToLowerInvariant();
        var added = Assert.Single(fresh["plugins"]!.AsObject());
        Assert.Equal((key, link, true), (added.Key, (string?)added.Value!["path"], (bool)added.Value!["enabled"]!));
        // minimum_volume is only overwritten when it already exists; it is not created on an empty
        // tree.
        Assert.False(fresh["positional_audio"]!.AsObject().ContainsKey("minimum_volume"));
    }

    [Fact]
    public void ClientCertificateIsCreatedOnlyWhenNoneExistsAnywhere()
    {
        var backup = Path.Combine(_folder.FullName, "backup.p12");
        // A certificate already in the settings means nothing is created. A backup path inside a
        // missing folder also returns false and leaves no backup file.
        Assert.False(WindowsAudioDeviceService.EnsureMumbleCertificate(new JsonObject { ["certificate"] = "abc" }, backup));
        Assert.False(WindowsAudioDeviceService.EnsureMumbleCertificate(new JsonObject(), Path.Combine(_folder.FullName, "missing", "c.p12")));
        Assert.False(File.Exists(backup));

        // Creates a PKCS#12 file with a private key, the expected subject, and the
        // client-authentication extended key usage.
        Assert.True(WindowsAudioDeviceService.EnsureMumbleCertificate(new JsonObject(), backup));
        var bytes = File.ReadAllBytes(backup);
        using var certificate = X509CertificateLoader.LoadPkcs12(bytes, null);
        Assert.Equal("CN=Dalrivik Arena Voice", certificate.Subject);
        Assert.True(certificate.HasPrivateKey);
        Assert.Contains(certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages.Cast<Oid>(),
            oid => oid.Value == "1.3.6.1.5.5.7.3.2");

        // Once the backup exists, a second call returns false and leaves the bytes unchanged.
        Assert.False(WindowsAudioDeviceService.EnsureMumbleCertificate(new JsonObject(), backup));
        Assert.Equal(bytes, File.ReadAllBytes(backup));
    }
}
