/*
 * Identifies an executable by its SHA-256 hash, the signature result from WindowsExecutableTrust,
 * and file metadata. Results are cached under a key built from the path, size and both timestamps.
 * A missing file, a file over 512 MiB, or any failure yields an identity with a null hash and
 * "unknown" signature, and that identity is not cached.
 */
using System.IO;
using System.Security.Cryptography;
using System.Linq;

namespace TheIsleOverlay.App;

public sealed record ExecutableFileMetadata(
    DateTimeOffset ObservedAt,
    DateTimeOffset CreatedAt,
    DateTimeOffset ModifiedAt,
    long SizeBytes,
    string? FileVersion,
    string? Description);

internal sealed record ExecutableIdentity(
    string? Sha256,
    string Signature,
    string? Signer,
    ExecutableFileMetadata? FileMetadata = null);

internal sealed class ExecutableIdentityInspector
{
    /// <summary>
    /// 512 MiB, which is 536,870,912 bytes.
    /// </summary>
    private const long MaximumFileBytes = 512L * 1024 * 1024;
    private readonly Dictionary<string, ExecutableIdentity> _cache = new(StringComparer.OrdinalIgnoreCase);

    public ExecutableIdentity Inspect(string path)
    {
        try
        {
            var file = new FileInfo(path);
            // Because the key includes the size and both timestamps, a file rewritten at the same
            // path gets a new key and is inspected again.
            string key = CacheKey(file);
            if (_cache.TryGetValue(key, out ExecutableIdentity? cached)) return cached;
            if (!file.Exists || file.Length > MaximumFileBytes) return new ExecutableIdentity(null, "unknown", null);

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
            string hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            // Hashing read the stream to its end, so it is rewound before Verify reads the same
            // open stream.
            stream.Position = 0;
            var (signature, signer) = WindowsExecutableTrust.Verify(path, stream);
            file.Refresh();
            // If the size or timestamps changed while the file was being read, the hash may not
            // match the file on disk, so the result is discarded instead of cached.
            if (key != CacheKey(file)) return new ExecutableIdentity(null, "unknown", null);
            string? version = null;
            string? description = null;
            try
            {
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                version = SafeText(info.FileVersion);
                description = SafeText(info.FileDescription);
            }
            catch { }
            var metadata = new ExecutableFileMetadata(DateTimeOffset.UtcNow, new DateTimeOffset(file.CreationTimeUtc), new DateTimeOffset(file.LastWriteTimeUtc), file.Length, version, description);
            var identity = new ExecutableIdentity(hash, signature, signer, metadata);
            // Once 2048 entries are held, the whole cache is emptied rather than evicting single
            // entries.
            if (_cache.Count >= 2048) _cache.Clear();
            _cache[key] = identity;
            return identity;
        }
        catch
        {
            return new ExecutableIdentity(null, "unknown", null);
        }
    }
    private static string CacheKey(FileInfo file) => $"{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}|{file.CreationTimeUtc.Ticks}";
    /// <summary>
    /// Blank text becomes null. Otherwise control characters are removed and at most 300 characters
    /// are kept, so "App\tTool" becomes "AppTool".
    /// </summary>
    private static string? SafeText(string? value) => string.IsNullOrWhiteSpace(value) ? null : new string(value.Where(c => !char.IsControl(c)).Take(300).ToArray());
}
