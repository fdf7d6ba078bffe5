/*
 * An immutable snapshot of the domain watcher's health, the number of dropped events, and the
 * launcher domain hits.
 */
namespace TheIsleOverlay.App;

internal sealed record DomainMonitorSnapshot(bool WatcherHealthy, int DroppedEvents, IReadOnlyList<LauncherDomainHit> Domains);
