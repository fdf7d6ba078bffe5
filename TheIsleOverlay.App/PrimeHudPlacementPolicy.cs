/*
 * Places a panel beside a minimap. It uses the monitor nearest the minimap's centre, prefers the
 * left side, falls back to the right, then clamps the panel inside that monitor.
 */
namespace TheIsleOverlay.App;

internal static class PrimeHudPlacementPolicy
{
    internal const double Gap = 8;

    internal static System.Windows.Point Place(System.Windows.Rect minimap, System.Windows.Size panel, System.Collections.Generic.IReadOnlyList<System.Windows.Rect> monitors)
    {
        var monitor = MonitorFor(minimap, monitors);
        var x = minimap.Left - panel.Width - Gap;
        // The left position runs off the monitor, so try the right side instead.
        if (x < monitor.Left) x = minimap.Right + Gap;
        if (x + panel.Width > monitor.Right) x = Math.Max(monitor.Left, minimap.Left - panel.Width - Gap);
        // Math.Max keeps Clamp's maximum at or above its minimum, so a panel wider than the
        // monitor pins to the left edge instead of throwing.
        x = Math.Clamp(x, monitor.Left, Math.Max(monitor.Left, monitor.Right - panel.Width));
        var y = Math.Clamp(minimap.Top, monitor.Top, Math.Max(monitor.Top, monitor.Bottom - panel.Height));
        return new System.Windows.Point(x, y);
    }

    internal static System.Windows.Rect MonitorFor(System.Windows.Rect minimap, System.Collections.Generic.IReadOnlyList<System.Windows.Rect> monitors)
    {
        var centre = new System.Windows.Point(minimap.Left + minimap.Width / 2, minimap.Top + minimap.Height / 2);
        var best = System.Windows.Rect.Empty;
        var bestDistance = double.MaxValue;
        foreach (var monitor in monitors)
        {
            if (monitor.Contains(centre)) return monitor;
            // This is the squared distance from the centre to the monitor's nearest point. For
            // example, a centre at x 2000 against a monitor spanning 0..1920 gives dx 80 and
            // distance 6400.
            var dx = Math.Max(0, Math.Max(monitor.Left - centre.X, centre.X - monitor.Right));
            var dy = Math.Max(0, Math.Max(monitor.Top - centre.Y, centre.Y - monitor.Bottom));
            var distance = dx * dx + dy * dy;
            if (distance < bestDistance) { bestDistance = distance; best = monitor; }
        }
        // With no monitors, best stays empty and the system work area is used.
        return best.IsEmpty ? System.Windows.SystemParameters.WorkArea : best;
    }
}
