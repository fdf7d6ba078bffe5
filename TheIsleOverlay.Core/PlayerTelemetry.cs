namespace TheIsleOverlay.Core;

/// <summary>The own player's reading: species class path, 0..100 percentages and location.</summary>
public sealed class PlayerTelemetry
{
    public string? Class { get; init; }
    public double? GrowthPercent { get; init; }
    public double? HealthPercent { get; init; }
    public double? StaminaPercent { get; init; }
    public double? HungerPercent { get; init; }
    public double? ThirstPercent { get; init; }
    public WorldLocation? Location { get; init; }
}
