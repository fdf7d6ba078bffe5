namespace TheIsleOverlay.App;

/// <summary>
/// Whether the platform accepted the heartbeat, and when the next one is due.
/// </summary>
public sealed record LauncherHeartbeat(bool Ok, int NextHeartbeatMs);
