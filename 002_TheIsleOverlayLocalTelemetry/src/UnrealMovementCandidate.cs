using TheIsleOverlay.Core;

namespace TheIsleOverlay.LocalTelemetry;

/// <summary>
/// One decoded own-movement sample: the world location and the map heading in degrees. A movement
/// layout locates only the location, so samples decoded with one carry no heading.
/// </summary>
public readonly record struct UnrealMovementCandidate(WorldLocation Location, double? HeadingDegrees = null);
