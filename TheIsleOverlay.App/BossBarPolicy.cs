using System.Windows;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

/// <summary>Where the boss bar sits and the range it shows.</summary>
internal static class BossBarPolicy
{
    internal const double Gap = 8;

    /// <summary>
    /// Metres from the own position to the boss across the map plane; world units are
    /// centimetres. Null without an own position, and for the player's own boss, whose header
    /// already says "you". Height is left out because LauncherBoss.Parse reads a missing boss Z
    /// as 0.
    /// </summary>
    internal static double? DistanceMeters(LauncherBoss boss, WorldLocation? own)
    {
        if (boss.IsSelf || own is null) return null;
        var dx = boss.X - own.X;
        var dy = boss.Y - own.Y;
        return Math.Sqrt(dx * dx + dy * dy) / 100;
    }

    /// <summary>
    /// Centred under the minimap, where its boss marker is drawn; above it when the monitor has no
    /// room below; always kept on the monitor holding the minimap.
    /// </summary>
    internal static Point Place(Rect minimap, Size bar, IReadOnlyList<Rect> monitors)
    {
        var monitor = PrimeHudPlacementPolicy.MonitorFor(minimap, monitors);
        var x = minimap.Left + (minimap.Width - bar.Width) / 2;
        var y = minimap.Bottom + Gap;
        if (y + bar.Height > monitor.Bottom) y = minimap.Top - bar.Height - Gap;
        x = Math.Clamp(x, monitor.Left, Math.Max(monitor.Left, monitor.Right - bar.Width));
        y = Math.Clamp(y, monitor.Top, Math.Max(monitor.Top, monitor.Bottom - bar.Height));
        return new Point(x, y);
    }
}
