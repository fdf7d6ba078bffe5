// Part of the stand-in for the project's API server (see Program.cs).
using System.Text.Json.Nodes;

namespace TheIsleOverlay.StubBackend;

/// <summary>
/// One player's game-side data (position, dino, prime, world, boss) as last set through
/// POST /stub/game/{steamId}, with the time it counts as observed.
/// </summary>
internal sealed record GameSample(JsonObject Body, DateTimeOffset ObservedAt, string Source)
{
    // The clients count a sample as live below 30 s, so the stand-in calls it fresh for as long.
    private static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(30);

    internal double AgeMs(DateTimeOffset now) => Math.Max(0, (now - ObservedAt).TotalMilliseconds);

    internal bool Fresh(DateTimeOffset now) => now - ObservedAt < FreshFor;

    /// <summary>A copy of one part of the body, so a response never shares nodes with the store.</summary>
    internal JsonObject? Part(string name) => Body[name] is JsonObject part ? (JsonObject)part.DeepClone() : null;
}
