namespace TheIsleOverlay.Core;

/// <summary>
/// A normalised map position: 0..1 from the map's left edge and from its top edge.
/// </summary>
public readonly record struct MapPoint(double Left, double Top);
