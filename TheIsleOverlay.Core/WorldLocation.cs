namespace TheIsleOverlay.Core;

/// <summary>
/// A position in Unreal world units (centimetres); X/Y are the map plane and Z, when known, the
/// altitude.
/// </summary>
public sealed class WorldLocation
{
    public double X { get; init; }
    public double Y { get; init; }
    public double? Z { get; init; }
}
