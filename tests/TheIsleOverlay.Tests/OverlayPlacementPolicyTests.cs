using System.Windows;
using TheIsleOverlay.App;
using Xunit;

namespace TheIsleOverlay.Tests;

public sealed class OverlayPlacementPolicyTests
{
    private static readonly Rect[] TwoMonitors = [new(0, 0, 1920, 1080), new(1920, 0, 1280, 1024)];

    [Fact]
    public void WindowOnScreenStaysPut()
    {
        var window = new Rect(100, 200, 336, 194);
        Assert.Equal(window, OverlayPlacementPolicy.EnsureVisible(window, TwoMonitors, 48));
        // Straddling two monitors counts, as long as one of them holds enough of it.
        var straddling = new Rect(1800, 100, 336, 194);
        Assert.Equal(straddling, OverlayPlacementPolicy.EnsureVisible(straddling, TwoMonitors, 48));
    }

    [Fact]
    public void WindowOffScreenComesBackToTheNearestMonitor()
    {
        // Far right of the second monitor: pulled left until 48 units show, size and Y kept.
        var placed = OverlayPlacementPolicy.EnsureVisible(new Rect(5000, 300, 336, 194), TwoMonitors, 48);
        Assert.Equal(new Rect(3200 - 48, 300, 336, 194), placed);
        // Above and left of the first monitor: both axes are clamped.
        placed = OverlayPlacementPolicy.EnsureVisible(new Rect(-900, -700, 336, 194), TwoMonitors, 48);
        Assert.Equal(new Rect(48 - 336, 48 - 194, 336, 194), placed);
    }

    [Fact]
    public void WindowBarelyOnScreenIsPulledInToTheMinimum()
    {
        // A window smaller than the minimum must be wholly on screen.
        var placed = OverlayPlacementPolicy.EnsureVisible(new Rect(-10, 10, 30, 30), TwoMonitors, 48);
        Assert.Equal(new Rect(0, 10, 30, 30), placed);
    }

    [Fact]
    public void WithoutMonitorsTheWindowIsLeftAlone()
    {
        var window = new Rect(-5000, -5000, 336, 194);
        Assert.Equal(window, OverlayPlacementPolicy.EnsureVisible(window, [], 48));
    }
}
