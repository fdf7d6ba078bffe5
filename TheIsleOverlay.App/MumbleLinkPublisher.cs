/*
 * Writes a fixed-size frame into a shared memory map, named "MumbleLink" by default, every 20 ms
 * from a timer. It also writes at once on identity changes, position jumps, disconnects and
 * disposal. Callers push positions through Publish, and MumblePositionContinuity keeps the latest
 * location. After a jump of more than 12,500 cm, it holds back real output for 750 ms. Every state
 * change and frame write runs under _gate, so timer writes and caller calls never interleave. When
 * no fresh real position may be sent, a per-identity location far from normal coordinates is
 * written instead.
 */
using System;
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TheIsleOverlay.Core;
using TheIsleOverlay.LocalTelemetry;

namespace TheIsleOverlay.App;

public sealed class MumbleLinkPublisher : IDisposable
{
    /// <summary>
    /// True only while not disposed and the stored position passes every check in
    /// CanPublishRealPosition at the moment of reading.
    /// </summary>
    public bool HasLivePosition
    {
        get
        {
            lock (_gate)
            {
                return !_disposed && CanPublishRealPosition(DateTimeOffset.UtcNow);
            }
        }
    }

    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    private readonly Timer _timer;
    /// <summary>
    /// MumbleLinkFrame.Size bytes matches the mapped view size; the whole buffer is copied into the map on every
    /// write.
    /// </summary>
    private readonly byte[] _frame = new byte[MumbleLinkFrame.Size];
    private readonly object _gate = new();
    private readonly MumblePositionContinuity _continuity = new();
    /// <summary>
    /// A position counts as live for at most 3 seconds after the last Publish; the timer keeps
    /// rewriting it until then.
    /// </summary>
    internal static readonly TimeSpan LivePositionFreshness = TimeSpan.FromSeconds(3);
    private double _mapHeadingDegrees;
    private string _identity;
    private string _contextKey;
    private DateTimeOffset _lastPositionAt;
    private uint _tick;
    private bool _disposed;

    public MumbleLinkPublisher(string identity, string contextKey)
        : this(identity, contextKey, "MumbleLink")
    {
    }

    internal MumbleLinkPublisher(string identity, string contextKey, string mapName)
    {
        _identity = NormalizeIdentity(identity);
        _contextKey = NormalizeContextKey(contextKey);
        _map = MemoryMappedFile.CreateOrOpen(
            mapName,
            MumbleLinkFrame.Size,
            MemoryMappedFileAccess.ReadWrite);
        _view = _map.CreateViewAccessor(
            0,
            MumbleLinkFrame.Size,
            MemoryMappedFileAccess.Write);
        // A zero due time schedules the first frame write immediately, so it can run before the
        // constructor returns; every field it reads is already assigned.
        _timer = new Timer(
            WriteCurrentFrame,
            null,
            TimeSpan.Zero,
            TimeSpan.FromMilliseconds(20));
    }

    public void Configure(string identity, string contextKey)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        string normalizedIdentity = NormalizeIdentity(identity);
        string normalizedContext = NormalizeContextKey(contextKey);
        lock (_gate)
        {
            // If identity and context are unchanged after normalization, the call returns without
            // clearing continuity, so the current position is kept.
            if (string.Equals(_identity, normalizedIdentity, StringComparison.Ordinal)
                && string.Equals(_contextKey, normalizedContext, StringComparison.Ordinal))
            {
                return;
            }

            _identity = normalizedIdentity;
            _contextKey = normalizedContext;
            // Clearing the timestamp and continuity sends the quarantine location until a new
            // Publish arrives.
            _lastPositionAt = default;
            _continuity.Disconnect();
            WriteCurrentFrameLocked();
        }
    }

    public void Publish(WorldLocation location, double mapHeadingDegrees)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Non-finite coordinates or heading count as a lost position rather than being written; a
        // null Z is accepted.
        if (!double.IsFinite(location.X)
            || !double.IsFinite(location.Y)
            || location.Z is { } altitude && !double.IsFinite(altitude)
            || !double.IsFinite(mapHeadingDegrees))
        {
            PublishUnavailable();
            return;
        }

        lock (_gate)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            bool reset = _continuity.Accept(location, now);
            _mapHeadingDegrees = mapHeadingDegrees;
            _lastPositionAt = now;
            // After a jump, CanPublish stays false for the reset window, so this immediate write
            // puts the quarantine location in the map without waiting for the next timer tick.
            if (reset)
            {
                WriteCurrentFrameLocked();
            }
        }
    }

    public void PublishUnavailable()
    {
        lock (_gate)
        {
            _lastPositionAt = default;
            _continuity.Disconnect();
            // State is cleared even after disposal, but the write is skipped because the view has
            // been released.
            if (_disposed)
            {
                return;
            }
            WriteCurrentFrameLocked();
        }
    }

    private void WriteCurrentFrame(object state)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            WriteCurrentFrameLocked();
        }
    }

    private void WriteCurrentFrameLocked()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // A real position is written only when every freshness and identity check passes and a
        // location is held.
        if (CanPublishRealPosition(now)
            && _continuity.Location is { } location)
        {
            MumbleLinkFrame.Write(
                _frame,
                NextTick(),
                location,
                _mapHeadingDegrees,
                _identity,
                _contextKey);
        }
        else if (!string.IsNullOrWhiteSpace(_contextKey))
        {
            MumbleLinkFrame.Write(
                _frame,
                NextTick(),
                _continuity.QuarantineLocation(_identity),
                _mapHeadingDegrees,
                _identity,
                _contextKey);
        }
        else
        {
            MumbleLinkFrame.WriteDisconnected(_frame, NextTick());
        }

        _view.WriteArray(0, _frame, 0, _frame.Length);
    }

    /// <summary>
    /// Wraps from uint.MaxValue to 0 and then on to 1, so a frame never carries tick 0.
    /// </summary>
    private uint NextTick()
    {
        _tick++;
        if (_tick == 0)
        {
            _tick++;
        }
        return _tick;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // The final frame is written before _disposed is set, because WriteCurrentFrameLocked
            // still needs the open view.
            _lastPositionAt = default;
            _continuity.Disconnect();
            WriteCurrentFrameLocked();
            _disposed = true;
        }
        // These are released outside the lock; a timer callback already waiting on _gate sees
        // _disposed and returns without writing.
        _timer.Dispose();
        _view.Dispose();
        _map.Dispose();
    }

    private bool CanPublishRealPosition(DateTimeOffset now)
    {
        // The check now >= _lastPositionAt rejects timestamps from a clock that has moved
        // backwards.
        return _continuity.CanPublish(now)
            && _lastPositionAt != default
            && now >= _lastPositionAt
            && now - _lastPositionAt <= LivePositionFreshness
            && !string.IsNullOrWhiteSpace(_identity)
            && !string.IsNullOrWhiteSpace(_contextKey);
    }

    internal static string PlatformContextKey(string apiBaseUrl)
    {
        if (Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out Uri? uri)
            && !string.IsNullOrWhiteSpace(uri.Host))
        {
            return "platform:" + uri.IdnHost.ToLowerInvariant();
        }

        return "platform:" + apiBaseUrl.Trim().TrimEnd('/').ToLowerInvariant();
    }

    private static string NormalizeIdentity(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }

    private static string NormalizeContextKey(string? value)
    {
        // Context keys are lowercased but identities are not; a blank key falls back to a fixed
        // default.
        string normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return string.IsNullOrWhiteSpace(normalized)
            ? "platform:arena.example"
            : normalized;
    }
}

internal sealed class MumblePositionContinuity
{
    internal static readonly TimeSpan ResetDuration = TimeSpan.FromMilliseconds(750);
    internal const double DiscontinuityDistanceCentimetres = 12_500d;

    private readonly string _instanceSeed = Guid.NewGuid().ToString("N");
    private DateTimeOffset _suppressedUntil;

    public WorldLocation? Location { get; private set; }

    public bool Accept(WorldLocation location, DateTimeOffset now)
    {
        WorldLocation? previous = Location;
        // The first location after construction or Disconnect never counts as a jump because there
        // is nothing to compare it with.
        bool reset = previous is not null && Distance(previous, location) > DiscontinuityDistanceCentimetres;
        Location = location;
        if (reset)
        {
            _suppressedUntil = now.Add(ResetDuration);
        }

        return reset;
    }

    public bool CanPublish(DateTimeOffset now)
    {
        return Location is not null && now >= _suppressedUntil;
    }

    public WorldLocation QuarantineLocation(string? identity)
    {
        // A blank identity uses a random GUID created for this instance, so its location is stable
        // only for the life of this object.
        string seed = string.IsNullOrWhiteSpace(identity)
            ? "anonymous:" + _instanceSeed
            : identity.Trim();
        byte[] digest = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        ushort x = BinaryPrimitives.ReadUInt16LittleEndian(digest.AsSpan(0, 2));
        ushort y = BinaryPrimitives.ReadUInt16LittleEndian(digest.AsSpan(2, 2));
        ushort z = BinaryPrimitives.ReadUInt16LittleEndian(digest.AsSpan(4, 2));
        // Digest words x=0, y=0, z=0 give (1e9, -1e9, 0). With x=65535, X is 1e9+65535e6. Z is a
        // multiple of 50,000 from 0 to 9,950,000.
        return new WorldLocation
        {
            X = 1_000_000_000d + (x * 1_000_000d),
            Y = -1_000_000_000d - (y * 1_000_000d),
            Z = (z % 200) * 50_000d
        };
    }

    public void Disconnect()
    {
        Location = null;
        _suppressedUntil = default;
    }

    private static double Distance(WorldLocation left, WorldLocation right)
    {
        double dx = right.X - left.X;
        double dy = right.Y - left.Y;
        // A missing Z counts as 0 on either side.
        double dz = (right.Z ?? 0) - (left.Z ?? 0);
        return Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
    }
}
