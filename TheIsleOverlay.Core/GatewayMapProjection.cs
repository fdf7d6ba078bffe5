namespace TheIsleOverlay.Core;

/// <summary>
/// Maps world coordinates onto the gateway map raster. The map spans a world extent of
/// 1 112 000 × 1 116 000 units centred on the world origin; X runs left to right and Y top to
/// bottom.
/// </summary>
public static class GatewayMapProjection
{
    public const double WorldWidth = 1112000;
    public const double WorldHeight = 1116000;

    /// <summary>Projects and clamps to the map, so an outside position lands on its edge.</summary>
    public static MapPoint Project(WorldLocation location)
    {
        var point = ProjectUnclamped(location);
        return new MapPoint(Math.Clamp(point.Left, 0, 1), Math.Clamp(point.Top, 0, 1));
    }

    /// <summary>Projects without clamping, so callers can reject positions outside the map.</summary>
    public static MapPoint ProjectUnclamped(WorldLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);
        return new MapPoint(
            (location.X + WorldWidth / 2) / WorldWidth,
            (location.Y + WorldHeight / 2) / WorldHeight);
    }
}
