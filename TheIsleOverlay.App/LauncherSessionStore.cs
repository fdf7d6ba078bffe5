using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TheIsleOverlay.App;

/// <summary>
/// The signed-in launcher session, kept per Windows user so a restart (and the overlay process)
/// finds it until it expires. The file is protected with DPAPI the way LauncherSecurityKeyStore
/// protects its key; where DPAPI is unavailable nothing is saved and nothing is restored.
/// </summary>
internal sealed class LauncherSessionStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DalrivikArena.Session.v1");
    private readonly string _path;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;

    public LauncherSessionStore(string? path = null)
        : this(
            path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VNArenaLauncher", "session.bin"),
            raw => ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser),
            protectedBytes => ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser))
    {
    }

    /// <summary>The protection is passed in so the file handling runs where DPAPI does not exist.</summary>
    internal LauncherSessionStore(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _path = path;
        _protect = protect;
        _unprotect = unprotect;
    }

    /// <summary>Null when no session is stored, the file cannot be read or decrypted, or it has expired.</summary>
    public LauncherAuthToken? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var raw = _unprotect(File.ReadAllBytes(_path));
            var session = JsonSerializer.Deserialize<LauncherAuthToken>(raw);
            if (session is null || string.IsNullOrWhiteSpace(session.AccessToken) || session.User is null) return null;
            return session.ExpiresAt > DateTimeOffset.UtcNow ? session : null;
        }
        catch
        {
            return null;
        }
    }

    public void Save(LauncherAuthToken session)
    {
        var tmp = _path + ".tmp." + Environment.ProcessId;
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            var protectedBytes = _protect(JsonSerializer.SerializeToUtf8Bytes(session));
            // Written beside the target and moved over it, so the overlay never reads half a file.
            File.WriteAllBytes(tmp, protectedBytes);
            File.Move(tmp, _path, true);
        }
        catch
        {
            // Without a stored session the launcher still works; it only asks for sign-in next start.
            try
            {
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            catch
            {
            }
        }
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch
        {
            // Best effort, as the save is; a locked file is left for the next sign-out.
        }
    }
}
