using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Microsoft.Win32;

namespace TheIsleOverlay.App;

/// <summary>
/// The one launcher per user session that receives `juraarena://` authorizations, the browser's
/// callback after Steam sign-in. The primary owns a local named pipe; a later copy started by the
/// protocol hands its URL over that pipe and exits.
/// </summary>
internal sealed class AuthBroker : IDisposable
{
    private const string Scheme = "juraarena";
    private const string SchemePrefix = Scheme + "://";
    private const int ForwardTimeoutMilliseconds = 3000;

    private readonly string _pipeName;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop = new();
    private NamedPipeServerStream? _server;
    private Action<string>? _received;
    private string? _pending;

    public AuthBroker() : this(DefaultPipeName())
    {
    }

    internal AuthBroker(string pipeName)
    {
        _pipeName = pipeName;
    }

    /// <summary>
    /// Raised on the pipe's background thread with each authorization URL. One that arrives before
    /// anyone listens (the URL this copy was started with) is kept and handed to the first
    /// subscriber as it subscribes.
    /// </summary>
    public event Action<string>? AuthorizationReceived
    {
        add
        {
            string? pending;
            lock (_gate)
            {
                _received += value;
                pending = _pending;
                _pending = null;
            }
            if (pending is not null) value?.Invoke(pending);
        }
        remove
        {
            lock (_gate) _received -= value;
        }
    }

    /// <summary>
    /// Claims the pipe. False when another launcher already owns it; this copy's authorization,
    /// if any, is then forwarded to that one.
    /// </summary>
    public bool TryBecomePrimary(string? authorizationUri)
    {
        try
        {
            // One instance only: a second CreateNamedPipe with the same name fails while the
            // primary holds it, which is what tells a later copy that it is not the primary.
            _server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            if (!string.IsNullOrWhiteSpace(authorizationUri)) ForwardToPrimary(authorizationUri, _pipeName);
            return false;
        }
        if (!string.IsNullOrWhiteSpace(authorizationUri)) Raise(authorizationUri);
        RegisterProtocol();
        return true;
    }

    /// <summary>Listens for authorizations forwarded by later copies until disposed.</summary>
    public void Start()
    {
        var server = _server ?? throw new InvalidOperationException("TryBecomePrimary must succeed before Start.");
        _ = Task.Run(() => ListenAsync(server, _stop.Token));
    }

    public static bool ForwardToPrimary(string authorizationUri) => ForwardToPrimary(authorizationUri, DefaultPipeName());

    internal static bool ForwardToPrimary(string authorizationUri, string pipeName)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(ForwardTimeoutMilliseconds);
            var message = Encoding.UTF8.GetBytes(authorizationUri.Trim() + "\n");
            client.Write(message, 0, message.Length);
            client.Flush();
            return true;
        }
        catch (Exception failure) when (failure is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The forwarding copy exits either way; with no primary there is nobody to tell.
            return false;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _server?.Dispose();
    }

    private async Task ListenAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
    {
        // The same pipe instance is reused for every client, so the name is never free for
        // another copy to claim while this broker runs.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                using (var reader = new StreamReader(server, Encoding.UTF8, false, 1024, leaveOpen: true))
                {
                    var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                    if (line is not null && line.Trim().StartsWith(SchemePrefix, StringComparison.OrdinalIgnoreCase))
                        Raise(line.Trim());
                }
                server.Disconnect();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (IOException)
            {
                // A client that hung up mid-message; drop it and wait for the next one.
                if (server.IsConnected) server.Disconnect();
            }
        }
    }

    private void Raise(string authorizationUri)
    {
        Action<string>? handlers;
        lock (_gate)
        {
            handlers = _received;
            if (handlers is null)
            {
                _pending = authorizationUri;
                return;
            }
        }
        handlers(authorizationUri);
    }

    /// <summary>
    /// Points `juraarena://` at this executable for the current user, so the browser's callback
    /// starts (or reaches) the launcher without an installer-wide registration.
    /// </summary>
    private static void RegisterProtocol()
    {
        if (!OperatingSystem.IsWindows()) return;
        var executable = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executable)) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            key.SetValue(string.Empty, "URL:" + Scheme + " Protocol");
            key.SetValue("URL Protocol", string.Empty);
            using var command = key.CreateSubKey(@"shell\open\command");
            command.SetValue(string.Empty, "\"" + executable + "\" \"%1\"");
        }
        catch (Exception failure) when (failure is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Only the browser callback is lost; the launcher itself keeps running.
        }
    }

    /// <summary>Per Windows session, like the `Local\` mutexes, so other users' launchers do not collide.</summary>
    private static string DefaultPipeName()
    {
        using var process = Process.GetCurrentProcess();
        return "VNArenaLauncher.AuthBroker." + process.SessionId;
    }
}
