/*
 * Saves confirmed remote entity telemetry to one JSON file, keyed by game session id and server
 * endpoint, and reads it back. Remember filters the entities, limits how often it writes, and
 * replaces the file through a temporary file. TryRestore returns the entities only when the
 * schema, session, endpoint and age all match. Both methods lock on the same object and swallow
 * I/O and parse errors.
 */
using System.Text.Json;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.LocalTelemetry;

/// <summary>
/// Persists only recently confirmed remote species identities for one game session and
/// server endpoint, and restores them only for that same session and endpoint while fresh.
/// </summary>
public sealed class RemoteEntitySessionCache
{
    /// <summary>
    /// Restored entries older than this, measured from UpdatedAt, are rejected.
    /// </summary>
    private static readonly TimeSpan EntryLifetime = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan MaximumEntityAgeAtPersist = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Write throttle: after a save at 10:00:00, a call at 10:00:01.5 is skipped and one at
    /// 10:00:02 writes.
    /// </summary>
    private static readonly TimeSpan MinimumPersistInterval = TimeSpan.FromSeconds(2);
    private const int CurrentSchemaVersion = 2;
    private readonly string _path;
    private readonly object _gate = new();
    private DateTimeOffset _lastPersistedAt;

    public RemoteEntitySessionCache(string? path = null)
    {
        _path = string.IsNullOrWhiteSpace(path)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyreRo", "remote-entity-session.json")
            : Path.GetFullPath(path);
    }

    public void Remember(
        string gameSessionId,
        string serverEndpoint,
        IReadOnlyList<VerifiedRemoteEntityTelemetry> entities,
        DateTimeOffset now)
    {
        // Keeps only non-provisional entities with at least three hits and a known species,
        // observed within the last five seconds; an ObservedAt later than now is rejected.
        var confirmed = entities
            .Where(entity => !entity.IsProvisional
                && entity.ConfirmationHits >= 3
                && now >= entity.ObservedAt
                && now - entity.ObservedAt <= MaximumEntityAgeAtPersist
                && !string.IsNullOrWhiteSpace(entity.SpeciesId)
                && !entity.SpeciesId.Equals("unknown", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // _lastPersistedAt starts at DateTimeOffset.MinValue, so the first call is never
        // throttled; a clock that moved backwards also skips the write.
        if (!IsValidKey(gameSessionId, serverEndpoint) || confirmed.Length == 0
            || now < _lastPersistedAt || now - _lastPersistedAt < MinimumPersistInterval) return;

        lock (_gate)
        {
            try
            {
                var directory = Path.GetDirectoryName(_path);
                if (string.IsNullOrWhiteSpace(directory)) return;
                Directory.CreateDirectory(directory);
                var entry = new CacheEntry(CurrentSchemaVersion, gameSessionId, serverEndpoint, now, confirmed);
                // The process id plus a GUID keeps concurrent writers from sharing a temporary
                // file, and the move replaces the cache file whole.
                var temporaryPath = _path + $".{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
                try
                {
                    File.WriteAllText(temporaryPath, JsonSerializer.Serialize(entry));
                    File.Move(temporaryPath, _path, overwrite: true);
                    // This is set only after a successful move, so a failed write is retried on
                    // the next call.
                    _lastPersistedAt = now;
                }
                finally
                {
                    // After a successful move the temporary file is gone and Delete does nothing;
                    // this mainly clears leftovers from a failed write.
                    try { File.Delete(temporaryPath); } catch { /* ignore cleanup failures */ }
                }
            }
            catch
            {
                // A cache must never affect tracking or overlay responsiveness.
            }
        }
    }

    public bool TryRestore(
        string gameSessionId,
        string serverEndpoint,
        DateTimeOffset now,
        out IReadOnlyList<VerifiedRemoteEntityTelemetry> entities)
    {
        entities = [];
        if (!IsValidKey(gameSessionId, serverEndpoint)) return false;
        lock (_gate)
        {
            try
            {
                var entry = File.Exists(_path)
                    ? JsonSerializer.Deserialize<CacheEntry>(File.ReadAllText(_path))
                    : null;
                // The session id must match case-sensitively, while the endpoint match ignores
                // case.
                if (entry is null || entry.SchemaVersion != CurrentSchemaVersion
                    || !string.Equals(entry.GameSessionId, gameSessionId, StringComparison.Ordinal)
                    || !string.Equals(entry.ServerEndpoint, serverEndpoint, StringComparison.OrdinalIgnoreCase)
                    || now < entry.UpdatedAt || now - entry.UpdatedAt > EntryLifetime
                    || entry.Entities.Count == 0) return false;
                entities = entry.Entities;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The session id allows at most 128 characters and no control characters; the endpoint allows
    /// at most 260 characters and no control or whitespace characters.
    /// </summary>
    private static bool IsValidKey(string gameSessionId, string serverEndpoint) =>
        !(string.IsNullOrWhiteSpace(gameSessionId) || gameSessionId.Length > 128 || gameSessionId.Any(char.IsControl)
          || string.IsNullOrWhiteSpace(serverEndpoint) || serverEndpoint.Length > 260
          || serverEndpoint.Any(character => char.IsControl(character) || char.IsWhiteSpace(character)));

    private sealed record CacheEntry(
        int SchemaVersion,
        string GameSessionId,
        string ServerEndpoint,
        DateTimeOffset UpdatedAt,
        IReadOnlyList<VerifiedRemoteEntityTelemetry> Entities);
}
