/*
 * Immutable records for launcher self-update: a stage with optional percent and version during
 * progress, and whether the installer started.
 */
namespace TheIsleOverlay.App;

public sealed record LauncherUpdateProgress(
    LauncherUpdateStage Stage,
    double? Percent = null,
    string? Version = null);

public sealed record LauncherUpdateResult(bool InstallerStarted, string? Version = null);
