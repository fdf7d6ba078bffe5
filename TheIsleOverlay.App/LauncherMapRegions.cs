/*
 * Immutable records carry live-map data: a top-level record with a generation time and regions,
 * plus zone and label lists. Optional numeric fields default to NaN to mark values that were not
 * supplied.
 */
using System.Text.Json.Serialization;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

/// <summary>
/// Region bounds, zones and named labels for the launcher's live map.
/// </summary>
public sealed record LauncherMapRegions(
    DateTimeOffset GeneratedAt,
    IReadOnlyList<LauncherMapRegion> Regions)
{
    /// <summary>
    /// Both lists default to empty arrays, so callers can enumerate them without null checks when
    /// they are not set.
    /// </summary>
    public IReadOnlyList<LauncherMapZone> Zones { get; init; } = Array.Empty<LauncherMapZone>();
    public IReadOnlyList<LauncherMapLabel> RegionLabels { get; init; } = Array.Empty<LauncherMapLabel>();
}

public sealed record LauncherMapLabel(
    string Id,
    string NameVi,
    string NameEn,
    double X,
    double Y);

/// <summary>
/// Check the NaN defaults with double.IsNaN, because NaN never equals itself.
/// </summary>
public sealed record LauncherMapRegion(
    string Id,
    double MinX,
    double MinY,
    double MaxX,
    double MaxY,
    string Level,
    double Intensity = double.NaN,
    double CenterX = double.NaN,
    double CenterY = double.NaN,
    double Radius = double.NaN);

/// <summary>
/// Polygon and Kinds default to null despite their non-nullable types, so readers must null-check
/// them.
/// </summary>
public sealed record LauncherMapZone(
    string Id,
    string Kind,
    string LabelVi,
    string LabelEn,
    double X = double.NaN,
    double Y = double.NaN,
    double NormalizedX = double.NaN,
    double NormalizedY = double.NaN,
    double Radius = double.NaN,
    double RadiusNormalized = double.NaN,
    bool Visited = false,
    bool Validated = false,
    IReadOnlyList<MapPoint> Polygon = null!,
    IReadOnlyList<string> Kinds = null!);
