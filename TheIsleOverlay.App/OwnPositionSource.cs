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
        var serverFresh = server is not null && MapPositionPolicy.IsFresh(server, nowTimestamp);
        // A packet sample has no heading of its own: the server's fresh one turns the arrow.
        if (local is { } sample && MapPositionPolicy.IsFresh(Snapshot(sample), now))
            return new OwnMapPosition(sample.Movement.Location, serverFresh ? server!.HeadingDegrees : null, true);
        if (serverFresh)
            return new OwnMapPosition(new WorldLocation { X = server.X!.Value, Y = server.Y!.Value, Z = server.Z }, server.HeadingDegrees, false);
        return null;
    }
}
