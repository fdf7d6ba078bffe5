using TheIsleOverlay.Core;
using TheIsleOverlay.LocalTelemetry;

namespace TheIsleOverlay.App;

/// <summary>The own position the overlay map draws. FromGame is true for the local packet reading.</summary>
internal sealed record OwnMapPosition(WorldLocation Location, double? HeadingDegrees, bool FromGame);

/// <summary>
/// Picks the own position for the map: the game client's own movement while MapPositionPolicy
/// still counts it fresh, else the server's live position, else none.
/// </summary>
internal static class OwnPositionSource
{
    /// <summary>A local movement sample as the telemetry snapshot MapPositionPolicy judges.</summary>
    private static TelemetrySnapshot Snapshot(LocalMovementObservation observation) => new()
    {
        // A decoded own-movement packet means the player is in game with a live reading.
        Success = true,
        PlayerOnline = true,
        LiveDataStale = false,
        UpdatedAt = observation.ObservedAt,
        Player = new PlayerTelemetry { Location = observation.Movement.Location },
    };

    internal static OwnMapPosition? Choose(LocalMovementObservation? local, TeamMember? server, DateTimeOffset now, long nowTimestamp)
    {
        if (local is { } sample && MapPositionPolicy.IsFresh(Snapshot(sample), now))
            return new OwnMapPosition(sample.Movement.Location, sample.Movement.HeadingDegrees, true);
        if (server is not null && MapPositionPolicy.IsFresh(server, nowTimestamp))
            return new OwnMapPosition(new WorldLocation { X = server.X!.Value, Y = server.Y!.Value, Z = server.Z }, server.HeadingDegrees, false);
        return null;
    }
}
