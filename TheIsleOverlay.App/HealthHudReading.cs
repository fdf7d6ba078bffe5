/*
 * Immutable snapshot of one HUD reading plus the source that supplied it.
 */
namespace TheIsleOverlay.App;

internal sealed record HealthHudReading(
    string? Species,
    double Growth,
    double Health,
    double Stamina,
    double Hunger,
    double Thirst,
    string Source);
