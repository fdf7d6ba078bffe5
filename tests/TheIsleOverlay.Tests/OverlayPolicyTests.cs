/*
 * Checks the overlay's small policy helpers, each with fixed inputs and exact expected outputs:
 * launch arguments, large-map input decisions, map raster scale, placement of the prime panel,
 * parsing of prime missions, the latest-value UI pump and the cursor visibility lease. No state is
 * shared between tests. The pump and lease tests hand in fake callbacks and trace call order
 * through them.
 */
using System.Text.Json;
using System.Windows;
using TheIsleOverlay.App;
using static TheIsleOverlay.App.LargeMapInputPolicy;

namespace TheIsleOverlay.Tests;

public sealed class OverlayPolicyTests
{
    private static TimeSpan Ms(int value) => TimeSpan.FromMilliseconds(value);

    [Fact]
    public void OverlayArgumentsCarryTheParentAndOnlyAGivenSteamId()
    {
        // The steam id pair is appended after the parent pid only when a value is given; a null id
        // leaves three arguments.
        Assert.Equal(["--overlay", "--parent-pid", "4321", "--steam-id", "76561190000000000"],
            HomeWindow.OverlayArguments(4321, "76561190000000000"));
        Assert.Equal(["--overlay", "--parent-pid", "4321"], HomeWindow.OverlayArguments(4321, null));
    }

    [Fact]
    public void LargeMapRetriesActivationWithinTheGraceThenClosesOnlyIfItWasInteractive()
    {
        // When the first flag is false the decision is None, whatever the other flags and the
        // elapsed time are.
        Assert.Equal(LargeMapInputAction.None, Decide(false, true, true, true, Ms(0), 0));
        Assert.Equal(LargeMapInputAction.Interactive, Decide(true, true, false, false, Ms(5000), 9));
        Assert.Equal(LargeMapInputAction.None, Decide(true, false, false, true, Ms(5000), 0));
        // These rows pin a 300 ms gap between retries: with one attempt made, 299 ms waits and 300
        // ms retries.
        Assert.Equal(LargeMapInputAction.RetryActivation, Decide(true, false, true, false, Ms(0), 0));
        Assert.Equal(LargeMapInputAction.None, Decide(true, false, true, false, Ms(299), 1));
        Assert.Equal(LargeMapInputAction.RetryActivation, Decide(true, false, true, false, Ms(300), 1));
        Assert.Equal(LargeMapInputAction.None, Decide(true, false, true, false, Ms(1400), 4));
        // At 1500 ms with four attempts, only the row whose fourth flag is true closes; the same
        // timing without it stays None.
        Assert.Equal(LargeMapInputAction.Close, Decide(true, false, true, true, Ms(1500), 4));
        Assert.Equal(LargeMapInputAction.None, Decide(true, false, true, false, Ms(1500), 4));

        Assert.True(NeedsInteractiveStyleRepair(0x08000000));
        Assert.True(NeedsInteractiveStyleRepair(0x20));
        Assert.False(NeedsInteractiveStyleRepair(0x00080008));

        Assert.False(IsCursorConfined(-1920, 0, 1920, 1080, -1920, 0, 3840, 1080));
        Assert.True(IsCursorConfined(0, 0, 1919, 1080, 0, 0, 1920, 1080));
        Assert.True(IsCursorConfined(0, 0, 1920, 1080, 0, 0, 0, 1080));
    }

    [Fact]
    public void RasterScaleFollowsTheZoomUnderThe2048PixelCap()
    {
        // The raster is capped at 2048 pixels on its larger side: zoom 8 on 512 would give 4096,
        // so the scale becomes 2048/512 = 4.
        Assert.Equal(4, MapRasterCachePolicy.RenderAtScale(8, 512, 300));
        Assert.Equal(0.5, MapRasterCachePolicy.RenderAtScale(8, 10, 4096));
        // 2048/3000 is about 0.683, which comes back as 0.68.
        Assert.Equal(0.68, MapRasterCachePolicy.RenderAtScale(16, 3000, 100));
        // 2048/10000 would be about 0.2, but the scale does not drop below 0.25.
        Assert.Equal(0.25, MapRasterCachePolicy.RenderAtScale(8, 10000, 1));
        // A zoom below 1, a NaN zoom or a zero-sized map all fall back to scale 1.
        Assert.Equal(1, MapRasterCachePolicy.RenderAtScale(0.5, 100, 100));
        Assert.Equal(1, MapRasterCachePolicy.RenderAtScale(double.NaN, 100, 100));
        Assert.Equal(1, MapRasterCachePolicy.RenderAtScale(8, 0, 0));
    }

    [Fact]
    public void PrimePanelSitsLeftOfTheMinimapOrRightWhenTheMonitorEnds()
    {
        Rect[] monitors = [new(0, 0, 1920, 1080), new(1920, 0, 1280, 1024)];
        var panel = new Size(240, 180);
        // The panel goes left of the minimap with an 8 px gap: 1500 - 240 - 8 = 1252, with Y
        // unchanged.
        Assert.Equal(new Point(1252, 40), PrimeHudPlacementPolicy.Place(new Rect(1500, 40, 336, 336), panel, monitors));
        // At x 10 there is no room on the left, so the panel goes right: 10 + 336 + 8 = 354.
        Assert.Equal(new Point(354, 40), PrimeHudPlacementPolicy.Place(new Rect(10, 40, 336, 336), panel, monitors));
        // The centre is below the second monitor, which is still the nearest: right side, pulled up.
        Assert.Equal(new Point(2274, 844), PrimeHudPlacementPolicy.Place(new Rect(1930, 900, 336, 336), panel, monitors));
        // No room on either side: pinned to the monitor's left edge.
        Assert.Equal(new Point(0, 0), PrimeHudPlacementPolicy.Place(new Rect(100, 0, 600, 200), new Size(300, 100), [new Rect(0, 0, 800, 600)]));
    }

    [Fact]
    public void PrimeMissionsAreBoundedAndEligibilityIsTheServers()
    {
        // With "skip" ignored there are twelve object missions, yet Total comes back as 10, so the
        // list is capped.
        var filler = string.Join(",", Enumerable.Repeat("{}", 9));
        using var document = JsonDocument.Parse($$"""
            {"required":0,"eligible":"yes","missions":["skip",
             {"id":"a","titleEn":"Hunt","current":7.9,"target":5},
             {"id":"b","titleVi":"Săn","current":-3,"target":40},
             {"id":"c","completed":true,"target":0},{{filler}}]}
            """);
        var prime = LauncherPrime.Parse(document.RootElement)!;

        Assert.Equal(10, prime.Total);
        // Current 7.9 is clamped to target 5, and a missing titleVi takes the English title.
        Assert.Equal(new LauncherPrimeMission("a", "Hunt", "Hunt", 5, 5, false), prime.Missions[0]);
        // Negative current becomes 0, target 40 is capped at 10, and the Vietnamese title fills
        // both fields.
        Assert.Equal(new LauncherPrimeMission("b", "Săn", "Săn", 0, 10, false), prime.Missions[1]);
        // A completed mission with target 0 reads as 1 of 1.
        Assert.Equal(new LauncherPrimeMission("c", "", "", 1, 1, true), prime.Missions[2]);
        // A required count of 0 is raised to 1, and the string "yes" does not count as eligible.
        Assert.Equal((1, 1, false), (prime.Completed, prime.Required, prime.Eligible));
        Assert.True(prime.Folded);

        using var open = JsonDocument.Parse("""{"missions":[{"completed":true}]}""");
        // Without "required" the default is 5, so one completed mission leaves the panel unfolded.
        Assert.Equal(5, LauncherPrime.Parse(open.RootElement)!.Required);
        Assert.False(LauncherPrime.Parse(open.RootElement)!.Folded);
        using var locked = JsonDocument.Parse("""{"lockedAt75":true,"missions":[{}]}""");
        Assert.True(LauncherPrime.Parse(locked.RootElement)!.Folded);
        using var empty = JsonDocument.Parse("""{"missions":["x"]}""");
        // A mission list holding no objects yields null, not an empty prime.
        Assert.Null(LauncherPrime.Parse(empty.RootElement));
    }

    [Fact]
    public void UiPumpHandsOverOnlyTheNewestValueAndSurvivesFailures()
    {
        var queue = new Queue<Action>();
        var seen = new List<int>();
        var refuse = false;
        LatestValueUiPump<int>? pump = null;
        pump = new LatestValueUiPump<int>(
            drain => { if (refuse) throw new InvalidOperationException(); queue.Enqueue(drain); },
            value =>
            {
                seen.Add(value);
                if (value == 2) pump!.Post(5);
                if (value == 3) throw new InvalidOperationException();
            });

        // Two posts before any drain queue a single drain, and that drain delivers only the newest
        // value, 2.
        pump.Post(1);
        pump.Post(2);
        Assert.Single(queue);
        queue.Dequeue()();
        // The value posted while consuming gets its own pass.
        queue.Dequeue()();
        // The scheduler throws while handling Post(6), and Post swallows it; Post(7) schedules
        // again and replaces 6, which is never seen.
        refuse = true;
        pump.Post(6);
        refuse = false;
        pump.Post(7);
        queue.Dequeue()();
        pump.Post(3);
        // The consumer's exception escapes the drain, yet Post(8) still gets a fresh drain.
        Assert.Throws<InvalidOperationException>(queue.Dequeue());
        pump.Post(8);
        queue.Dequeue()();
        pump.Post(9);
        // Dispose after Post(9) leaves a queued drain, but running it delivers nothing.
        pump.Dispose();
        queue.Dequeue()();
        Assert.Equal([2, 5, 7, 3, 8], seen);
        Assert.Empty(queue);
    }

    [Fact]
    public void CursorLeaseRaisesTheCounterToZeroAndUndoesExactlyThat()
    {
        var counter = -3;
        // The callback mimics a show/hide counter: each call returns the new count after moving it
        // by one.
        var lease = new CursorVisibilityLease(show => show ? ++counter : --counter);
        lease.EnsureVisible();
        Assert.Equal(0, counter);
        lease.Restore();
        Assert.Equal(-3, counter);

        // A counter already at 0 needs no calls, so Restore has nothing to undo.
        counter = 0;
        lease.EnsureVisible();
        Assert.Equal(0, counter);
        lease.Restore();
        Assert.Equal(0, counter);

        counter = -100;
        lease.EnsureVisible();
        // From -100 only 64 show calls are made (reaching -36), and Restore undoes exactly those
        // 64.
        Assert.Equal(-36, counter);
        lease.Restore();
        Assert.Equal(-100, counter);
    }
}
