using System.Globalization;
using System.Windows;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

/// <summary>
/// The overlay map's arithmetic. Map content is a fixed 360 px square (DalrivikOverlayView); a
/// logical zoom of 1 fits it into the viewport's shorter side, so the same zoom shows the same
/// share of the map at any minimap size or on the full-screen map.
/// </summary>
internal static class OverlayMapGeometry
{
    internal const double Surface = 360;

    /// <summary>The on-screen scale of the map content for a logical zoom in a viewport.</summary>
    internal static double ViewScale(double zoom, double viewportWidth, double viewportHeight) =>
        MapZoomPolicy.Clamp(zoom) * Math.Max(1, Math.Min(viewportWidth, viewportHeight)) / Surface;

    /// <summary>The pan that puts a map point at the middle of the viewport; the pan is in screen pixels, applied after the scale.</summary>
    internal static Vector CenterPan(MapPoint point, double scale, double viewportWidth, double viewportHeight) =>
        new(viewportWidth / 2 - point.Left * Surface * scale, viewportHeight / 2 - point.Top * Surface * scale);

    internal static Point ToSurface(MapPoint point) => new(point.Left * Surface, point.Top * Surface);

    internal static MapPoint FromSurface(Point point) => new(point.X / Surface, point.Y / Surface);

    /// <summary>The world position of a map point; the inverse of GatewayMapProjection.</summary>
    internal static WorldLocation ToWorld(MapPoint point) => new()
    {
        X = point.Left * GatewayMapProjection.WorldWidth - GatewayMapProjection.WorldWidth / 2,
        Y = point.Top * GatewayMapProjection.WorldHeight - GatewayMapProjection.WorldHeight / 2,
    };

    /// <summary>
    /// A right click on a waypoint (within hitRadius, in map units) removes the nearest one;
    /// anywhere else adds one. True when a point was added.
    /// </summary>
    internal static bool ToggleWaypoint(List<MapPoint> waypoints, MapPoint at, double hitRadius)
    {
        var nearest = -1;
        var nearestDistance = double.MaxValue;
        for (var index = 0; index < waypoints.Count; index++)
        {
            var distance = Math.Sqrt(Math.Pow(waypoints[index].Left - at.Left, 2) + Math.Pow(waypoints[index].Top - at.Top, 2));
            if (distance <= hitRadius && distance < nearestDistance) { nearest = index; nearestDistance = distance; }
        }
        if (nearest >= 0)
        {
            waypoints.RemoveAt(nearest);
            return false;
        }
        waypoints.Add(at);
        return true;
    }

    /// <summary>
    /// The coordinate entry takes world units as the game shows them ("-123,456.7"); a value that
    /// does not parse or lands off the map is refused.
    /// </summary>
    internal static bool TryParseDestination(string x, string y, out MapPoint point)
    {
        point = default;
        const NumberStyles style = NumberStyles.Float | NumberStyles.AllowThousands;
        if (!double.TryParse(x.Trim(), style, CultureInfo.InvariantCulture, out var worldX)
            || !double.TryParse(y.Trim(), style, CultureInfo.InvariantCulture, out var worldY)
            || !double.IsFinite(worldX) || !double.IsFinite(worldY))
            return false;
        var projected = GatewayMapProjection.ProjectUnclamped(new WorldLocation { X = worldX, Y = worldY });
        if (projected.Left is < 0 or > 1 || projected.Top is < 0 or > 1) return false;
        point = projected;
        return true;
    }
}
