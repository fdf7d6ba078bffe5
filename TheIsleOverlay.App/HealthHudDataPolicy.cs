namespace TheIsleOverlay.App;

/// <summary>
/// Interprets server health samples using the clock captured when this session received them.
/// Offline or stale server vital values must never reach the local HUD.
/// </summary>
internal static class HealthHudDataPolicy
{
    internal static readonly TimeSpan MaximumReceiptAge = TimeSpan.FromSeconds(45);
    internal static readonly TimeSpan MaximumObservationAge = TimeSpan.FromSeconds(20);
    internal static readonly TimeSpan HoldObservationAge = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Adds server-reported sample age to local receipt age; the server part is capped at one hour.
    /// Example: 12000 ms plus 5 s receipt age gives 17 s, which is still fresh.
    /// </summary>
    internal static TimeSpan EffectiveAge(LauncherDino dino, TimeSpan receiptAge)
    {
        // A NaN, infinite or negative server age is ignored, leaving the receipt age alone.
        if (double.IsFinite(dino.ServerAgeMs) && dino.ServerAgeMs >= 0)
            return TimeSpan.FromMilliseconds(Math.Min(dino.ServerAgeMs, 3600000d)) + receiptAge;
        return receiptAge;
    }

    internal static bool HasFreshOnlineDino(LauncherDino dino, TimeSpan receiptAge)
        => Usable(dino, receiptAge) && EffectiveAge(dino, receiptAge) <= MaximumObservationAge;

    /// <summary>
    /// Holding allows up to 45 s, longer than the 20 s fresh limit, so a slightly older sample can
    /// stay on screen.
    /// </summary>
    internal static bool CanHoldOnlineDino(LauncherDino dino, TimeSpan receiptAge)
        => Usable(dino, receiptAge) && EffectiveAge(dino, receiptAge) <= HoldObservationAge;

    private static bool Usable(LauncherDino dino, TimeSpan receiptAge)
        => dino is not null && dino.Online && receiptAge >= TimeSpan.Zero && receiptAge <= MaximumReceiptAge;
}
