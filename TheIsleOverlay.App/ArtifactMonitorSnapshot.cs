namespace TheIsleOverlay.App;

/// <summary>
/// DroppedEvents counts watcher events that were lost, so Artifacts may be incomplete when it is
/// nonzero.
/// </summary>
internal sealed record ArtifactMonitorSnapshot(bool WatcherHealthy, int DroppedEvents, IReadOnlyList<LauncherArtifactHit> Artifacts);
