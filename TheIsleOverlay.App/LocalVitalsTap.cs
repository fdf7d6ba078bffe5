using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TheIsleOverlay.Core;
using TheIsleOverlay.LocalTelemetry;

namespace TheIsleOverlay.App;

/// <summary>
/// Transparent <see cref="ILocalMovementSource"/> pass-through that captures the newest
/// <b>precise</b> reader-sourced own-dino vital sample (health/stamina/o2/food/water) as every
/// observation flows through <see cref="LocalVitalsTap.WatchAsync"/>, alongside (not replacing) the
/// server's vitals. Used only by <see cref="HealthHudFeed"/>, which weighs it against them; everything else in
/// the overlay continues to flow through the plain <see cref="ILocalMovementSource.WatchAsync"/>
/// contract unchanged.
/// </summary>
internal readonly record struct LocalVitalsSample(DateTimeOffset ObservedAt, ExactVitals Vitals, ulong NetRefHandle);

internal sealed class LocalVitalsTap : ILocalMovementSource
{
    private readonly ILocalMovementSource _inner;
    /// <summary>
    /// Wraps the struct sample so publishing is one reference write; a multi-field struct cannot be
    /// swapped atomically.
    /// </summary>
    private sealed record Box(LocalVitalsSample Sample);

    // Reference-publish: "newest exact sample wins" is the whole policy, so the publish is an
    // atomic reference swap via Volatile.Write/Read and needs no lock.
    private Box? _latest;

    public LocalVitalsTap(ILocalMovementSource inner)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    /// <summary>Latest precise reader-sourced sample, or null if none has been seen yet.</summary>
    public LocalVitalsSample? Latest => Volatile.Read(ref _latest)?.Sample;

    public async IAsyncEnumerable<LocalMovementObservation> WatchAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var observation in _inner.WatchAsync(cancellationToken).ConfigureAwait(false))
        {
            // Observations lacking DinosaurVitals or its Vitals leave the stored sample untouched.
            if (observation.DinosaurVitals is { Vitals: { } vitals } telemetryVitals)
            {
                var current = Volatile.Read(ref _latest);
                // Equal timestamps still replace, so the later-arriving sample wins a tie; a
                // sample older than the stored one is dropped rather than rolling the reading
                // back.
                if (current is null || telemetryVitals.ObservedAt >= current.Sample.ObservedAt)
                    Volatile.Write(ref _latest, new Box(new LocalVitalsSample(
                        telemetryVitals.ObservedAt, vitals, telemetryVitals.NetRefHandle)));
            }
            // Every observation is yielded unchanged, whether or not it carried vitals.
            yield return observation;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Cleared first so Latest reports null once disposal starts.
        Volatile.Write(ref _latest, null);
        return _inner.DisposeAsync();
    }
}
