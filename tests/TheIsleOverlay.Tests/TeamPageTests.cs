/*
 * Exercises the team flow of BackendClient against a FakeHttpHandler, and checks how TeamPageModel
 * turns the results into rows, poll outcomes and error text. Each test builds a signed-in client,
 * registers canned responses by method and path, then asserts on the returned data, the request
 * bodies the handler recorded and the text shown to the player. Some responses are lambdas over
 * local variables, so changing those variables between calls changes what later requests receive.
 */
using System.Net;
using System.Text.RegularExpressions;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class TeamPageTests
{
    private const string Me = """{"displayName":"Me","steamId":"76561198000000001","self":true}""";
    private const string Mate = """{"name":"Mate","steamId":"76561198000000002"}""";

    /// <summary>
    /// Sets a local base URL, a device and an access token before returning, so team calls can be
    /// made straight away.
    /// </summary>
    private static BackendClient Client(FakeHttpHandler handler)
    {
        var client = new BackendClient(handler);
        client.Configure("http://127.0.0.1:5055", "device");
        client.SetAccessToken("token");
        return client;
    }

    [Fact]
    public async Task CreateShowsTheCodeAndARefreshListsTheMembers()
    {
        // The GET lambda below captures this variable, so reassigning it after the create makes
        // the next refresh return two members instead of one.
        var members = Me;
        var handler = new FakeHttpHandler()
            .On("POST /api/v1/hud/team/join", HttpStatusCode.OK, "{}")
            .On("GET /api/v1/hud/team", _ => (HttpStatusCode.OK, $$"""{"leaderSteamId":"76561198000000001","members":[{{members}}]}"""));
        using var client = Client(handler);

        var created = await client.CreateTeamAsync("Me", "secret");
        members = Me + "," + Mate;
        var refreshed = await client.RefreshTeamAsync();

        // The join response is empty JSON, so the code must come from the client itself; the
        // recorded body shows it sent that code with the name and password.
        Assert.Matches(new Regex("^DALRIVIK[0-9]{4}$"), created.Code);
        Assert.Equal($$"""{"code":"{{created.Code}}","name":"Me","password":"secret"}""", handler.Requests[0].Body);
        // The refresh response carries only a leader and members, so the client keeps the code it
        // already holds.
        Assert.Equal(created.Code, refreshed.Code);
        var rows = TeamPageModel.Rows(refreshed);
        Assert.Equal(["Me", "Mate"], rows.Select(row => row.Name));
        // The leader may kick others, never itself.
        Assert.True(rows[0].IsLeader);
        Assert.Equal([false, true], rows.Select(row => row.CanKick));
    }

    [Fact]
    public async Task KickedWhilePollingRaisesTeamKickedOnceAndEndsThePoll()
    {
        // Set by the refresh callback on the second refresh, so the third GET returns a null
        // teamId with kickedFrom.
        var removed = false;
        var handler = new FakeHttpHandler()
            .On("POST /api/v1/hud/team/join", HttpStatusCode.OK, "{}")
            .On("GET /api/v1/hud/team", _ => (HttpStatusCode.OK,
                removed ? """{"teamId":null,"kickedFrom":"dalrivik1234"}""" : $$"""{"teamId":"DALRIVIK1234","members":[{{Me}}]}"""));
        using var client = Client(handler);
        await client.JoinTeamAsync("DALRIVIK1234", "Me", null);
        var kicked = new List<string>();
        client.TeamKicked += kicked.Add;
        var refreshes = 0;
        var failures = new List<Exception>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        // Polls every millisecond with a condition that is always true, so only the removal can
        // end the loop; the ten-second token is just a guard.
        await TeamPageModel.PollAsync(client, () => true, TimeSpan.FromMilliseconds(1),
            _ => { if (++refreshes == 2) removed = true; }, failures.Add, timeout.Token);

        // Shows the poll stopped on its own rather than by timing out.
        Assert.False(timeout.IsCancellationRequested);
        // The event carries the code as joined, in upper case, while the error text below keeps
        // the lower-case kickedFrom.
        Assert.Equal(["DALRIVIK1234"], kicked);
        Assert.Null(client.Team);
        var failure = Assert.IsType<TeamRemovedException>(Assert.Single(failures));
        Assert.Equal("Bạn đã bị đội trưởng kích khỏi đội dalrivik1234.", TeamPageModel.ErrorText(failure));
        // The join and its read, two refreshes, then the one that found the removal.
        Assert.Equal(5, handler.Requests.Count);
    }

    [Fact]
    public async Task ErrorCodesShowTheirLocalisedTexts()
    {
        var handler = new FakeHttpHandler()
            .On("POST /api/v1/hud/team/join", HttpStatusCode.Conflict, """{"error":{"code":"TEAM_FULL","message":"Đội đã đủ người."}}""")
            .On("POST /api/v1/hud/team/kick", HttpStatusCode.Forbidden, """{"message":"Không tìm thấy người chơi","code":"NOT_LEADER"}""");
        using var client = Client(handler);
        var full = await Assert.ThrowsAsync<BackendApiException>(() => client.JoinTeamAsync("DALRIVIK1234", "Me", null));
        // This error puts code and message at the top level, while the join error above nests them
        // under "error", so both shapes must be parsed.
        var notLeader = await Assert.ThrowsAsync<BackendApiException>(() => client.KickTeamMemberAsync("76561198000000002"));

        Assert.Equal("Đội đã đủ người.", TeamPageModel.ErrorText(full));
        // The language is global state, so the finally block restores Vietnamese to keep other
        // tests unaffected.
        LauncherLocalization.SetLanguage("en");
        try
        {
            // TEAM_FULL has its own English text instead of the server's message.
            Assert.Equal("This team already has 16 active members.", TeamPageModel.ErrorText(full));
            // An unlisted code falls back to the server's message, through the phrase table.
            Assert.Equal("Could not find người chơi", TeamPageModel.ErrorText(notLeader));
        }
        finally
        {
            LauncherLocalization.SetLanguage("vi");
        }
    }
}
