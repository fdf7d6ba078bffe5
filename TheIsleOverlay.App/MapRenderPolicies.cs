using TheIsleOverlay.Core;
using System.Diagnostics;

namespace TheIsleOverlay.App;

/// <summary>Freshness checks for live map positions.</summary>
public static class MapPositionPolicy
{
    /// <summary>
    /// A teammate position counts as fresh only while its age at receipt plus the monotonic time
    /// since receipt stays under 30 s; a receipt timestamp later than now is rejected rather than
    /// treated as negative age.
    /// </summary>
    public static bool IsFresh(TeamMember member, long nowTimestamp) =>
        member is { Fresh: true, UpdatedAt: not null } && member.ReceivedTimestamp > 0
        && nowTimestamp >= member.ReceivedTimestamp
        && IsFinite(member.X, member.Y, member.Z)
        && double.IsFinite(member.AgeAtReceiptMs) && member.AgeAtReceiptMs >= 0
        && member.AgeAtReceiptMs + Stopwatch.GetElapsedTime(member.ReceivedTimestamp, nowTimestamp).TotalMilliseconds
            < 30000;

    /// <summary>
    /// The local player position needs a successful, online, non-stale snapshot updated within the
    /// last 2 seconds and a finite X/Y location.
    /// </summary>
    public static bool IsFresh(TelemetrySnapshot? snapshot, DateTimeOffset now) =>
        snapshot is { Success: true, PlayerOnline: true, LiveDataStale: false }
        && IsFresh(snapshot.UpdatedAt, now, 2)
        && snapshot.Player?.Location is { } location
        && IsFinite(location.X, location.Y, location.Z);

    /// <summary>
    /// Z is optional: a missing Z passes, but a present non-finite Z fails.
    /// </summary>
    public static bool IsFinite(double? x, double? y, double? z) =>
        x.HasValue && y.HasValue && double.IsFinite(x.Value) && double.IsFinite(y.Value)
        && (!z.HasValue || double.IsFinite(z.Value));

    /// <summary>
    /// The window is (serverTime - ttl, serverTime]; ttl is floored at 1 s, and an observation
    /// stamped in the future is not fresh.
    /// </summary>
    public static bool IsFresh(DateTimeOffset? observedAt, DateTimeOffset serverTime, int ttlSeconds) =>
        observedAt is not null && observedAt <= serverTime
        && observedAt > serverTime - TimeSpan.FromSeconds(Math.Max(1, ttlSeconds));
}

internal static class MapRasterCachePolicy
{
    // Keep software caches at most 2048 px on both axes.
    private const double MaximumSoftwareCacheDimension = 2048;

    /// <summary>
    /// Example: zoom 8 on a 512 px surface gives min(8, 2048/512 = 4) = 4; on a 4096 px surface the
    /// cap 0.5 applies. The result is floored to hundredths and never below 0.25.
    /// </summary>
    public static double RenderAtScale(double zoom, double width, double height)
    {
        // A non-finite zoom renders at scale 1.
        var requested = double.IsFinite(zoom) ? Math.Clamp(zoom, 1, 16) : 1;
        var dimension = Math.Max(width, height);
        if (!double.IsFinite(dimension) || dimension <= 0)
            return 1;
        // Keep the raster in the same tier as the animated visual. Otherwise
        // the cache can make the transform artificially larger, and the real
        // 2048 px threshold reappears at a lower camera scale.
        var maximum = Math.Max(0.25, MaximumSoftwareCacheDimension / dimension);
        return Math.Floor(Math.Clamp(Math.Min(requested, maximum), 0.25, 16) * 100) / 100;
    }
}
