/*
 * Drives BackendClient through a FakeHttpHandler that answers by "METHOD path" and records each
 * request, so a test can check both what was sent and how the client's cached Team, World, Boss
 * and self fields change. Client() points it at a loopback http base with a token, so every call
 * carries a bearer header. The tests cover joining, refreshing and kicking in a team, the
 * TeamKicked event, answers that arrive after the token has changed, 401 handling, the
 * loopback-only rule for http, and HUD state parsing.
 */
using System.Net;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class BackendClientTests
{
    /// <summary>
    /// The leader is the member marked self, which the join test reads as IsOwner; both members
    /// send fresh:true, but their sources differ.
    /// </summary>
    private const string TeamBody = """
        {"teamId":"DALRIVIK1234","leaderSteamId":"76561198000000001","serverTime":"2026-01-01T00:00:10Z",
         "members":[{"displayName":"Me","steamId":"76561198000000001","self":true,"x":1,"y":2,"fresh":true,
                     "observedAt":"2026-01-01T00:00:09Z","ageMs":500,"source":"evrima_rcon"},
                    {"name":"Mate","steamId":"76561198000000002","x":3,"y":4,"fresh":true,
                     "observedAt":"2026-01-01T00:00:09Z","ageMs":500,"source":"websocket"}]}
        """;

    private static BackendClient Client(FakeHttpHandler handler)
    {
        var client = new BackendClient(handler);
        client.Configure("http://127.0.0.1:5055", "device");
        client.SetAccessToken("token");
        return client;
    }

    [Fact]
    public async Task JoinReadsTheTeamAndItsLeader()
    {
        var handler = new FakeHttpHandler()
            .On("POST /api/v1/hud/team/join", HttpStatusCode.OK, "{}")
            .On("GET /api/v1/hud/team", HttpStatusCode.OK, TeamBody);
        using var client = Client(handler);

        var team = await client.JoinTeamAsync(" dalrivik1234 ", "name", "secret");

        // Code comes from teamId in the GET answer, so it is upper case although the typed code
        // was lower case.
        Assert.Equal("DALRIVIK1234", team.Code);
        Assert.True(team.IsOwner);
        Assert.Equal(2, team.Members!.Count);
        // Only a fresh sample from an allowed source counts as live.
        Assert.True(team.Members[0].Fresh);
        Assert.False(team.Members[1].Fresh);
        // The code is trimmed; the team name and password go with it.
        Assert.Equal("{\"code\":\"dalrivik1234\",\"name\":\"name\",\"password\":\"secret\"}", handler.Requests[0].Body);
        Assert.Equal("Bearer token", handler.Requests[0].Request.Headers.Authorization!.ToString());
        Assert.Same(team, client.Team);
    }

    [Fact]
    public async Task JoinWhenKickedRaisesTeamKicked()
    {
        // The body has both a top-level message and error.code; the test expects Code from
        // error.code and Message from the top-level message, not the inner one.
        var handler = new FakeHttpHandler().On("POST /api/v1/hud/team/join", HttpStatusCode.Forbidden,
            """{"message":"kicked","error":{"code":"TEAM_KICKED","message":"inner"}}""");
        using var client = Client(handler);
        string? kicked = null;
        client.TeamKicked += code => kicked = code;

        var error = await Assert.ThrowsAsync<BackendApiException>(() => client.JoinTeamAsync("abc", "", null));

        Assert.Equal("TEAM_KICKED", error.Code);
        Assert.Equal("kicked", error.Message);
        // No team answer exists yet, so TeamKicked receives the requested code in upper case,
        // "abc" giving "ABC".
        Assert.Equal("ABC", kicked);
    }

    [Fact]
    public async Task RefreshAfterRemovalClearsTheTeam()
    {
        var removed = false;
        var handler = new FakeHttpHandler()
            .On("POST /api/v1/hud/team/join", HttpStatusCode.OK, "{}")
            .On("GET /api/v1/hud/team", _ => (HttpStatusCode.OK, removed ? """{"teamId":null,"kickedFrom":"dalrivik1234"}""" : TeamBody));
        using var client = Client(handler);
        await client.JoinTeamAsync("DALRIVIK1234", "", null);
        string? kicked = null;
        client.TeamKicked += code => kicked = code;
        removed = true;

        await Assert.ThrowsAsync<TeamRemovedException>(() => client.RefreshTeamAsync());

        Assert.Null(client.Team);
        // The lower-case kickedFrom value reaches the handler in upper case.
        Assert.Equal("DALRIVIK1234", kicked);
    }

    [Fact]
    public async Task KickRereadsTheKnownTeam()
    {
        var handler = new FakeHttpHandler()
            .On("POST /api/v1/hud/team/join", HttpStatusCode.OK, "{}")
            .On("POST /api/v1/hud/team/kick", HttpStatusCode.OK, """{"message":"done"}""")
            .On("GET /api/v1/hud/team", HttpStatusCode.OK, TeamBody);
        using var client = Client(handler);
        await client.JoinTeamAsync("DALRIVIK1234", "", null);

        Assert.Equal("done", await client.KickTeamMemberAsync("76561198000000002"));

        // The requests are the join, the GET after it, the kick, and the GET that rereads the
        // team, so index 2 is the kick body.
        Assert.Equal(4, handler.Requests.Count);
        Assert.Equal("{\"steamId\":\"76561198000000002\"}", handler.Requests[2].Body);
    }

    [Fact]
    public async Task AnAnswerForAnOldSessionIsDropped()
    {
        BackendClient? client = null;
        var handler = new FakeHttpHandler().On("GET /api/v1/hud/state", _ =>
        {
            // The token changes while the request is in flight.
            client!.SetAccessToken("other");
            return (HttpStatusCode.OK, """{"state":"live","telemetry":{"fresh":true},"world":{"darkness":0.5}}""");
        });
        client = Client(handler);

        // The answer contains world data, yet the client throws and leaves World null, because its
        // token changed during the request.
        await Assert.ThrowsAsync<OperationCanceledException>(() => client.RefreshSelfPositionAsync());

        Assert.Null(client.World);
        // client is assigned after the lambda that captures it, so it cannot be a using variable
        // and is disposed here.
        client.Dispose();
    }

    [Fact]
    public async Task UnauthorizedClearsTheTeamButKeepsTheToken()
    {
        var status = HttpStatusCode.OK;
        var handler = new FakeHttpHandler()
            .On("POST /api/v1/hud/team/join", HttpStatusCode.OK, "{}")
            .On("GET /api/v1/hud/team", _ => (status, status == HttpStatusCode.OK ? TeamBody : "{\"code\":\"AUTH_REQUIRED\"}"));
        using var client = Client(handler);
        await client.JoinTeamAsync("DALRIVIK1234", "", null);
        status = HttpStatusCode.Unauthorized;

        var error = await Assert.ThrowsAsync<BackendApiException>(() => client.RefreshTeamAsync());

        Assert.Equal("AUTH_REQUIRED", error.Code);
        Assert.Null(client.Team);
        // The last request still sent the original token: a 401 on the team route clears Team but
        // does not sign the client out.
        Assert.Equal("Bearer token", handler.Requests[^1].Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public void PlainHttpIsOnlyAcceptedForLoopback()
    {
        using var client = new BackendClient(new FakeHttpHandler());
        Assert.Throws<InvalidOperationException>(() => client.Configure("http://example.com", "device"));
        // Plain http to localhost is accepted, with a base path included.
        client.Configure("http://localhost:8080/base", "device");
    }

    [Fact]
    public async Task HudStateFillsWorldBossPrimeAndDinoOnlyWhenLive()
    {
        // The test expects darkness 1.4 to come out as 0.95, healthPercent 0.5 as Health 50, and
        // one of two missions counted as completed.
        var body = """
            {"state":"live","telemetry":{"fresh":true},"serverTime":"2026-01-01T00:00:10Z",
             "observedAt":"2026-01-01T00:00:09Z","ageMs":400,"source":"ue4ss_bridge",
             "position":{"x":10,"y":20,"heading":90},
             "dino":{"species":"BP_Stego_C","healthPercent":0.5,"staminaPercent":80,"foodPercent":40,"thirstPercent":30,"growth":0.75},
             "prime":{"missions":[{"id":"a","titleVi":"A","current":2,"target":3},{"id":"b","titleEn":"B","completed":true}],"required":2},
             "world":{"nightDark":true,"darkness":1.4},
             "boss":{"x":5,"y":6,"species":"Rex","observedAt":"2026-01-01T00:00:09Z"}}
            """;
        var handler = new FakeHttpHandler().On("GET /api/v1/hud/state", HttpStatusCode.OK, body);
        using var client = Client(handler);

        await client.RefreshSelfPositionAsync();

        Assert.True(client.World!.NightDark);
        Assert.Equal(0.95, client.World.Darkness);
        Assert.Equal("Rex", client.Boss!.Species);
        Assert.Equal(1, client.SelfPrime!.Completed);
        Assert.Equal(2, client.SelfPrime.Required);
        Assert.Equal(50, client.SelfDino!.Health, 3);
        Assert.True(client.SelfPosition!.Fresh);

        // Registering the same route again changes its answer for the next refresh.
        handler.On("GET /api/v1/hud/state", HttpStatusCode.OK, body.Replace("\"live\"", "\"offline\""));
        await client.RefreshSelfPositionAsync();

        // A stale answer clears the self fields but still carries world and boss.
        Assert.Null(client.SelfDino);
        Assert.Null(client.SelfPrime);
        Assert.Null(client.SelfPosition);
        Assert.NotNull(client.Boss);

        // Signing out takes world and boss with the rest.
        client.SetAccessToken(null);
        // Signing out also resets both received timestamps to zero.
        Assert.Equal((null, null, 0L, 0L), (client.World, client.Boss, client.WorldReceivedTimestamp, client.BossReceivedTimestamp));
    }
}
