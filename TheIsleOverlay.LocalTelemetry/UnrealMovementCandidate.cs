using TheIsleOverlay.Core;

namespace TheIsleOverlay.LocalTelemetry;

/// <summary>
/// One decoded own-movement sample: the world location. A movement layout locates only the
/// location, so a sample carries no heading.
/// </summary>
public readonly record struct UnrealMovementCandidate(WorldLocation Location);
