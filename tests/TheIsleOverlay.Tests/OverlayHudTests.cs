using System.Diagnostics;
using System.Windows;
using TheIsleOverlay.App;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.Tests;

public sealed class OverlayHudTests
{
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly long Received = Stopwatch.GetTimestamp();

    private static LauncherDino Dino(bool online = true) =>
        new("1", "Me", "male", "BP_Rex_C", 50, 80, 70, 60, 50, online, Now, 0);

    private static long After(double seconds) => Received + (long)(seconds * Stopwatch.Frequency);

    private static LauncherBoss Boss(bool self = false) =>
        new("2", "Big", "BP_Rex_C", 1, 500, 1000, 50, 1000, 0, 5000, Now, self);

    [Fact]
    public void AFreshServerDinoFeedsTheVitalsHud()
    {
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

        Assert.Same(dino, feed.Next(null, dino, Received, After(30), Now).Held);
        Assert.Equal(HealthHudFeed.Kind.Waiting, feed.Next(null, dino, Received, After(50), Now).Kind);
    }

    [Fact]
    public void OfflineOrUntimedServerDinosOnlyWait()
    {
        var feed = new HealthHudFeed();

        Assert.Equal(HealthHudFeed.Kind.Waiting, feed.Next(null, Dino(online: false), Received, After(1), Now).Kind);
        Assert.Equal(HealthHudFeed.Kind.Waiting, feed.Next(null, Dino(), 0, After(1), Now).Kind);
    }

    [Fact]
    public void BossDistanceIsPlanarMetresAndNoneForTheOwnBoss()
    {
        var own = new WorldLocation { X = 400, Y = 800, Z = 0 };

        Assert.Equal(10, BossBarPolicy.DistanceMeters(Boss(), own)!.Value, 6);
        Assert.Null(BossBarPolicy.DistanceMeters(Boss(self: true), own));
        Assert.Null(BossBarPolicy.DistanceMeters(Boss(), null));
    }

    [Fact]
    public void BossBarSitsUnderTheMinimapOrAboveItAtTheMonitorBottom()
    {
        Rect[] monitors = [new(0, 0, 1920, 1080)];
        var bar = new Size(BossBarWindow.BarWidth, 40);

        Assert.Equal(new Point(1530, 321), BossBarPolicy.Place(new Rect(1600, 0, 200, 313), bar, monitors));
        Assert.Equal(new Point(1530, 719), BossBarPolicy.Place(new Rect(1600, 767, 200, 313), bar, monitors));
    }
}
