/*
 * Exercises PlatformClient against a FakeHttpHandler that answers routes keyed by method and path
 * and records each request with its body. Each client gets its own key file under a fresh temp
 * folder and a loopback base address, with a bearer token unless one is withheld. The tests cover
 * how tokens are kept or cleared, how loosely shaped JSON is normalised, and the fallbacks for
 * missing fields and routes. Registering a route again replaces its answer, which lets one test
 * move from success to failure.
 */
using System.Net;
using System.Text.Json;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class PlatformClientTests
{
    private static PlatformClient Client(FakeHttpHandler handler, string? token = "token")
    {
        // A new GUID folder for each client keeps key files from different tests apart.
        var client = new PlatformClient(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "key.bin"), handler);
        client.Configure("http://127.0.0.1:5055/", token);
        return client;
    }

    [Fact]
    public async Task ExchangeStoresTheTokenAndUser()
    {
        // The snake_case steam_id and personaName are read into SteamId and DisplayName, and a
        // missing role becomes "user".
        var handler = new FakeHttpHandler().On("POST /api/auth/launcher/exchange", HttpStatusCode.OK,
            """{"accessToken":"abc","user":{"steam_id":"76561198000000001","personaName":"Rex"}}""");
        using var client = Client(handler, null);

        var session = await client.ExchangeCodeAsync("code", "verifier", "device", default);

        Assert.Equal("abc", session.AccessToken);
        Assert.Equal("76561198000000001", session.User.SteamId);
        Assert.Equal("Rex", session.User.DisplayName);
        Assert.Equal("user", session.User.Role);
        Assert.True(client.IsAuthenticated);
        // Only the code and verifier go into the body; the device argument is not part of it.
        Assert.Equal("{\"code\":\"code\",\"verifier\":\"verifier\"}", handler.Requests[0].Body);
        Assert.Null(handler.Requests[0].Request.Headers.Authorization);
    }

    [Fact]
    public async Task ExchangeWithoutATokenKeepsTheSessionUntouched()
    {
        // An OK reply with no token makes the exchange throw, and the token set by Configure stays
        // in place.
        var handler = new FakeHttpHandler().On("POST /api/auth/launcher/exchange", HttpStatusCode.OK, "{}");
        using var client = Client(handler);

        await Assert.ThrowsAsync<PlatformClientException>(() => client.ExchangeCodeAsync("c", "v", "d", default));

        Assert.Equal("token", client.AccessToken);
    }

    [Fact]
    public async Task HeartbeatAsksTheServerAndA401SignsOut()
    {
        // A heartbeat is a bearer-authenticated GET of the profile route.
        var handler = new FakeHttpHandler().On("GET /api/v1/me", HttpStatusCode.OK, "{}");
        using var client = Client(handler);

        Assert.True((await client.SendHeartbeatAsync()).Ok);
        Assert.Equal("Bearer token", handler.Requests[0].Request.Headers.Authorization?.ToString());

        // The same route now answers 401, which both throws and signs the client out.
        handler.On("GET /api/v1/me", HttpStatusCode.Unauthorized, "{}");
        await Assert.ThrowsAsync<PlatformClientException>(() => client.SendHeartbeatAsync());
        Assert.False(client.IsAuthenticated);
    }

    [Fact]
    public async Task MeAndStatusReadTheProfileWalletAndDino()
    {
        var handler = new FakeHttpHandler()
            .On("GET /api/v1/me", HttpStatusCode.OK, """{"coins":"12.6","steamId":"1","displayName":"Me","role":"admin"}""")
            .On("GET /api/v1/me/dino", HttpStatusCode.OK, """{"pollAfterMs":50,"dino":{"species":"Rex","health":50,"maxHealth":200,"stamina":1,"maxStamina":200,"thirst":2,"maxThirst":400}}""");
        using var client = Client(handler);

        var me = await client.GetMeAsync();
        var status = await client.GetStatusAsync();

        // The coin string "12.6" is rounded to the balance "13".
        Assert.Equal("13", me.Wallet.Balance);
        Assert.Equal("admin", status.User.Role);
        // A pollAfterMs of 50 is raised to 1000.
        Assert.Equal(1000, status.PollAfterMs);
        Assert.Equal("dalrivik_api", status.Source);
        // Values become percentages of their maximum: health 50/200 is 25.
        Assert.Equal(25, status.Dino.Health, 3);
        // A computed percent under 1 is not mistaken for a fraction.
        Assert.Equal(0.5, status.Dino.Stamina, 3);
        Assert.Equal(0.5, status.Dino.Thirst, 3);
        // The profile is cached, so the status poll asked only for the dino.
        Assert.Equal(2, handler.Requests.Count);
    }

    [Fact]
    public async Task ConfigFallsBackToTheSiteDocumentOn404()
    {
        // Only the site route is registered here, so the config comes from the site document.
        var handler = new FakeHttpHandler().On("GET /api/v1/site", HttpStatusCode.OK, """{"discordInviteUrl":"https://discord.gg/x"}""");
        using var client = Client(handler);

        var config = await client.GetConfigAsync();

        Assert.Equal("https://discord.gg/x", config.DiscordUrl);
        Assert.False(config.VoiceAvailable);
        Assert.Equal("AUDIO_TRANSPORT_NOT_CONFIGURED", config.VoiceReason);
        // The website URL is the configured base address without its trailing slash.
        Assert.Equal("http://127.0.0.1:5055", config.WebsiteUrl);
    }

    [Fact]
    public async Task UnauthorizedClearsTheTokenUnlessTheSignatureWasRejected()
    {
        // A 403 carrying the signature error code keeps the token, and the exception message comes
        // from error.message.
        var handler = new FakeHttpHandler().On("GET /api/v1/me", HttpStatusCode.Forbidden,
            """{"error":{"code":"SECURITY_SIGNATURE_INVALID","message":"bad signature"}}""");
        using var client = Client(handler);

        var kept = await Assert.ThrowsAsync<PlatformClientException>(() => client.GetMeAsync());
        Assert.Equal("bad signature", kept.Message);
        Assert.True(client.IsAuthenticated);

        // A 401 with a non-JSON body still reports status 401 and clears the token.
        handler.On("GET /api/v1/me", HttpStatusCode.Unauthorized, "<html>no</html>");
        var cleared = await Assert.ThrowsAsync<PlatformClientException>(() => client.GetMeAsync());
        Assert.Equal(401, cleared.StatusCode);
        Assert.False(client.IsAuthenticated);
        // With the token gone, the next profile call fails.
        await Assert.ThrowsAnyAsync<Exception>(() => client.GetMeAsync());
    }

    [Fact]
    public void ChangingTheServerDropsTheTokenAndPlainHttpNeedsLoopback()
    {
        using var client = Client(new FakeHttpHandler());

        // Plain http to a non-loopback host is refused.
        Assert.Throws<InvalidOperationException>(() => client.Configure("http://example.com/"));
        // Switching to another https server drops the token.
        client.Configure("https://other.example/");

        Assert.False(client.IsAuthenticated);
        var login = client.BuildLoginUri(new Uri("juraarena://auth"), "ch&al", "st ate");
        // The state and challenge are percent-escaped and placed after mode=launcher, state first.
        Assert.Equal("https://other.example/api/auth/steam?mode=launcher&state=st%20ate&challenge=ch%26al", login.AbsoluteUri);
    }

    [Fact]
    public void MapRegionsKeepOnlyCompleteRegionsAndZones()
    {
        using var document = JsonDocument.Parse("""
            {"generatedAt":"2026-01-01T10:00:00Z","serverTime":"2026-01-01T10:00:03Z",
             "regions":[{"id":"a","level":"high","minX":0,"minY":0,"maxX":200000,"maxY":200000},{"id":"b","level":"low","minX":0}],
             "zones":[{"id":"z","kind":"patrol","labelVi":"Tuần tra","polygon":[{"x":0.1,"y":0.1},{"x":0.2,"y":0.1},{"x":0.2,"y":0.2}]},{"kind":"salt"}],
             "regionLabels":[{"id":"l","nameVi":"Bắc","nameEn":"North","normalized":{"x":0.5,"y":0.5}}]}
            """);
        // GeneratedAt is rebased on the receive time: serverTime minus generatedAt is 3 s, so it
        // lands 3 s before received.
        var received = new DateTimeOffset(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);

        var regions = PlatformClient.ParseMapRegions(document.RootElement, received);

        Assert.Equal(received.AddSeconds(-3), regions.GeneratedAt);
        // Region "b" lacks its bounds and is dropped.
        Assert.Equal("a", Assert.Single(regions.Regions).Id);
        // The zone with only a kind is dropped, and the kept zone's missing labelEn takes labelVi.
        var zone = Assert.Single(regions.Zones);
        Assert.Equal("Tuần tra", zone.LabelEn);
        Assert.Equal(3, zone.Polygon.Count);
    }

    [Fact]
    public async Task HudStateEnablesVoiceOnlyWhenLiveFreshAndAllowed()
    {
        // A live, fresh state with voice available and no "allowed" field counts as allowed.
        var handler = new FakeHttpHandler().On("GET /api/v1/hud/state", HttpStatusCode.OK,
            """{"state":"live","telemetry":{"fresh":true},"voice":{"available":true}}""");
        using var client = Client(handler);

        Assert.True((await client.GetHudStateAsync()).VoiceAllowed);

        handler.On("GET /api/v1/hud/state", HttpStatusCode.OK, """{"state":"live","telemetry":{"fresh":true},"voice":{"available":true,"allowed":false}}""");
        // An explicit allowed:false turns voice off, even when the state is live and fresh.
        Assert.False((await client.GetHudStateAsync()).VoiceAllowed);
    }
}
