using System.Runtime.InteropServices;
using System.Windows;

namespace TheIsleOverlay.App;

/// <summary>
/// Keeps a dragged overlay window reachable: enough of it must stay on some monitor to grab it
/// again.
/// </summary>
internal static class OverlayPlacementPolicy
{
    private delegate bool MonitorEnumProc(nint monitor, nint deviceContext, ref NativeRect bounds, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint deviceContext, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    /// <summary>
    /// Returns window unchanged when at least minimumVisible of it (or all of it, if smaller) lies
    /// on some monitor in both directions. Otherwise it is moved, size kept, just far enough back
    /// onto the monitor holding its centre, or the nearest one. With no monitors there is nothing
    /// to measure against, so it stays where it is.
    /// </summary>
    internal static Rect EnsureVisible(Rect window, IReadOnlyList<Rect> monitors, double minimumVisible)
    {
        if (monitors.Count == 0) return window;
        var visibleWidth = Math.Min(minimumVisible, window.Width);
        var visibleHeight = Math.Min(minimumVisible, window.Height);
        foreach (var monitor in monitors)
        {
            var overlap = Rect.Intersect(window, monitor);
            if (!overlap.IsEmpty && overlap.Width >= visibleWidth && overlap.Height >= visibleHeight) return window;
        }

        var target = PrimeHudPlacementPolicy.MonitorFor(window, monitors);
        var x = Math.Clamp(window.X, target.Left - window.Width + visibleWidth, target.Right - visibleWidth);
        var y = Math.Clamp(window.Y, target.Top - window.Height + visibleHeight, target.Bottom - visibleHeight);
        return new Rect(x, y, window.Width, window.Height);
    }

    /// <summary>
    /// The monitors in WPF units. Windows reports them in pixels; a system-DPI-aware process (WPF's
    /// default) lays windows out at 96 units per system DPI. If enumeration yields nothing, the
    /// primary work area stands in, as in PrimeHudPlacementPolicy.
    /// </summary>
    internal static IReadOnlyList<Rect> Monitors()
    {
        var scale = 96d / GetDpiForSystem();
        var monitors = new List<Rect>();
        EnumDisplayMonitors(0, 0, (nint _, nint _, ref NativeRect bounds, nint _) =>
        {
            monitors.Add(new Rect(bounds.Left * scale, bounds.Top * scale, (bounds.Right - bounds.Left) * scale, (bounds.Bottom - bounds.Top) * scale));
            return true;
        }, 0);
        return monitors.Count > 0 ? monitors : [SystemParameters.WorkArea];
    }
}
