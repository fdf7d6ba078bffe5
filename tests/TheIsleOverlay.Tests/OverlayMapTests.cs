using System.Net;
using TheIsleOverlay.App;
using TheIsleOverlay.Core;
using TheIsleOverlay.LocalTelemetry;

namespace TheIsleOverlay.Tests;

public sealed class OverlayMapTests
{
    private static string HudState(DateTimeOffset serverTime) => $$$"""
        {"state":"live","telemetry":{"fresh":true},"serverTime":"{{{serverTime:O}}}","observedAt":"{{{serverTime.AddSeconds(-1):O}}}",
         "ageMs":800,"source":"evrima_rcon","position":{"x":1000,"y":-2000,"heading":90}}
        """;

    private static LocalMovementObservation Local(DateTimeOffset observedAt) =>
        new(observedAt, new UnrealMovementCandidate(new WorldLocation { X = 5, Y = 6 }));

    [Fact]
    public async Task OwnPositionPrefersAFreshGameSampleThenTheServersLivePosition()
    {
        var handler = new FakeHttpHandler().On("GET /api/v1/hud/state", HttpStatusCode.OK, HudState(DateTimeOffset.UtcNow));
        using var backend = new BackendClient(handler);
        backend.Configure("http://127.0.0.1:5055", "device");
        backend.SetAccessToken("token");
        await backend.RefreshSelfPositionAsync();
        var now = DateTimeOffset.UtcNow;

        var local = OwnPositionSource.Choose(Local(now.AddSeconds(-1)), backend.SelfPosition, now, System.Diagnostics.Stopwatch.GetTimestamp());
        Assert.True(local!.FromGame);
        // The packet gives the place; the heading is the server's while its position is fresh.
        Assert.Equal((5d, 90d), (local.Location.X, local.HeadingDegrees));
        Assert.Null(OwnPositionSource.Choose(Local(now), backend.SelfPosition with { Fresh = false }, now, System.Diagnostics.Stopwatch.GetTimestamp())!.HeadingDegrees);

        // A game sample past its 2 s falls back to the server, heading and all.
        var server = OwnPositionSource.Choose(Local(now.AddSeconds(-3)), backend.SelfPosition, now, System.Diagnostics.Stopwatch.GetTimestamp());
        Assert.False(server!.FromGame);
        Assert.Equal((1000d, -2000d, 90d), (server.Location.X, server.Location.Y, server.HeadingDegrees));

        Assert.Null(OwnPositionSource.Choose(null, backend.SelfPosition with { Fresh = false }, now, System.Diagnostics.Stopwatch.GetTimestamp()));
    }

    [Fact]
    public void TeamIsRefreshedEveryTickButAJoinIsRetriedOnlyAfterTheRegionInterval()
    {
        var now = DateTimeOffset.UtcNow;

        Assert.Equal(OverlayTeamPoll.Refresh, OverlayPollSchedule.Team(true, now, now));
        Assert.Equal(OverlayTeamPoll.Join, OverlayPollSchedule.Team(false, null, now));
        Assert.Equal(OverlayTeamPoll.None, OverlayPollSchedule.Team(false, now.AddSeconds(-29), now));
        Assert.Equal(OverlayTeamPoll.Join, OverlayPollSchedule.Team(false, now - MapRegionPolicy.PollInterval, now));
    }

    [Fact]
    public void RegionsAreDueFirstThenEveryPollIntervalAndAfterTheClockGoesBack()
    {
        var now = DateTimeOffset.UtcNow;

        Assert.True(OverlayPollSchedule.RegionsDue(null, now));
        Assert.False(OverlayPollSchedule.RegionsDue(now.AddSeconds(-29), now));
        Assert.True(OverlayPollSchedule.RegionsDue(now - MapRegionPolicy.PollInterval, now));
        Assert.True(OverlayPollSchedule.RegionsDue(now.AddMinutes(5), now));
    }

    [Fact]
    public void ARightClickNearAWaypointRemovesItAndElsewhereAddsOne()
    {
        var waypoints = new List<MapPoint> { new(.2, .2), new(.5, .5) };

        Assert.False(OverlayMapGeometry.ToggleWaypoint(waypoints, new MapPoint(.505, .5), .01));
        Assert.Equal(new[] { new MapPoint(.2, .2) }, waypoints);
        Assert.True(OverlayMapGeometry.ToggleWaypoint(waypoints, new MapPoint(.5, .5), .01));
        Assert.Equal(2, waypoints.Count);
    }

    [Fact]
    public void EnteredCoordinatesAreWorldUnitsOnTheMapAndPingsGoBackToWorldUnits()
    {
        Assert.True(OverlayMapGeometry.TryParseDestination(" -278,000 ", "0", out var point));
        Assert.Equal(new MapPoint(.25, .5), point);
        var world = OverlayMapGeometry.ToWorld(point);
        Assert.Equal(-278000, world.X, 6);
        Assert.Equal(0, world.Y, 6);

        Assert.False(OverlayMapGeometry.TryParseDestination("600000", "0", out _));
        Assert.False(OverlayMapGeometry.TryParseDestination("x", "0", out _));
    }

    [Fact]
    public void TheMinimapCentresThePlayerAtAnyViewportSize()
    {
        var scale = OverlayMapGeometry.ViewScale(2.5, 313, 400);
        var pan = OverlayMapGeometry.CenterPan(new MapPoint(.3, .7), scale, 313, 400);

        // Zoom 2.5 shows 40% of the map across the shorter side, whatever its size.
        Assert.Equal(.4, 313 / scale / OverlayMapGeometry.Surface, 6);
        Assert.Equal(313 / 2d, .3 * OverlayMapGeometry.Surface * scale + pan.X, 6);
        Assert.Equal(400 / 2d, .7 * OverlayMapGeometry.Surface * scale + pan.Y, 6);
    }
}
