// Part of the stand-in for the project's API server (see Program.cs).
namespace TheIsleOverlay.StubBackend;

/// <summary>
/// Teams by code. The first join of a code creates the team with the password given, if any, and
/// makes the joiner its leader; later joins must give that password; a player is in one team at a
/// time; a kicked player cannot come back to that team.
/// </summary>
internal sealed class TeamStore
{
    internal const int MaximumMembers = 16;
    private readonly object _gate = new();
    private readonly Dictionary<string, Team> _teams = new();
    private readonly Dictionary<string, string> _teamOf = new();
    // Reported by hud/team as kickedFrom until the player joins or leaves a team.
    private readonly Dictionary<string, string> _kickedFrom = new();

    /// <summary>A copy of a team's roster, members in joining order.</summary>
    internal sealed record Snapshot(string Id, string LeaderSteamId, IReadOnlyList<string> Members);

    /// <summary>Returns the team id, or an error code.</summary>
    internal (string? TeamId, string? Error) Join(string steamId, string code, string? password)
    {
        var id = code.Trim().ToUpperInvariant();
        if (id.Length == 0) return (null, "TEAM_NOT_FOUND");
        lock (_gate)
        {
            _teams.TryGetValue(id, out var team);
            if (team is not null && team.Members.Contains(steamId)) return (id, null);
            if (team is not null && team.Kicked.Contains(steamId)) return (null, "TEAM_KICKED");
            if (team?.Password is not null && team.Password != password) return (null, "TEAM_NOT_FOUND");
            if (team is not null && team.Members.Count >= MaximumMembers) return (null, "TEAM_FULL");
            RemoveMember(steamId);
            if (team is null)
            {
                team = new Team { Leader = steamId, Password = password };
                _teams[id] = team;
            }
            team.Members.Add(steamId);
            _teamOf[steamId] = id;
            _kickedFrom.Remove(steamId);
            return (id, null);
        }
    }

    internal bool Leave(string steamId)
    {
        lock (_gate)
        {
            _kickedFrom.Remove(steamId);
            return RemoveMember(steamId);
        }
    }

    /// <summary>Null when kicked, else an error code.</summary>
    internal string? Kick(string leaderSteamId, string memberSteamId)
    {
        lock (_gate)
        {
            if (!_teamOf.TryGetValue(leaderSteamId, out var id)) return "NOT_TEAM_MEMBER";
            var team = _teams[id];
            if (team.Leader != leaderSteamId) return "NOT_TEAM_LEADER";
            if (memberSteamId == leaderSteamId || !team.Members.Contains(memberSteamId)) return "PLAYER_NOT_FOUND";
            RemoveMember(memberSteamId);
            team.Kicked.Add(memberSteamId);
            _kickedFrom[memberSteamId] = id;
            return null;
        }
    }

    internal Snapshot? TeamOf(string steamId)
    {
        lock (_gate)
        {
            return _teamOf.TryGetValue(steamId, out var id)
                ? new Snapshot(id, _teams[id].Leader, _teams[id].Members.ToArray())
                : null;
        }
    }

    internal string? KickedFrom(string steamId)
    {
        lock (_gate)
        {
            return _kickedFrom.GetValueOrDefault(steamId);
        }
    }

    /// <summary>Leadership passes to the longest-standing member; an empty team is gone.</summary>
    private bool RemoveMember(string steamId)
    {
        if (!_teamOf.Remove(steamId, out var id)) return false;
        var team = _teams[id];
        team.Members.Remove(steamId);
        if (team.Members.Count == 0) _teams.Remove(id);
        else if (team.Leader == steamId) team.Leader = team.Members[0];
        return true;
    }

    private sealed class Team
    {
        public string Leader { get; set; } = string.Empty;
        public string? Password { get; init; }
        public List<string> Members { get; } = [];
        public HashSet<string> Kicked { get; } = [];
    }
}
