using System.Windows;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

internal static class MapHeatPolicy
{
    /// <summary>
    /// Discs smaller than this fall back to the bounding-box projection.
    /// </summary>
    internal const double MinimumPublicRadius = 50000;

    /// <summary>Heat regions render only on the large map with a fresh snapshot.</summary>
    internal static bool ShouldRender(bool largeMap, LauncherMapRegions? regions, DateTimeOffset now) =>
        largeMap && regions is not null && MapRegionPolicy.IsFresh(regions, now);

    /// <summary>Clamps server intensity to the bounded presentation range.</summary>
    internal static double Opacity(LauncherMapRegion region) =>
        double.IsFinite(region.Intensity)
            ? Math.Clamp(region.Intensity, 0.22, 0.78)
            : region.Level switch
            {
                "high" => 0.70,
                "medium" => 0.52,
                _ => 0.34,
            };

    /// <summary>
    /// Example: a 100000 radius on a 360×360 surface gives ≈32.37 px horizontally and ≈32.26 px
    /// vertically.
    /// </summary>
    internal static Rect ProjectDisc(LauncherMapRegion region, double surfaceWidth, double surfaceHeight)
    {
        if (!double.IsFinite(surfaceWidth) || !double.IsFinite(surfaceHeight)
            || surfaceWidth <= 0 || surfaceHeight <= 0)
            return Rect.Empty;
        if (double.IsFinite(region.CenterX) && double.IsFinite(region.CenterY)
            && double.IsFinite(region.Radius) && region.Radius >= MinimumPublicRadius)
        {
            // The gateway projection scales the axes differently, so the
            // disc is rendered as an ellipse.
            var center = GatewayMapProjection.Project(new WorldLocation
            {
                X = region.CenterX,
                Y = region.CenterY
            });
            var radiusX = region.Radius / MapZonePolicy.MapWorldWidth * surfaceWidth;
            var radiusY = region.Radius / MapZonePolicy.MapWorldHeight * surfaceHeight;
            return new Rect(
                center.Left * surfaceWidth - radiusX,
                center.Top * surfaceHeight - radiusY,
                radiusX * 2,
                radiusY * 2);
        }
        // Earlier snapshots carry a bounding box instead of a disc.
        return MapRegionPolicy.Project(region, surfaceWidth, surfaceHeight);
    }
}
