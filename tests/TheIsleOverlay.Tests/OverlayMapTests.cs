/*
 * Tests OwnPositionSource.Choose, which picks the player's map position from a local packet sample
 * or from the backend's live HUD position. It also tests OverlayPollSchedule, which decides
 * between a team refresh and a join attempt and whether regions are due. BackendClient talks to a
 * fake HTTP handler that serves canned HUD state.
 */
using System.Net;
using TheIsleOverlay.App;
using TheIsleOverlay.Core;
using TheIsleOverlay.LocalTelemetry;

namespace TheIsleOverlay.Tests;

public sealed class OverlayMapTests
{
    /// <summary>
    /// The server reports the position (1000, -2000) with heading 90, marked fresh and stamped at
    /// the given time.
    /// </summary>
    private static string HudState(DateTimeOffset serverTime) => $$$"""
        {"state":"live","telemetry":{"fresh":true},"serverTime":"{{{serverTime:O}}}","observedAt":"{{{serverTime.AddSeconds(-1):O}}}",
         "ageMs":800,"source":"evrima_rcon","position":{"x":1000,"y":-2000,"heading":90}}
        """;

    private static LocalMovementObservation Local(DateTimeOffset observedAt) =>
        new(observedAt, new UnrealMovementCandidate(new WorldLocation { X = 5, Y = 6 }));

    [Fact]
    public async Task OwnPositionPrefersAFreshGameSampleThenTheServersLivePosition()
    {
        // The server time is now, so the fetched self position counts as fresh.
        var handler = new FakeHttpHandler().On("GET /api/v1/hud/state", HttpStatusCode.OK, HudState(DateTimeOffset.UtcNow));
        using var backend = new BackendClient(handler);
        backend.Configure("http://127.0.0.1:5055", "device");
        backend.SetAccessToken("token");
        await backend.RefreshSelfPositionAsync();
        var now = DateTimeOffset.UtcNow;

        // A local sample 1 s old wins. Its place comes from the packet and its heading from the
        // server.
        var local = OwnPositionSource.Choose(Local(now.AddSeconds(-1)), backend.SelfPosition, now, System.Diagnostics.Stopwatch.GetTimestamp());
        Assert.True(local!.FromGame);
        // The packet gives the place; the heading is the server's while its position is fresh.
        Assert.Equal((5d, 90d), (local.Location.X, local.HeadingDegrees));
        // Once the server position is stale, the local sample is still used, but it has no
        // heading.
        Assert.Null(OwnPositionSource.Choose(Local(now), backend.SelfPosition with { Fresh = false }, now, System.Diagnostics.Stopwatch.GetTimestamp())!.HeadingDegrees);

        // A game sample past its 2 s falls back to the server, heading and all.
        var server = OwnPositionSource.Choose(Local(now.AddSeconds(-3)), backend.SelfPosition, now, System.Diagnostics.Stopwatch.GetTimestamp());
        Assert.False(server!.FromGame);
        Assert.Equal((1000d, -2000d, 90d), (server.Location.X, server.Location.Y, server.HeadingDegrees));

        // With no local sample and a stale server position, there is nothing to show, so the
        // result is null.
        Assert.Null(OwnPositionSource.Choose(null, backend.SelfPosition with { Fresh = false }, now, System.Diagnostics.Stopwatch.GetTimestamp()));
    }

    [Fact]
    public void TeamIsRefreshedEveryTickButAJoinIsRetriedOnlyAfterTheRegionInterval()
    {
        var now = DateTimeOffset.UtcNow;

        // While in a team, the team is refreshed every tick. Without a team, a join is tried at
        // once if none was tried before. A join is not retried 29 s after the last attempt, but it
        // is once exactly PollInterval has passed.
        Assert.Equal(OverlayTeamPoll.Refresh, OverlayPollSchedule.Team(true, now, now));
        Assert.Equal(OverlayTeamPoll.Join, OverlayPollSchedule.Team(false, null, now));
        Assert.Equal(OverlayTeamPoll.None, OverlayPollSchedule.Team(false, now.AddSeconds(-29), now));
        Assert.Equal(OverlayTeamPoll.Join, OverlayPollSchedule.Team(false, now - MapRegionPolicy.PollInterval, now));
        // A clock set back makes the regions due again rather than never.
        Assert.True(OverlayPollSchedule.RegionsDue(now.AddMinutes(5), now));
    }
}
