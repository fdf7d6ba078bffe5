namespace TheIsleOverlay.App;

/// <summary>The update overlay's stages, one per status text.</summary>
public enum LauncherUpdateStage
{
    Checking,
    Downloading,
    Installing,
    Restarting,
    UpToDate,
    Failed,
}
