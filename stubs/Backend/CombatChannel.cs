// Part of the stand-in for the project's API server (see Program.cs).
using System.Net.WebSockets;
using System.Text;

namespace TheIsleOverlay.StubBackend;

/// <summary>
/// The open combat sockets (api/v1/launcher/combat/ws) of each player. What the game server would
/// push comes in through POST /stub/combat/{steamId} and goes out unchanged as one text message.
/// </summary>
internal sealed class CombatChannel
{
    private readonly object _gate = new();
    private readonly Dictionary<string, List<WebSocket>> _sockets = new();
    // A socket takes one send or close at a time; a stand-in's traffic fits through one gate.
    private readonly SemaphoreSlim _sending = new(1, 1);

    /// <summary>Keeps the socket listed until the client closes it or the connection drops.</summary>
    internal async Task Hold(string steamId, WebSocket socket, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (!_sockets.TryGetValue(steamId, out var sockets)) _sockets[steamId] = sockets = new();
            sockets.Add(socket);
        }
        try
        {
            // The overlay sends nothing that means anything; reading only notices its close.
            var buffer = new byte[1024];
            while ((await socket.ReceiveAsync(buffer, cancellationToken)).MessageType != WebSocketMessageType.Close)
            {
            }
            if (socket.State == WebSocketState.CloseReceived)
            {
                await Use(socket, () => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None));
            }
        }
        catch (Exception dropped) when (dropped is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            lock (_gate)
            {
                _sockets[steamId].Remove(socket);
            }
        }
    }

    /// <summary>The number of sockets the message went out on.</summary>
    internal async Task<int> Send(string steamId, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var sent = 0;
        foreach (var socket in Open(steamId))
        {
            if (await Use(socket, () => socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None))) sent++;
        }
        return sent;
    }

    /// <summary>On sign-out; the client's reply to the close then ends its Hold.</summary>
    internal async Task Close(string steamId)
    {
        foreach (var socket in Open(steamId))
        {
            await Use(socket, () => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Signed out", CancellationToken.None));
        }
    }

    private WebSocket[] Open(string steamId)
    {
        lock (_gate)
        {
            return _sockets.TryGetValue(steamId, out var sockets) ? sockets.ToArray() : [];
        }
    }

    /// <summary>False when the socket was no longer open or dropped meanwhile.</summary>
    private async Task<bool> Use(WebSocket socket, Func<Task> action)
    {
        await _sending.WaitAsync();
        try
        {
            if (socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived)) return false;
            await action();
            return true;
        }
        catch (WebSocketException)
        {
            return false;
        }
        finally
        {
            _sending.Release();
        }
    }
}
