/*
 * Tests hotkey text parsing and the projection from world coordinates to map fractions.
 */
using TheIsleOverlay.Core;

namespace TheIsleOverlay.Tests;

public sealed class CoreTests
{
    [Theory]
    [InlineData("CTRL+M", true, false, false, 0x4D)]
    [InlineData("F9", false, false, false, 0x78)]
    [InlineData("ctrl + shift + v", true, false, true, 0x56)]
    [InlineData("ALT+7", false, true, false, 0x37)]
    public void HotkeyGestureParsesModifiersAndKey(string text, bool control, bool alt, bool shift, int key)
    {
        Assert.True(HotkeyGesture.TryParse(text, out var gesture));
        Assert.Equal(new HotkeyGesture(control, alt, shift, key), gesture);
    }

    [Theory]
    [InlineData("")]
    [InlineData("CTRL+")]
    [InlineData("CTRL+CTRL+M")]
    [InlineData("M+CTRL")]
    [InlineData("F25")]
    public void HotkeyGestureRejectsMalformedText(string text) =>
        Assert.False(HotkeyGesture.TryParse(text, out _));

    [Fact]
    public void ProjectionMapsTheWorldExtentOntoTheMap()
    {
        var centre = GatewayMapProjection.Project(new WorldLocation { X = 0, Y = 0 });
        var outside = new WorldLocation { X = 1_000_000, Y = -1_000_000 };

        Assert.Equal(new MapPoint(0.5, 0.5), centre);
        // Project clamps each fraction to 0..1, so Y -1,000,000 gives 0 and X 1,000,000 gives 1,
        // while ProjectUnclamped keeps X past 1.
        Assert.Equal(new MapPoint(1, 0), GatewayMapProjection.Project(outside));
        Assert.True(GatewayMapProjection.ProjectUnclamped(outside).Left > 1);
        // X 278,000 sits a quarter of the map right of the centre.
        Assert.Equal(0.75, GatewayMapProjection.Project(new WorldLocation { X = 278_000, Y = 0 }).Left, 9);
    }
}
