namespace TheIsleOverlay.App;

/// <summary>Watches running processes; Changed fires when the snapshot may hold new evidence.</summary>
internal interface ILauncherProcessMonitor : IDisposable
{
    event Action? Changed;
    void Start();
    ProcessMonitorSnapshot Snapshot();
    void Acknowledge(IReadOnlyList<LauncherProcessIdentity> sent);
}
