using System.IO;
using System.IO.Pipes;
using System.Text;

namespace TheIsleOverlay.App;

/// <summary>
/// The launcher's one-way line to its running overlay: a current-user named pipe per Windows
/// session on which the overlay listens for single-line commands. "settings" tells it to re-read
/// the settings store after the HUD toggles changed; "edit" puts it into its layout edit mode.
/// </summary>
internal sealed class OverlayCommandChannel : IDisposable
{
    internal const string ReloadSettings = "settings";
    internal const string EnterEditMode = "edit";
    private const int SendTimeoutMilliseconds = 1000;

    private readonly string _pipeName = DefaultPipeName();
    private readonly CancellationTokenSource _stop = new();

    /// <summary>Overlay side: raises each received command on a background thread.</summary>
    public void Listen(Action<string> received) => _ = Task.Run(() => ListenAsync(received, _stop.Token));

    /// <summary>Launcher side: false when no overlay is listening.</summary>
    public static bool Send(string command)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", DefaultPipeName(), PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(SendTimeoutMilliseconds);
            var message = Encoding.UTF8.GetBytes(command + "\n");
            client.Write(message, 0, message.Length);
            client.Flush();
            return true;
        }
        catch (Exception failure) when (failure is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Dispose() => _stop.Cancel();

    private async Task ListenAsync(Action<string> received, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                using var reader = new StreamReader(server, Encoding.UTF8);
                var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (line?.Trim() is ReloadSettings or EnterEditMode) received(line.Trim());
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A sender that hung up mid-message; wait for the next one.
            }
        }
    }

    private static string DefaultPipeName()
    {
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        return "VNArenaLauncher.Overlay." + process.SessionId;
    }
}
