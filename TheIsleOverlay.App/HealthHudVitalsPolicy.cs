/*
 * Decides on each call whether the HUD shows local packet vitals or the server sample. Select
 * tracks the local handle and keeps local values only if they are fresh. It checks them against
 * each new server observation and counts disagreements. Three disagreements start a sixty-second
 * distrust window. Local values win only outside that window, and only when validated or when no
 * server anchor exists. Otherwise the trusted server sample is returned, or null. The helpers turn
 * both sources into 0–100 percentages, with NaN for unusable values.
 */
using System;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

/// <summary>
/// Chooses one consistent source for a HUD reading.
/// Fresh local vitals own the visible needs once they agree with the server sample.
/// Server values remain the fallback and the hunger/thirst anchor; repeated disagreement
/// distrusts local vitals for a fixed period.
/// </summary>
internal sealed class HealthHudVitalsPolicy
{
    internal const string LocalSource = "local_packets";
    internal const string ServerSource = "server";
    internal static readonly TimeSpan LocalFreshness = TimeSpan.FromSeconds(4);
    internal const double AnchorTolerance = 15;
    internal const double HealthTolerance = 35;
    internal const int DisagreementsBeforeDistrust = 3;
    internal static readonly TimeSpan DistrustDuration = TimeSpan.FromSeconds(60);

    private int _disagreements;
    private DateTimeOffset _distrustUntil = DateTimeOffset.MinValue;
    private bool _validated;
    /// <summary>
    /// Starts at zero, so the first sample with a nonzero handle resets validation.
    /// </summary>
    private ulong _handle;
    private DateTimeOffset _lastComparedServerObservation = DateTimeOffset.MinValue;

    public HealthHudReading? Select(LocalVitalsSample? local, LauncherDino? server, bool serverFresh, DateTimeOffset now)
    {
        // The server sample counts only when the caller marks it fresh and the dino is online.
        LauncherDino? trusted = serverFresh && server is not null && server.Online ? server : null;
        (double growth, double health, double stamina, double hunger, double thirst)? localPercents = null;
        if (local is { } sample)
        {
            // A different handle means a different source, so validation starts over.
            if (sample.NetRefHandle != _handle)
            {
                _handle = sample.NetRefHandle;
                _validated = false;
                _disagreements = 0;
            }
            // A stale sample still updates the handle above but supplies no values to show.
            if (IsFresh(sample.ObservedAt, now)) localPercents = Percents(sample.Vitals);
        }

        // Agrees compares hunger and thirst, so both must be finite before local values can be
        // validated.
        bool anchorReady = trusted is not null && double.IsFinite(trusted.Hunger) && double.IsFinite(trusted.Thirst);
        if (localPercents is { } current && anchorReady &&
            trusted!.ObservedAt != _lastComparedServerObservation)
        {
            _lastComparedServerObservation = trusted.ObservedAt;
            // Count disagreement once per server observation so repeated refreshes
            // of the same sample cannot accumulate into distrust.
            if (Agrees(current, trusted!))
            {
                _validated = true;
                _disagreements = 0;
            }
            else if (++_disagreements >= DisagreementsBeforeDistrust)
            {
                _validated = false;
                _disagreements = 0;
                _distrustUntil = now + DistrustDuration;
            }
        }

        // Without an anchor, unvalidated local values are shown; with one, a single agreement is
        // needed first.
        if (localPercents is { } percents && now >= _distrustUntil && (_validated || !anchorReady))
        {
            // Local growth is NaN when missing, so it falls back to the server growth.
            double growth = double.IsFinite(percents.growth) ? percents.growth
                : trusted is not null ? ToPercent(trusted.Growth) : double.NaN;
            return new HealthHudReading(trusted?.Species, growth, percents.health, percents.stamina, percents.hunger, percents.thirst, LocalSource);
        }
        return trusted is null ? null : new HealthHudReading(
            trusted.Species,
            ToPercent(trusted.Growth),
            ToPercent(trusted.Health),
            ToPercent(trusted.Stamina),
            ToPercent(trusted.Hunger),
            ToPercent(trusted.Thirst),
            ServerSource);
    }

    internal static bool IsFresh(DateTimeOffset observedAt, DateTimeOffset now) =>
        observedAt != DateTimeOffset.MinValue && observedAt <= now.AddSeconds(2) && now - observedAt <= LocalFreshness;

    internal static (double growth, double health, double stamina, double hunger, double thirst)? Percents(ExactVitals? vitals)
    {
        if (vitals is null) return null;
        double health = Percent(vitals.Health, vitals.MaxHealth);
        double stamina = Percent(vitals.Stamina, vitals.MaxStamina);
        double hunger = Percent(vitals.Hunger, vitals.MaxHunger);
        // When the hunger pair is unusable, the food value pair is used instead.
        if (!double.IsFinite(hunger)) hunger = Percent(vitals.FoodValue, vitals.MaxFoodValue);
        double thirst = Percent(vitals.Thirst, vitals.MaxThirst);
        if (!double.IsFinite(health) || !double.IsFinite(stamina) || !double.IsFinite(hunger) || !double.IsFinite(thirst)) return null;
        // Growth is a 0–1 fraction (tolerating up to 1.0001) scaled to percent; a missing growth
        // does not reject the sample.
        double growth = vitals.Growth is { } g && double.IsFinite(g) && g >= 0 && g <= 1.0001 ? g * 100d : double.NaN;
        return (growth, health, stamina, hunger, thirst);
    }

    private static double Percent(double? current, double? maximum)
    {
        if (current is not { } value || maximum is not { } max ||
            !double.IsFinite(value) || !double.IsFinite(max) || max <= 0)
            return double.NaN;
        double p = value / max * 100d;
        // Small overshoot is clamped and larger errors rejected: 51/50 gives 102, clamped to 100;
        // 103 gives NaN; −0.4 gives 0.
        return p < -0.5 || p > 102d ? double.NaN : Math.Clamp(p, 0d, 100d);
    }

    private static bool Agrees((double growth, double health, double stamina, double hunger, double thirst) local, LauncherDino server)
    {
        double hunger = ToPercent(server.Hunger);
        double thirst = ToPercent(server.Thirst);
        double health = ToPercent(server.Health);
        return Math.Abs(local.hunger - hunger) <= AnchorTolerance &&
               Math.Abs(local.thirst - thirst) <= AnchorTolerance &&
               (!double.IsFinite(health) || Math.Abs(local.health - health) <= HealthTolerance);
    }

    internal static double ToPercent(double value)
    {
        // Server values are already percentages, so they are only clamped, not divided.
        if (!double.IsFinite(value)) return double.NaN;
        return Math.Clamp(value, 0, 100);
    }
}
