using System.Windows;

namespace TheIsleOverlay.App;

internal static class MapZoomPolicy
{
    /// <summary>
    /// The range 1 to 16 matches the raster cache's zoom clamp.
    /// </summary>
    internal static double Clamp(double value, double fallback = 1) =>
        double.IsFinite(value) ? Math.Clamp(value, 1, 16) : fallback;
    /// <summary>Keeps the anchored logical world coordinate under the cursor.</summary>
    internal static double AnchoredPan(double pan, double anchor, double oldZoom, double newZoom) =>
        anchor - (anchor - pan) / Clamp(oldZoom) * Clamp(newZoom);
    /// <summary>Converts a quantized wheel delta into the selected multiplicative scale.</summary>
    internal static double WheelZoom(double zoom, int delta, bool large) =>
        Clamp(Clamp(zoom) * Math.Pow(large ? 1.2 : 1.15, Math.Clamp(delta / 120.0, -4, 4)));
}
