/*
 * Immutable records for one observed process start or stop event, and for a point-in-time summary
 * of the process monitor's state and the processes it knows.
 */
namespace TheIsleOverlay.App;

internal sealed record ProcessObservation(
    int ProcessId,
    string Name,
    DateTimeOffset? StartedAt,
    bool Stopped = false,
    bool InitialComplete = false,
    string? ImagePath = null,
    DateTimeOffset? EventAt = null);

internal sealed record ProcessMonitorSnapshot(
    bool InitialScanComplete,
    bool WatcherHealthy,
    int DroppedEvents,
    IReadOnlyList<LauncherProcessIdentity> Processes);
