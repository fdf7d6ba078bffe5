namespace TheIsleOverlay.App;

/// <summary>The Npcap setup steps shown in the setup window.</summary>
public enum NpcapSetupStage
{
    Downloading,
    Verifying,
    Installing,
    Checking,
}
