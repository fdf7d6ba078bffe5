// Part of the stand-in for the project's API server (see Program.cs).
using System.Text.Json.Nodes;

namespace TheIsleOverlay.StubBackend;

/// <summary>
/// Builds the HUD answers (hud/state, me/dino, team members) from the players' game samples, under
/// the names the launcher's parsers read.
/// </summary>
internal static class HudDocuments
{
    internal const double VoiceRadiusMeters = 100;

    internal static JsonObject HudState(StubUser user, GameSample? sample, bool isLeader, bool voiceConfigured, DateTimeOffset now)
    {
        var live = sample is not null && sample.Fresh(now);
        var state = new JsonObject
        {
            ["state"] = live ? "live" : "offline",
            ["telemetry"] = new JsonObject { ["fresh"] = live },
            ["serverTime"] = now.ToString("O"),
            ["voice"] = new JsonObject
            {
                ["available"] = voiceConfigured,
                ["allowed"] = live,
                ["reason"] = !voiceConfigured ? "AUDIO_TRANSPORT_NOT_CONFIGURED" : live ? null : "LIVE_DINO_REQUIRED",
                ["radiusMeters"] = VoiceRadiusMeters
            }
        };
        if (sample is null) return state;
        // The root observedAt, ageMs and source describe the position.
        state["observedAt"] = sample.ObservedAt.ToString("O");
        state["ageMs"] = sample.AgeMs(now);
        state["source"] = sample.Source;
        if (sample.Part("position") is { } position)
        {
            position["displayName"] = user.DisplayName;
            position["steamId"] = user.SteamId;
            position["isLeader"] = isLeader;
            state["position"] = position;
        }
        state["dino"] = Dino(user, sample, now);
        foreach (var name in new[] { "prime", "world", "boss" })
        {
            state[name] = sample.Part(name);
        }
        return state;
    }

    internal static JsonObject DinoStatus(StubUser user, GameSample? sample, DateTimeOffset now) => new()
    {
        ["source"] = sample?.Source ?? "dalrivik_api",
        ["pollAfterMs"] = 2000,
        ["serverTime"] = now.ToString("O"),
        ["ageMs"] = sample?.AgeMs(now),
        ["dino"] = sample is null ? null : Dino(user, sample, now)
    };

    internal static JsonObject Member(StubUser member, GameSample? sample, bool isLeader, bool isSelf, DateTimeOffset now)
    {
        var position = sample?.Part("position");
        var entry = new JsonObject
        {
            ["steamId"] = member.SteamId,
            ["displayName"] = member.DisplayName,
            ["isLeader"] = isLeader,
            ["isSelf"] = isSelf,
            ["fresh"] = position is not null && sample!.Fresh(now)
        };
        if (position is null) return entry;
        foreach (var name in new[] { "x", "y", "z", "heading" })
        {
            entry[name] = position[name]?.DeepClone();
        }
        entry["observedAt"] = sample!.ObservedAt.ToString("O");
        entry["ageMs"] = sample.AgeMs(now);
        entry["source"] = sample.Source;
        return entry;
    }

    /// <summary>The sample's dino, owned by its player and timed by the sample.</summary>
    private static JsonObject? Dino(StubUser user, GameSample sample, DateTimeOffset now)
    {
        if (sample.Part("dino") is not { } dino) return null;
        dino["steamId"] = user.SteamId;
        dino["playerName"] = user.DisplayName;
        dino["observedAt"] = sample.ObservedAt.ToString("O");
        dino["ageMs"] = sample.AgeMs(now);
        return dino;
    }
}
