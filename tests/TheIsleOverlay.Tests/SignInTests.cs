/*
 * Covers LauncherSignIn from start to finish. Begin builds the login URI with a state and a
 * challenge, and TryAccept checks the callback against them. CompleteAsync exchanges the code,
 * fetches the profile and saves the session, and Restore loads it again at the next start.
 * RefreshAsync and Rejected separate a refused session from an unreachable server, and
 * SignOutAsync clears local state. Each test instance gets its own temp folder, which Dispose
 * removes, and the store uses pass-through protection.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class SignInTests : IDisposable
{
    private const string Api = "http://127.0.0.1:5055/";
    private const string User = """{"steamId":"76561198000000001","displayName":"Rex","role":"admin","coins":7}""";
    /// <summary>
    /// A GUID-named folder keeps the session and key files of each test apart.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "signin-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    // DPAPI exists only on Windows, so these tests hand the store a pass-through protection.
    private LauncherSessionStore Store() => new(Path.Combine(_dir, "session.bin"), bytes => bytes, bytes => bytes);

    private PlatformClient Client(FakeHttpHandler handler)
    {
        var client = new PlatformClient(Path.Combine(_dir, "key.bin"), handler);
        client.Configure(Api);
        return client;
    }

    private static LauncherAuthToken Session(DateTimeOffset expiresAt) =>
        new("stored", expiresAt, new LauncherUser("1", "Rex", null, null, "user"));

    [Fact]
    public void LoginUriCarriesStateAndTheVerifiersChallenge()
    {
        using var platform = Client(new FakeHttpHandler());
        var signIn = new LauncherSignIn(platform, Store());

        var login = signIn.Begin();
        var query = HttpUtility.ParseQueryString(login.Query);

        Assert.Equal("/api/auth/steam", login.AbsolutePath);
        // The state is escaped again because the query parser decoded it.
        Assert.True(signIn.TryAccept($"juraarena://auth/callback?code=abc&state={Uri.EscapeDataString(query["state"]!)}", out var code, out var verifier, out _));
        Assert.Equal("abc", code);
        // The challenge is the unpadded base64url SHA-256 of the ASCII verifier that TryAccept
        // hands back.
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(challenge, query["challenge"]);
    }

    [Fact]
    public void CallbackWithAnotherStateIsRefused()
    {
        using var platform = Client(new FakeHttpHandler());
        var signIn = new LauncherSignIn(platform, Store());
        var state = HttpUtility.ParseQueryString(signIn.Begin().Query)["state"]!;

        // A forged state is refused with this message, and the pending login survives it.
        Assert.False(signIn.TryAccept("juraarena://auth/callback?code=abc&state=forged", out _, out _, out var error));
        Assert.Equal("Steam login state không hợp lệ", error);
        // The login still waits for its own callback, which is then used up.
        var callback = "juraarena://auth/callback?code=abc&state=" + Uri.EscapeDataString(state);
        Assert.True(signIn.TryAccept(callback, out _, out _, out _));
        // A second use of the same callback fails because the state is spent.
        Assert.False(signIn.TryAccept(callback, out _, out _, out _));
    }

    [Fact]
    public async Task ExchangedSessionIsStoredAndRestoredAtTheNextStart()
    {
        var handler = new FakeHttpHandler()
            .On("POST /api/auth/launcher/exchange", HttpStatusCode.OK, """{"token":"tok","user":{"steamId":"76561198000000001"}}""")
            .On("GET /api/v1/me", HttpStatusCode.OK, User);
        using (var platform = Client(handler))
        {
            var (session, me) = await new LauncherSignIn(platform, Store()).CompleteAsync("abc", "verifier", "device", default);
            Assert.Equal("Rex", session.User.DisplayName);
            Assert.Equal("7", me.Wallet.Balance);
        }

        // A new client that shares the key file and store stands for the next start of the
        // launcher.
        using var restarted = new PlatformClient(Path.Combine(_dir, "key.bin"), handler);
        var restored = new LauncherSignIn(restarted, Store()).Restore(Api);

        Assert.Equal("tok", restored?.AccessToken);
        // The role "admin" comes from the saved profile, not from the exchange reply.
        Assert.Equal("admin", restored?.User.Role);
        Assert.Equal("tok", restarted.AccessToken);
    }

    [Fact]
    public void ExpiredSessionIsNotRestored()
    {
        var store = Store();
        // A session that expired a minute ago is neither restored nor applied to the client.
        store.Save(Session(DateTimeOffset.UtcNow.AddMinutes(-1)));
        using var platform = Client(new FakeHttpHandler());

        Assert.Null(new LauncherSignIn(platform, store).Restore(Api));
        Assert.False(platform.IsAuthenticated);
    }

    [Fact]
    public async Task RejectedSessionSignsOutButAnUnreachableServerKeepsIt()
    {
        var store = Store();
        store.Save(Session(DateTimeOffset.UtcNow.AddDays(1)));
        var handler = new FakeHttpHandler().On("GET /api/v1/me", HttpStatusCode.BadGateway, "");
        using var platform = Client(handler);
        var signIn = new LauncherSignIn(platform, store);
        var session = signIn.Restore(Api)!;

        // A 502 counts as unreachable: it is not a rejection, and the saved session stays.
        var down = await Assert.ThrowsAsync<PlatformClientException>(() => signIn.RefreshAsync(session, default));
        Assert.False(signIn.Rejected(down));
        Assert.NotNull(store.Load());

        // A 401 with AUTH_REQUIRED is a rejection, which deletes the saved session and signs the
        // client out.
        handler.On("GET /api/v1/me", HttpStatusCode.Unauthorized, """{"error":{"code":"AUTH_REQUIRED"}}""");
        var refused = await Assert.ThrowsAsync<PlatformClientException>(() => signIn.RefreshAsync(session, default));
        Assert.True(signIn.Rejected(refused));
        Assert.Null(store.Load());
        Assert.False(platform.IsAuthenticated);
    }

    [Fact]
    public async Task LogoutClearsEvenWhenTheServerFails()
    {
        var store = Store();
        store.Save(Session(DateTimeOffset.UtcNow.AddDays(1)));
        // The logout route throws, yet SignOutAsync still completes.
        var handler = new FakeHttpHandler().On("POST /api/auth/logout", _ => throw new HttpRequestException("down"));
        using var platform = Client(handler);
        var signIn = new LauncherSignIn(platform, store);
        signIn.Restore(Api);

        await signIn.SignOutAsync();

        // The logout request carried the restored token before local state was cleared.
        Assert.Equal("Bearer stored", handler.Requests.Single().Request.Headers.Authorization?.ToString());
        Assert.False(platform.IsAuthenticated);
        Assert.Null(store.Load());
    }
}
