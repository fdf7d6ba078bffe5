/*
 * Tests the local telemetry pieces using in-memory inputs and throwaway files. The pieces are a
 * vitals tap that wraps a movement source, the Iris session registry that links object handles to
 * their actors, and two JSON caches that store per-session endpoints and remote entity lists.
 * ListSource replays fixed observations asynchronously and records its own disposal, which lets
 * the tests check that the tap owns its inner source. Each cache test gets a fresh temporary path.
 * A second cache instance opened on the same path proves that the data lives on disk rather than
 * only in memory.
 */
using TheIsleOverlay.App;
using TheIsleOverlay.Core;
using TheIsleOverlay.LocalTelemetry;

namespace TheIsleOverlay.Tests;

public sealed class LocalTelemetryTests
{
    /// <summary>
    /// A fixed UTC instant keeps observation times and cache ages the same on every run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each call gives a new, not-yet-created folder, so the caches have to create it on their
    /// first write.
    /// </summary>
    private static string TempFile() => Path.Combine(Path.GetTempPath(), "isle-tests", Guid.NewGuid().ToString("N"), "cache.json");

    private sealed class ListSource(params LocalMovementObservation[] items) : ILocalMovementSource
    {
        public bool Disposed { get; private set; }

        public async IAsyncEnumerable<LocalMovementObservation> WatchAsync(CancellationToken cancellationToken = default)
        {
            foreach (var item in items)
            {
                // Task.Yield makes every item arrive after a real await, so the tap is driven as a
                // truly asynchronous stream and not as a synchronous iterator.
                await Task.Yield();
                yield return item;
            }
        }

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Every observation sits at Now plus the given seconds, at location (1, 2). With vitals it
    /// also carries a vitals sample stamped at the same time with handle 7; with null it carries no
    /// vitals at all.
    /// </summary>
    private static LocalMovementObservation Observation(int second, ExactVitals? vitals) => new(
        Now.AddSeconds(second),
        new UnrealMovementCandidate(new WorldLocation { X = 1, Y = 2 }),
        DinosaurVitals: vitals is null ? null : new LocalDinosaurVitalsObservation(Now.AddSeconds(second), vitals, 7));

    [Fact]
    public async Task VitalsTapKeepsTheNewestSampleAndPassesEverythingOn()
    {
        var newest = new ExactVitals { Health = 5 };
        // The samples are out of time order on purpose: second 2 comes before second 1, and the
        // last one has no vitals. "Latest" must therefore mean the newest timestamp, not the last
        // item seen.
        var source = new ListSource(Observation(2, newest), Observation(1, new ExactVitals { Health = 9 }), Observation(3, null));
        var tap = new LocalVitalsTap(source);

        var seen = 0;
        await foreach (var _ in tap.WatchAsync()) seen++;

        Assert.Equal(3, seen);
        // The health 5 sample from second 2 wins over the health 9 sample from second 1, even
        // though the second-1 sample arrived later.
        Assert.Same(newest, tap.Latest!.Value.Vitals);
        Assert.Equal(7ul, tap.Latest.Value.NetRefHandle);
        // Disposing the tap both clears Latest and disposes the wrapped source.
        await tap.DisposeAsync();
        Assert.Null(tap.Latest);
        Assert.True(source.Disposed);
    }

    [Fact]
    public void IrisRegistryResolvesTokensAndMovementComponents()
    {
        var registry = new UnrealIrisSessionRegistry();
        // There are two token exports, one with a movement path and one whose name is only
        // whitespace. There are also two references: handle 200 tied to 100 through token 9, and a
        // reference from 100 to itself.
        var labels = registry.Apply(new UnrealIrisPacket(
            [new UnrealIrisNetTokenExport(9, 0, "/Game/Dino/CharMoveComp.CharacterMovement", [], null),
             new UnrealIrisNetTokenExport(10, 0, "  ", [], 100)],
            [new UnrealIrisObjectReference(100, 200, 9, null, null, false),
             new UnrealIrisObjectReference(100, 100, null, "Self", null, false)]));

        // Exactly one label mentions Movement: it is keyed by handle 100 and carries token 9's
        // path.
        Assert.Equal((100ul, "/Game/Dino/CharMoveComp.CharacterMovement"), Assert.Single(labels, l => l.Text.Contains("Movement")));
        Assert.Equal(100ul, registry.ResolveActorHandle(200));
        // Only the 100–200 link counts; the reference from 100 to itself adds no relationship.
        Assert.Equal(1, registry.KnownRelationshipCount);
        registry.Remove(100);
        // Once 100 is removed, handle 200 has no actor left and resolves to itself.
        Assert.Equal(200ul, registry.ResolveActorHandle(200));
    }

    [Fact]
    public void IrisRegistryFollowsAChainToItsActor()
    {
        var registry = new UnrealIrisSessionRegistry();
        // Links applied in separate packets still chain: 3 points to 2 and 2 points to 1, so
        // resolving 3 walks two steps and ends at 1.
        registry.Apply(new UnrealIrisPacket(null,
            [new UnrealIrisObjectReference(1, 2, null, "A.MovementComponent", null, false)]));
        registry.Apply(new UnrealIrisPacket(null,
            [new UnrealIrisObjectReference(2, 3, null, "B.MovementComponent", null, false)]));

        Assert.Equal(1ul, registry.ResolveActorHandle(3));
        registry.Reset();
        Assert.False(registry.HasMetadata);
    }

    [Fact]
    public void EndpointCacheRestoresOnlyTheSameSessionAndValidEndpoints()
    {
        var path = TempFile();
        var cache = new LocalGameEndpointCache(path);

        // The second entry uses a host name rather than an address. Below it is never restored,
        // while session-1 survives in the same file.
        cache.Remember("session-1", "127.0.0.1:7777");
        cache.Remember("session-2", "localhost:7777");

        // A new instance reads session-1 back from disk.
        Assert.True(new LocalGameEndpointCache(path).TryRestore("session-1", out var endpoint));
        Assert.Equal("127.0.0.1:7777", endpoint);
        Assert.False(cache.TryRestore("session-2", out _));
        // Once the file holds corrupt text, restore fails and sets the out value to an empty
        // string rather than null.
        File.WriteAllText(path, "not json");
        Assert.False(cache.TryRestore("session-1", out endpoint));
        Assert.Equal(string.Empty, endpoint);
    }

    [Fact]
    public void RemoteEntityCacheKeepsOnlyConfirmedRecentSpecies()
    {
        var path = TempFile();
        var cache = new RemoteEntitySessionCache(path);
        // Only the first entry survives Remember. The others test the filter's edges with a set
        // flag, an "unknown" name, other counts, and a sample six seconds older than Now.
        VerifiedRemoteEntityTelemetry[] entities =
        [
            new("Stegosaurus", false, 3, Now.AddSeconds(-1)),
            new("Rex", true, 9, Now),
            new("unknown", false, 9, Now),
            new("Rex", false, 2, Now),
            new("Rex", false, 5, Now.AddSeconds(-6)),
        ];

        cache.Remember("game", "127.0.0.1:7777", entities, Now);

        // Restoring 60 s after saving works, but restoring at 121 s fails, so the saved list
        // expires somewhere between those two ages.
        Assert.True(new RemoteEntitySessionCache(path).TryRestore("game", "127.0.0.1:7777", Now.AddSeconds(60), out var restored));
        Assert.Equal(entities[0], Assert.Single(restored));
        Assert.False(cache.TryRestore("game", "127.0.0.1:7777", Now.AddSeconds(121), out _));
        // A different game id restores nothing, and the out list comes back empty rather than
        // null.
        Assert.False(cache.TryRestore("other", "127.0.0.1:7777", Now, out restored));
        Assert.Empty(restored);
    }
}
