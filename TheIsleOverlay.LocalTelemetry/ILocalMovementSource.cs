namespace TheIsleOverlay.LocalTelemetry;

/// <summary>
/// A stream of the own creature's movement, and vitals when they were seen, read from the local
/// game client.
/// </summary>
public interface ILocalMovementSource : IAsyncDisposable
{
    IAsyncEnumerable<LocalMovementObservation> WatchAsync(CancellationToken cancellationToken = default);
}
