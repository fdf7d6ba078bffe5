namespace TheIsleOverlay.App;

/// <summary>Watches the file and folder indicators that the server policy lists.</summary>
internal interface ILauncherArtifactMonitor : IDisposable
{
    void Configure(IReadOnlyList<string> fileIndicators, IReadOnlyList<string> folderIndicators);
    ArtifactMonitorSnapshot Snapshot(int maximum = 64);
    void Acknowledge(IReadOnlyList<LauncherArtifactHit> sent);
    void ReplayInventory();
}
