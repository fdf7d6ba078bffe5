/*
 * Tests CombatRealtimeClient: TryParse turns one text frame into either a kill-feed message or a
 * damage value, and ReconnectDelay sets the back-off. A local HttpListener then checks that the
 * client connects with a bearer header and ?proto=2, raises DamageReceived, and makes no further
 * attempt after a 401.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using TheIsleOverlay.App;

namespace TheIsleOverlay.Tests;

public sealed class CombatRealtimeTests
{
    [Fact]
    public void TryParseKillGivesTheKillFeedMessage()
    {
        // The attacker species is expected exactly as sent, with its BP_ prefix and _C suffix.
        var parsed = CombatRealtimeClient.TryParse(
            """{"type":"kill","id":"k-7","at":"2025-03-01T10:20:30Z","attacker":{"name":"RexHunter","species":"BP_Tyrannosaurus_C"},"victim":{"name":"TrikeGuard","species":"Triceratops"}}""",
            out var kill, out var damage);

        Assert.True(parsed);
        Assert.Null(damage);
        Assert.Equal(
            new KillFeedRealtimeMessage("k-7", new DateTimeOffset(2025, 3, 1, 10, 20, 30, TimeSpan.Zero),
                new CombatRealtimeIdentity("RexHunter", "BP_Tyrannosaurus_C"), new CombatRealtimeIdentity("TrikeGuard", "Triceratops")),
            kill);
    }

    [Fact]
    public void TryParseDamageGivesItsValue()
    {
        Assert.True(CombatRealtimeClient.TryParse("""{"type":"damage","value":123.5}""", out var kill, out var damage));
        Assert.Null(kill);
        Assert.Equal(123.5, damage);
    }

    /// <summary>
    /// Rejected in turn: an unknown type, a value given as a string, an unreadable time, a kill
    /// without a victim, a top-level array, and truncated JSON; each leaves both outputs null.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"heal","value":5}""")]
    [InlineData("""{"type":"damage","value":"12"}""")]
    [InlineData("""{"type":"kill","id":"k","at":"yesterday","attacker":{"name":"a","species":"b"},"victim":{"name":"c","species":"d"}}""")]
    [InlineData("""{"type":"kill","id":"k","at":"2025-03-01T10:20:30Z","attacker":{"name":"a","species":"b"}}""")]
    [InlineData("""[{"type":"damage","value":1}]""")]
    [InlineData("""{"type":"damage",""")]
    public void TryParseSkipsUnknownAndMalformedMessages(string text)
    {
        Assert.False(CombatRealtimeClient.TryParse(text, out var kill, out var damage));
        Assert.Null(kill);
        Assert.Null(damage);
    }

    [Fact]
    public void ReconnectDelayDoublesUpToThirtySeconds()
    {
        // The delay doubles from one second: attempt 3 gives 8 s, attempt 5 would give 32 s and is
        // held at 30 s, and attempt 1000 must also stay at 30 s.
        Assert.Equal(TimeSpan.FromSeconds(1), CombatRealtimeClient.ReconnectDelay(0));
        Assert.Equal(TimeSpan.FromSeconds(8), CombatRealtimeClient.ReconnectDelay(3));
        Assert.Equal(TimeSpan.FromSeconds(30), CombatRealtimeClient.ReconnectDelay(5));
        Assert.Equal(TimeSpan.FromSeconds(30), CombatRealtimeClient.ReconnectDelay(1000));
    }

    [Fact]
    public async Task ClientSendsTheTokenAsBearerHeaderAndRaisesServerMessages()
    {
        var port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        string? authorization = null, query = null;
        _ = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            authorization = context.Request.Headers["Authorization"];
            query = context.Request.Url!.Query;
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            // The non-JSON frame comes first, so the client must skip it and still raise the
            // damage frame after it.
            foreach (var text in new[] { "not json", """{"type":"damage","value":42}""" })
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            // Keeps the socket open, so the client does not see a close while it reads.
            await Task.Delay(TimeSpan.FromSeconds(10));
        });
        // Each client gets a key path in a new temp folder, so no stored key from another test is
        // reused.
        var platform = new PlatformClient(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "key.bin"));
        platform.Configure($"http://127.0.0.1:{port}/", "session-token");
        using var client = new CombatRealtimeClient(platform);
        var received = new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.DamageReceived += value => received.TrySetResult(value);

        client.Start();

        Assert.Equal(42, await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("Bearer session-token", authorization);
        // The token goes in the header; the query carries only the protocol version.
        Assert.Equal("?proto=2", query);
    }

    [Fact]
    public async Task ClientGivesUpWhenTheServerRefusesTheSession()
    {
        var port = FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var attempts = 0;
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                Interlocked.Increment(ref attempts);
                context.Response.StatusCode = 401;
                context.Response.Close();
            }
        });
        var platform = new PlatformClient(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "key.bin"));
        platform.Configure($"http://127.0.0.1:{port}/", "revoked-token");
        using var client = new CombatRealtimeClient(platform);

        client.Start();
        // Past the first one-second back-off, so a retry would have arrived.
        await Task.Delay(TimeSpan.FromSeconds(1.6));

        // A single attempt: a 401 ends the client's retries instead of starting the back-off.
        Assert.Equal(1, Volatile.Read(ref attempts));
    }

    /// <summary>
    /// Binding port 0 lets the system choose a free port, which is read and released for
    /// HttpListener to take.
    /// </summary>
    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
