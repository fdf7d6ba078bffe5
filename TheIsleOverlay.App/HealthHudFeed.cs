using System.Diagnostics;

namespace TheIsleOverlay.App;

/// <summary>
/// What the vitals HUD shows on one tick, from the newest local vitals and the server's own dino
/// as BackendClient last received it: a reading HealthHudVitalsPolicy selected, else the server
/// sample held but faded while HealthHudDataPolicy still lets it be held, else the waiting state.
/// </summary>
internal sealed class HealthHudFeed
{
    internal enum Kind
    {
        Reading,
        Held,
        Waiting,
    }

    internal readonly record struct Decision(Kind Kind, HealthHudReading? Reading = null, LauncherDino? Held = null);

    // One policy for the whole overlay run: its validation and distrust state spans the ticks.
    private readonly HealthHudVitalsPolicy _vitals = new();

    /// <param name="receivedTimestamp">
    /// BackendClient.SelfDinoReceivedTimestamp, a Stopwatch timestamp; 0 means no sample.
    /// </param>
    internal Decision Next(LocalVitalsSample? local, LauncherDino? server, long receivedTimestamp, long nowTimestamp, DateTimeOffset now)
    {
        TimeSpan? receiptAge = server is not null && receivedTimestamp != 0
            ? Stopwatch.GetElapsedTime(receivedTimestamp, nowTimestamp)
            : null;
        var fresh = receiptAge is { } age && HealthHudDataPolicy.HasFreshOnlineDino(server!, age);
        if (_vitals.Select(local, server, fresh, now) is { } reading)
            return new Decision(Kind.Reading, reading);
        // No fresh source, but a sample young enough to hold stays up, faded, rather than
        // flickering to the waiting state between polls.
        if (receiptAge is { } holdAge && HealthHudDataPolicy.CanHoldOnlineDino(server!, holdAge))
            return new Decision(Kind.Held, Held: server);
        return new Decision(Kind.Waiting);
    }
}
