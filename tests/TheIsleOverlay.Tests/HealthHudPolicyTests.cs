/*
 * Tests how HealthHudVitalsPolicy chooses between a local vitals sample and the server's dino
 * record, and how HealthHudDataPolicy ages server records. Server builds an online record whose
 * receipt time is Now plus the given seconds. Local builds a sample at the given time with the
 * given handle.
 */
using TheIsleOverlay.App;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.Tests;

public sealed class HealthHudPolicyTests
{
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static LauncherDino Server(double hunger, int second = 0) =>
        new("1", "Me", "male", "Rex", 50, 80, 70, hunger, 60, true, Now.AddSeconds(second), 0);

    private static LocalVitalsSample Local(double hunger, ulong handle = 1, DateTimeOffset? at = null) => new(at ?? Now, new ExactVitals
    {
        Health = 40, MaxHealth = 50, Stamina = 7, MaxStamina = 10, Hunger = hunger, MaxHunger = 100,
        Thirst = 60, MaxThirst = 100, Growth = 0.5,
    }, handle);

    [Fact]
    public void LocalVitalsWinOnceTheyAgreeWithTheServer()
    {
        var policy = new HealthHudVitalsPolicy();

        // Local hunger 45 of 100 is 45 percent against the server's 50, which counts as agreement.
        // Health 40 of 50 reads as 80 and growth 0.5 as 50, while the species still comes from the
        // server record.
        var reading = policy.Select(Local(45), Server(50), true, Now)!;

        Assert.Equal(HealthHudVitalsPolicy.LocalSource, reading.Source);
        Assert.Equal(80, reading.Health);
        Assert.Equal(50, reading.Growth);
        Assert.Equal("Rex", reading.Species);
    }

    [Fact]
    public void RepeatedDisagreementDistrustsLocalVitals()
    {
        var policy = new HealthHudVitalsPolicy();
        policy.Select(Local(45), Server(50), true, Now);

        // Three server updates, received at seconds 1 to 3, each put local hunger at 95 against
        // the server's 10. After them even a matching local 12 is passed over, and the server
        // value 10 is shown.
        for (var second = 1; second <= 3; second++)
            policy.Select(Local(95), Server(10, second), true, Now);
        var reading = policy.Select(Local(12), Server(10, 4), true, Now)!;

        Assert.Equal(HealthHudVitalsPolicy.ServerSource, reading.Source);
        Assert.Equal(10, reading.Hunger);
        // Once DistrustDuration has passed, a local sample taken at that time is trusted again.
        var later = Now + HealthHudVitalsPolicy.DistrustDuration;
        Assert.Equal(HealthHudVitalsPolicy.LocalSource, policy.Select(Local(12, at: later), Server(10, 61), true, later)!.Source);
    }

    [Fact]
    public void StaleOrOfflineSourcesAreNeverShown()
    {
        var policy = new HealthHudVitalsPolicy();

        // An offline server record yields nothing, and so does having no local sample at all.
        Assert.Null(policy.Select(Local(45), Server(50) with { Online = false }, true, Now.AddSeconds(5)));
        Assert.Null(policy.Select(null, Server(50), false, Now));
        // Without a server anchor a fresh local sample is shown as it is.
        Assert.Equal(HealthHudVitalsPolicy.LocalSource, policy.Select(Local(45, 2), null, false, Now)!.Source);
        // Health above its maximum yields no percents at all.
        Assert.Null(HealthHudVitalsPolicy.Percents(new ExactVitals { Health = 300, MaxHealth = 100 }));
    }

    [Fact]
    public void ServerSamplesAgeByReceiptAndServerAge()
    {
        // The server reports its own age as 12 s. Added to a receipt age of 5 s the record still
        // counts as fresh, but with 9 s it does not. A negative receipt age also stops the record
        // from being held.
        var dino = Server(50) with { ServerAgeMs = 12000 };

        Assert.True(HealthHudDataPolicy.HasFreshOnlineDino(dino, TimeSpan.FromSeconds(5)));
        Assert.False(HealthHudDataPolicy.HasFreshOnlineDino(dino, TimeSpan.FromSeconds(9)));
        Assert.True(HealthHudDataPolicy.CanHoldOnlineDino(dino, TimeSpan.FromSeconds(30)));
        Assert.False(HealthHudDataPolicy.CanHoldOnlineDino(dino, TimeSpan.FromSeconds(-1)));
        // A NaN server age is ignored, so the receipt age alone becomes the effective age.
        Assert.Equal(TimeSpan.FromSeconds(5), HealthHudDataPolicy.EffectiveAge(dino with { ServerAgeMs = double.NaN }, TimeSpan.FromSeconds(5)));
    }
}
