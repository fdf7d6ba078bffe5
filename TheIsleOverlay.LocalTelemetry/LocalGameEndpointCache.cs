/*
 * Keeps one game-session-to-server-endpoint pairing in a single JSON file so a later run can
 * restore it. Remember validates the pair and then replaces the whole file, so only the latest
 * pairing is kept. TryRestore returns the endpoint only for an exact session match that is at most
 * twelve hours old and still valid. Both methods share one per-instance lock, and any I/O or parse
 * failure counts as nothing stored or nothing found.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace TheIsleOverlay.LocalTelemetry;

public sealed class LocalGameEndpointCache
{
    /// <summary>
    /// Entries older than this are treated as absent by TryRestore.
    /// </summary>
    private static readonly TimeSpan EntryLifetime = TimeSpan.FromHours(12);
    private readonly string _path;
    private readonly object _gate = new();

    public LocalGameEndpointCache(string? path = null)
    {
        // A blank path falls back to the per-user local application data folder; any other path is
        // made absolute against the current directory.
        _path = string.IsNullOrWhiteSpace(path)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SyreRo",
                "direct-endpoint-cache.json")
            : Path.GetFullPath(path);
    }

    public void Remember(string gameSessionId, string serverEndpoint)
    {
        // Invalid input is dropped silently, and any existing cache file stays untouched.
        if (!IsValid(gameSessionId, serverEndpoint))
        {
            return;
        }

        lock (_gate)
        {
            var entry = new CacheEntry(gameSessionId, serverEndpoint, DateTimeOffset.UtcNow);
            var directory = Path.GetDirectoryName(_path);
            // With no parent directory, nothing can be created, so nothing is stored.
            if (string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(directory);
                // The process id plus a GUID gives each call its own temporary file, even across
                // processes.
                var temporaryPath = $"{_path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
                try
                {
                    File.WriteAllText(temporaryPath, JsonSerializer.Serialize(entry));
                    // Writing to the temporary file first means a failed write leaves the previous
                    // cache file intact instead of half-written.
                    File.Move(temporaryPath, _path, overwrite: true);
                }
                finally
                {
                    try
                    {
                        // After a successful move the temporary file is already gone; this cleanup
                        // matters only when the write or move failed.
                        File.Delete(temporaryPath);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
    }

    public bool TryRestore(string gameSessionId, out string serverEndpoint)
    {
        // The out value stays empty on every false return.
        serverEndpoint = string.Empty;
        if (string.IsNullOrWhiteSpace(gameSessionId))
        {
            return false;
        }

        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return false;
                }

                var entry = JsonSerializer.Deserialize<CacheEntry>(File.ReadAllText(_path));
                // The session comparison is case-sensitive, and a timestamp later than the current
                // clock is rejected. Stored values are validated again because they come from
                // disk. For example, an entry written 13 hours ago fails, because 13h is more than
                // 12h.
                if (entry is null ||
                    !string.Equals(entry.GameSessionId, gameSessionId, StringComparison.Ordinal) ||
                    DateTimeOffset.UtcNow < entry.UpdatedAt ||
                    DateTimeOffset.UtcNow - entry.UpdatedAt > EntryLifetime ||
                    !IsValid(entry.GameSessionId, entry.ServerEndpoint))
                {
                    return false;
                }

                serverEndpoint = entry.ServerEndpoint;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    private static bool IsValid(string gameSessionId, string serverEndpoint)
    {
        // The session id must be 1–128 characters and the endpoint 3–260 characters, with no
        // control characters; the endpoint also may contain no whitespace.
        if (gameSessionId.Length is <= 0 or > 128 ||
            serverEndpoint.Length is <= 2 or > 260 ||
            gameSessionId.Any(char.IsControl) ||
            serverEndpoint.Any(character => char.IsControl(character) || char.IsWhiteSpace(character)))
        {
            return false;
        }

        var portSeparator = serverEndpoint.LastIndexOf(':');
        if (portSeparator <= 0 ||
            portSeparator == serverEndpoint.Length - 1 ||
            !int.TryParse(serverEndpoint[(portSeparator + 1)..], out var port) ||
            port is <= 0 or > 65_535)
        {
            return false;
        }

        // Brackets are trimmed so IPv6 literals parse; host names fail because only literal
        // addresses are accepted.
        return IPAddress.TryParse(serverEndpoint[..portSeparator].Trim('[', ']'), out _);
    }

    private sealed record CacheEntry(
        string GameSessionId,
        string ServerEndpoint,
        DateTimeOffset UpdatedAt);
}
