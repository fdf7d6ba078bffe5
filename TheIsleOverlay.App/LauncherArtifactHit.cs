/*
 * Value record for one found path: its normalized template, kind and detection time.
 */
namespace TheIsleOverlay.App;

public sealed record LauncherArtifactHit(string IndicatorPath, string Kind, DateTimeOffset ObservedAt);
