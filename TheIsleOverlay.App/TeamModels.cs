/*
 * Immutable records for a shared team: members with optional positions, timed map pings, and the
 * state bundling them.
 */
namespace TheIsleOverlay.App;

/// <summary>
/// Position fields default to null and AgeAtReceiptMs to positive infinity, so a name-only member
/// has no location or age.
/// </summary>
public sealed record TeamMember(
    string Name,
    bool IsSelf = false,
    double? X = null,
    double? Y = null,
    double? Z = null,
    double? HeadingDegrees = null,
    DateTimeOffset? UpdatedAt = null,
    string? Source = null,
    bool Fresh = false,
    long ReceivedTimestamp = 0,
    double AgeAtReceiptMs = double.PositiveInfinity,
    string? SteamId = null,
    bool IsLeader = false);

public sealed record TeamPing(long Id, string SenderName, bool IsSelf, double X, double Y, double? Z, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);

/// <summary>
/// Members and Pings default to null, not empty lists.
/// </summary>
public sealed record TeamState(
    string Code,
    bool IsOwner,
    bool PasswordProtected = false,
    long Revision = 0,
    bool Unchanged = false,
    IReadOnlyList<TeamMember>? Members = null,
    IReadOnlyList<TeamPing>? Pings = null,
    DateTimeOffset? ServerTime = null,
    int MemberTtlSeconds = 120,
    int PingTtlSeconds = 15,
    string? LeaderSteamId = null);
