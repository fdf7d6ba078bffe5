namespace TheIsleOverlay.Core;

/// <summary>
/// Raw creature vitals as current/maximum pairs; a value the source did not carry is null.
/// Growth is a 0..1 fraction.
/// </summary>
public sealed class ExactVitals
{
    public double? Health { get; init; }
    public double? MaxHealth { get; init; }
    public double? Stamina { get; init; }
    public double? MaxStamina { get; init; }
    public double? Hunger { get; init; }
    public double? MaxHunger { get; init; }
    public double? FoodValue { get; init; }
    public double? MaxFoodValue { get; init; }
    public double? Thirst { get; init; }
    public double? MaxThirst { get; init; }
    public double? Growth { get; init; }
}
