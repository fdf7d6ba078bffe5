namespace TheIsleOverlay.Core;

/// <summary>One read of the own player's telemetry and whether it can be trusted as live.</summary>
public sealed class TelemetrySnapshot
{
    public bool Success { get; init; }
    public bool PlayerOnline { get; init; }
    public bool LiveDataStale { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public PlayerTelemetry? Player { get; init; }
}
