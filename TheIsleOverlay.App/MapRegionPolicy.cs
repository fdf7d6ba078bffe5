/*
 * Checks whether a region snapshot is recent enough to show, and maps a region's world-space
 * bounding box to a rectangle on the map surface, returning Rect.Empty when it cannot.
 */
using System.Windows;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

internal static class MapRegionPolicy
{
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Accepts a GeneratedAt from 600 seconds before now up to 30 seconds after it.
    /// </summary>
    internal static bool IsFresh(LauncherMapRegions snapshot, DateTimeOffset now) =>
        snapshot.GeneratedAt <= now.AddSeconds(30) && snapshot.GeneratedAt >= now.AddSeconds(-600);

    internal static Rect Project(LauncherMapRegion region, double surfaceWidth = OverlayMapGeometry.Surface, double surfaceHeight = OverlayMapGeometry.Surface)
    {
        // A box narrower or shorter than 100000 world units on either axis is dropped.
        if (!double.IsFinite(region.MinX) || !double.IsFinite(region.MinY)
            || !double.IsFinite(region.MaxX) || !double.IsFinite(region.MaxY)
            || region.MaxX - region.MinX < 100000 || region.MaxY - region.MinY < 100000)
            return Rect.Empty;
        if (!double.IsFinite(surfaceWidth) || !double.IsFinite(surfaceHeight)
            || surfaceWidth <= 0 || surfaceHeight <= 0)
            return Rect.Empty;
        var min = GatewayMapProjection.Project(new WorldLocation { X = region.MinX, Y = region.MinY });
        var max = GatewayMapProjection.Project(new WorldLocation { X = region.MaxX, Y = region.MaxY });
        // A projected box without positive width and height, for example one with flipped axes, is
        // rejected.
        if (max.Left <= min.Left || max.Top <= min.Top) return Rect.Empty;
        return new Rect(
            min.Left * surfaceWidth,
            min.Top * surfaceHeight,
            (max.Left - min.Left) * surfaceWidth,
            (max.Top - min.Top) * surfaceHeight);
    }
}
