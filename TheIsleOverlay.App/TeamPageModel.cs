using System.Net.Http;
using System.Text.Json;

namespace TheIsleOverlay.App;

/// <summary>
/// The team page's decisions apart from the window: which member rows to draw, when to poll, and
/// which text an error shows. The launcher drives BackendClient only through these.
/// </summary>
internal static class TeamPageModel
{
    /// <summary>The launcher only lists names, so a slow member refresh is enough.</summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    /// <summary>One line of the member list; CanKick puts a kick button on it.</summary>
    internal sealed record MemberRow(string Name, string? SteamId, bool IsSelf, bool IsLeader, bool CanKick);

    internal static IReadOnlyList<MemberRow> Rows(TeamState team) =>
        (team.Members ?? Array.Empty<TeamMember>())
            .Select(member => new MemberRow(
                member.Name,
                member.SteamId,
                member.IsSelf,
                member.IsLeader || (team.LeaderSteamId is not null && member.SteamId == team.LeaderSteamId),
                // Leadership is the server's word (IsOwner); the server also checks the kick itself.
                team.IsOwner && !member.IsSelf && !string.IsNullOrEmpty(member.SteamId)))
            .ToList();

    /// <summary>RefreshTeamAsync needs a known team, and the backend a signed-in token.</summary>
    internal static bool ShouldPoll(bool signedIn, TeamState? team) => signedIn && team is not null;

    /// <summary>Server codes get their own text (English only); anything else shows its message.</summary>
    internal static string ErrorText(Exception error) => error is BackendApiException api
        ? LauncherLocalization.ApiError(api.Code, api.Message)
        : LauncherLocalization.Text(error.Message);

    /// <summary>
    /// Refreshes the team every interval while ShouldPoll holds. A removal clears the client's team
    /// (TeamKicked fires there), so the loop ends by itself after reporting it.
    /// </summary>
    internal static async Task PollAsync(
        BackendClient backend,
        Func<bool> signedIn,
        TimeSpan interval,
        Action<TeamState> refreshed,
        Action<Exception> failed,
        CancellationToken cancellationToken)
    {
        try
        {
            while (ShouldPoll(signedIn(), backend.Team))
            {
                await Task.Delay(interval, cancellationToken);
                if (!ShouldPoll(signedIn(), backend.Team)) return;
                try
                {
                    var team = await backend.RefreshTeamAsync(cancellationToken);
                    // A leave or sign-out stopped the poll while this answer was on its way.
                    if (!cancellationToken.IsCancellationRequested) refreshed(team);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // A timeout, or a session change that already cleared the team; the loop
                    // condition decides.
                }
                catch (Exception error) when (error is InvalidOperationException or HttpRequestException or JsonException)
                {
                    failed(error);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
