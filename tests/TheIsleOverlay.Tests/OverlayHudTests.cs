/*
 * Tests how HealthHudFeed chooses between showing a server dino's vitals, holding the last dino
 * and waiting. Arrival and current times are Stopwatch ticks, and After turns seconds into ticks
 * past Received.
 */
using System.Diagnostics;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class OverlayHudTests
{
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly long Received = Stopwatch.GetTimestamp();

    private static LauncherDino Dino(bool online = true) =>
        new("1", "Me", "male", "BP_Rex_C", 50, 80, 70, 60, 50, online, Now, 0);

    private static long After(double seconds) => Received + (long)(seconds * Stopwatch.Frequency);

    [Fact]
    public void AFreshServerDinoFeedsTheVitalsHud()
    {
        // Two seconds after receipt, an online dino gives a server-sourced reading with health 80.
        var decision = new HealthHudFeed().Next(null, Dino(), Received, After(2), Now);

        Assert.Equal(HealthHudFeed.Kind.Reading, decision.Kind);
        Assert.Equal(HealthHudVitalsPolicy.ServerSource, decision.Reading!.Source);
        Assert.Equal(80, decision.Reading.Health);
    }

    [Fact]
    public void AnAgeingServerDinoIsHeldUntilTheHoldLimit()
    {
        var feed = new HealthHudFeed();
        var dino = Dino();

        // At 30 s the same dino instance is held; by 50 s the feed has moved to waiting, so the
        // hold limit lies between the two.
        Assert.Same(dino, feed.Next(null, dino, Received, After(30), Now).Held);
        Assert.Equal(HealthHudFeed.Kind.Waiting, feed.Next(null, dino, Received, After(50), Now).Kind);
    }

    [Fact]
    public void OfflineOrUntimedServerDinosOnlyWait()
    {
        var feed = new HealthHudFeed();

        // An offline dino waits, and so does a dino whose receipt tick is 0.
        Assert.Equal(HealthHudFeed.Kind.Waiting, feed.Next(null, Dino(online: false), Received, After(1), Now).Kind);
        Assert.Equal(HealthHudFeed.Kind.Waiting, feed.Next(null, Dino(), 0, After(1), Now).Kind);
    }
}
