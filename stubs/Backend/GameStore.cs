// Part of the stand-in for the project's API server (see Program.cs).
using System.Globalization;
using System.Text.Json.Nodes;

namespace TheIsleOverlay.StubBackend;

/// <summary>
/// Game-side data, which the real server gets from the game server and which the person trying
/// the stand-in sets instead: per-player samples and the tactical map's contents.
/// </summary>
internal sealed class GameStore
{
    // A position only counts as live from one of the sources the clients accept.
    private const string DefaultSource = "ue4ss_bridge";
    private readonly object _gate = new();
    private readonly Dictionary<string, GameSample> _samples = new();
    private JsonObject _map = new();

    /// <summary>
    /// The sample is observed now unless the body names its own observedAt (e.g. to try a stale
    /// one); its source is the body's or the game bridge's.
    /// </summary>
    internal void Set(string steamId, JsonObject body)
    {
        var observedAt = DateTimeOffset.TryParse(Text(body["observedAt"]), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var given) ? given : DateTimeOffset.UtcNow;
        var source = Text(body["source"]) ?? DefaultSource;
        lock (_gate)
        {
            _samples[steamId] = new GameSample(body, observedAt, source);
        }
    }

    internal GameSample? Get(string steamId)
    {
        lock (_gate)
        {
            return _samples.GetValueOrDefault(steamId);
        }
    }

    internal void SetMap(JsonObject body)
    {
        lock (_gate)
        {
            _map = body;
        }
    }

    /// <summary>The map snapshot counts as made now, as the real server regenerates its own.</summary>
    internal JsonObject Map(DateTimeOffset now)
    {
        lock (_gate)
        {
            return new JsonObject
            {
                ["generatedAt"] = now.ToString("O"),
                ["serverTime"] = now.ToString("O"),
                ["regions"] = _map["regions"]?.DeepClone() ?? new JsonArray(),
                ["zones"] = _map["zones"]?.DeepClone() ?? new JsonArray(),
                ["regionLabels"] = _map["regionLabels"]?.DeepClone() ?? new JsonArray()
            };
        }
    }

    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
