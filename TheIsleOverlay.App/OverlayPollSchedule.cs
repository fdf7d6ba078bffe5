namespace TheIsleOverlay.App;

/// <summary>What the overlay's poll does about the team on this tick.</summary>
internal enum OverlayTeamPoll
{
    None,
    Refresh,
    /// <summary>Join with the team code the launcher stored, if it stored one.</summary>
    Join,
}

/// <summary>
/// When the overlay polls: its own HUD state every tick, the team on the same tick while in one,
/// and the map regions every MapRegionPolicy.PollInterval.
/// </summary>
internal static class OverlayPollSchedule
{
    internal static readonly TimeSpan HudStateInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// A join that fails (a stale code, a full team) is not retried every tick; the same spacing
    /// as the map regions keeps a wrong code from hammering the server.
    /// </summary>
    internal static readonly TimeSpan JoinRetryInterval = MapRegionPolicy.PollInterval;

    /// <summary>A clock set back past the last poll counts as due rather than waiting it out.</summary>
    internal static bool RegionsDue(DateTimeOffset? lastPoll, DateTimeOffset now) =>
        Due(lastPoll, now, MapRegionPolicy.PollInterval);

    internal static OverlayTeamPoll Team(bool inTeam, DateTimeOffset? lastJoinAttempt, DateTimeOffset now) =>
        inTeam ? OverlayTeamPoll.Refresh
        : Due(lastJoinAttempt, now, JoinRetryInterval) ? OverlayTeamPoll.Join
        : OverlayTeamPoll.None;

    private static bool Due(DateTimeOffset? last, DateTimeOffset now, TimeSpan interval) =>
        last is not { } previous || now < previous || now - previous >= interval;
}
