namespace TheIsleOverlay.App;

/// <summary>How an Npcap setup ended; each outcome has its own localised message.</summary>
public enum NpcapSetupOutcome
{
    Ready,
    Cancelled,
    RebootRequired,
    InstallerBusy,
    UnsupportedWindows,
    NotRunning,
    Failed,
}
