namespace TheIsleOverlay.App;

/// <summary>Watches name lookups for listed domains; Changed fires on a new hit.</summary>
internal interface ILauncherDomainMonitor : IDisposable
{
    event Action? Changed;
    void Start();
    void Configure(IReadOnlyList<string> domains);
    DomainMonitorSnapshot Snapshot();
    void Acknowledge(IReadOnlyList<LauncherDomainHit> sent);
}
