using System.Windows;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

internal static class MapZonePolicy
{
    // World extent used to convert world distances to surface pixels.
    internal const double MapWorldWidth = GatewayMapProjection.WorldWidth;
    /// <summary>
    /// Width and height differ, so a world distance maps to different pixel lengths per axis.
    /// </summary>
    internal const double MapWorldHeight = GatewayMapProjection.WorldHeight;
    // Zoom below which a patrol label is shortened to its last word so
    // adjacent beacons do not bury the map.
    internal const double PatrolFullLabelZoom = 2.5;

    internal static string Color(string kind) => kind switch
    {
        "migration" => "#4FC3F7",
        "mass_migration" => "#FFA726",
        "patrol" => "#B388FF",
        "sanctuary" => "#66BB6A",
        "salt" => "#F2F2F2",
        _ => "#CFD8DC"
    };

    internal static (string Vi, string En) KindLabel(string kind) => kind switch
    {
        "migration" => ("Khu di cư (MZ)", "Migration zone (MZ)"),
        "mass_migration" => ("Đại di cư (MMZ)", "Mass migration (MMZ)"),
        "patrol" => ("Điểm tuần tra", "Patrol point"),
        "sanctuary" => ("Khu bảo tồn", "Sanctuary"),
        "salt" => ("Đá muối", "Salt lick"),
        _ => ("Khu vực", "Zone"),
    };

    /// <summary>
    /// This order also defines which kinds count as primary; any kind missing from it is not prime.
    /// </summary>
    internal static readonly string[] KindOrder = ["migration", "mass_migration", "patrol", "sanctuary", "salt"];

    /// <summary>
    /// AllKinds keeps the legacy Kind first when Kinds omits it, so a zone is never left without a
    /// kind; an empty or null Kinds falls back to Kind alone.
    /// </summary>
    internal static bool IsPrimeKind(string kind) => Array.IndexOf(KindOrder, kind) >= 0;

    /// <summary>Every kind this spot participates in; legacy Kind values losslessly.</summary>
    internal static IReadOnlyList<string> AllKinds(LauncherMapZone zone) =>
        zone.Kinds is { Count: > 0 }
            ? (zone.Kinds.Contains(zone.Kind)
                ? zone.Kinds
                : [zone.Kind, ..zone.Kinds.ToArray()])
            : [zone.Kind];

    internal static bool BelongsToLayer(LauncherMapZone zone, string kind) =>
        AllKinds(zone).Contains(kind);

    /// <summary>True when any of the zone's kinds is one of the known primary kinds.</summary>
    internal static bool IsPrimeZone(LauncherMapZone zone) =>
        AllKinds(zone).Any(IsPrimeKind);

    internal static Point[]? ScreenPolygon(LauncherMapZone zone, double surfaceWidth, double surfaceHeight)
    {
        // Fewer than three vertices cannot enclose an area, so null is returned and no polygon is
        // drawn.
        if (zone.Polygon == null || zone.Polygon.Count < 3
            || !double.IsFinite(surfaceWidth) || !double.IsFinite(surfaceHeight)
            || surfaceWidth <= 0 || surfaceHeight <= 0)
            return null;
        var result = new Point[zone.Polygon.Count];
        for (var index = 0; index < result.Length; index++)
        {
            var point = zone.Polygon[index];
            // A single non-finite vertex drops the whole polygon rather than drawing a distorted
            // shape.
            if (!double.IsFinite(point.Left) || !double.IsFinite(point.Top)) return null;
            result[index] = new Point(point.Left * surfaceWidth, point.Top * surfaceHeight);
        }
        return result;
    }

    /// <summary>Area centroid of a simple polygon. The shoelace form keeps the
    /// marker representative of the actual shape, and falls back to the vertex
    /// average for a degenerate ring.</summary>
    internal static Point Centroid(IReadOnlyList<Point> points)
    {
        // Shoelace: twiceArea is twice the signed area, and the sums give Cx = Σ(xi+xi+1)·cross /
        // (6A). For the unit square it gives (0.5, 0.5).
        double twiceArea = 0, centeredX = 0, centeredY = 0;
        for (var index = 0; index < points.Count; index++)
        {
            var current = points[index];
            var next = points[(index + 1) % points.Count];
            var cross = current.X * next.Y - next.X * current.Y;
            twiceArea += cross;
            centeredX += (current.X + next.X) * cross;
            centeredY += (current.Y + next.Y) * cross;
        }
        // A near-zero area, from collinear or repeated points, would divide by almost zero.
        if (Math.Abs(twiceArea) < 1e-9)
            return new Point(points.Average(p => p.X), points.Average(p => p.Y));
        return new Point(centeredX / (3 * twiceArea), centeredY / (3 * twiceArea));
    }

    /// <summary>Normalized map position: the polygon centroid first, then the
    /// world coordinates through the gateway mapping, then normalized ones.</summary>
    internal static MapPoint? Project(LauncherMapZone zone)
    {
        if (zone.Polygon is { Count: >= 3 })
        {
            var centroid = Centroid(zone.Polygon.Select(p => new Point(p.Left, p.Top)).ToArray());
            var polygonPoint = new MapPoint(centroid.X, centroid.Y);
            // A centroid outside the map margin falls through to the world and normalized
            // coordinates.
            if (Inside(polygonPoint)) return polygonPoint;
        }
        if (double.IsFinite(zone.X) && double.IsFinite(zone.Y))
        {
            var worldPoint = GatewayMapProjection.ProjectUnclamped(new WorldLocation { X = zone.X, Y = zone.Y });
            // Reject offscreen markers without clamping valid boundary points.
            if (!Inside(worldPoint)) return null;
            return worldPoint;
        }
        if (double.IsFinite(zone.NormalizedX) && double.IsFinite(zone.NormalizedY))
        {
            var normalized = new MapPoint(zone.NormalizedX, zone.NormalizedY);
            if (!Inside(normalized)) return null;
            return normalized;
        }
        return null;
    }

    /// <summary>
    /// Example: radius 55600 on a 360 px surface gives 55600/1112000·360 = 18 px. With no radius,
    /// 2% of the width is used; the result is kept between 3 px and a quarter of the width.
    /// </summary>
    internal static double RadiusPixels(LauncherMapZone zone, double surfaceWidth)
    {
        if (!double.IsFinite(surfaceWidth) || surfaceWidth <= 0) return 0;
        var fromWorld = double.IsFinite(zone.Radius) && zone.Radius > 0
            ? zone.Radius / MapWorldWidth * surfaceWidth
            : double.IsFinite(zone.RadiusNormalized) && zone.RadiusNormalized > 0
                ? zone.RadiusNormalized * surfaceWidth
                : surfaceWidth * 0.02;
        // A small marker should stay legible, but the floor must not exceed
        // a quarter of the surface.
        return Math.Clamp(fromWorld, 3, Math.Max(3, surfaceWidth * 0.25));
    }

    internal static string Label(LauncherMapZone zone, double zoom, bool english)
    {
        var name = english ? zone.LabelEn : zone.LabelVi;
        // Adjacent patrol captions collide at low zoom; the terse form keeps
        // the beacons readable and the full label returns on zoom.
        if (zone.Kind == "patrol" && zoom < PatrolFullLabelZoom)
        {
            // An all-space name has no words, so the name is returned as is.
            var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return words.Length == 0 ? name : words[^1];
        }
        return name;
    }

    /// <summary>
    /// A 2% margin past each edge keeps boundary markers instead of clamping them.
    /// </summary>
    private static bool Inside(MapPoint point) =>
        double.IsFinite(point.Left) && double.IsFinite(point.Top)
        && point.Left is >= -0.02 and <= 1.02
        && point.Top is >= -0.02 and <= 1.02;
}
