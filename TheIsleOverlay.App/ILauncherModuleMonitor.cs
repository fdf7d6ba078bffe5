namespace TheIsleOverlay.App;

/// <summary>Scans the game process's loaded modules against the server policy.</summary>
internal interface ILauncherModuleMonitor
{
    ModuleScan Scan(string[] names, string[] hashes, CancellationToken cancellationToken);
    void Acknowledge(LoadedModuleEvidence module);
    void Reset();
}
