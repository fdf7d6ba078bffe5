using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace TheIsleOverlay.App;

/// <summary>
/// The Team page: join, create, leave, kick, display name and the minimap toggle, all through
/// Backend. The code and name stay in the settings file, where the overlay process reads them.
/// </summary>
public partial class HomeWindow
{
    private CancellationTokenSource? _teamPoll;

    private void Team_Loaded(object sender, RoutedEventArgs e)
    {
        TeamNameInput.Text = _settings.TeamDisplayName;
        TeamCodeInput.Text = _settings.TeamCode;
        ShowTeammatesOnMinimapCheck.IsChecked = _settings.ShowTeammatesOnMinimap;
        Backend.TeamKicked += Backend_TeamKicked;
        SessionChanged += Team_SessionChanged;
        Closed += (_, _) => StopTeamPoll();
        // The sign-in page may have restored its session before this handler ran.
        Team_SessionChanged();
    }

    private void Team_SessionChanged()
    {
        if (Session is null)
        {
            StopTeamPoll();
            ShowTeam(null);
            return;
        }
        if (Backend.Team is { } team)
        {
            ShowTeam(team);
            StartTeamPoll();
        }
        // A new token drops the client's team; the saved code puts this player back in it.
        else if (_settings.TeamCode.Length > 0)
        {
            var code = _settings.TeamCode;
            _ = RunTeamActionAsync(async () => TeamJoined(await Backend.JoinTeamAsync(code, TeamNameInput.Text.Trim(), null)));
        }
    }

    /// <summary>
    /// Raised on a pool thread, before the exception that carries the text to show (a
    /// TeamRemovedException, or the join's TEAM_KICKED error), so this only resets the page.
    /// </summary>
    private void Backend_TeamKicked(string code) => Dispatcher.InvokeAsync(ResetTeamPage);

    private async void JoinTeamButton_Click(object sender, RoutedEventArgs e)
    {
        // The password is handed over as the client takes it; BackendClient does not send it.
        var password = TeamPasswordInput.Password;
        await RunTeamActionAsync(async () =>
        {
            var team = await Backend.JoinTeamAsync(TeamCodeInput.Text, TeamNameInput.Text.Trim(), password.Length > 0 ? password : null);
            TeamCreatedCard.Visibility = Visibility.Collapsed;
            TeamJoined(team);
        });
    }

    private async void CreateTeamButton_Click(object sender, RoutedEventArgs e)
    {
        var password = CreateTeamPasswordInput.Password;
        await RunTeamActionAsync(async () =>
        {
            var team = await Backend.CreateTeamAsync(TeamNameInput.Text.Trim(), password.Length > 0 ? password : null);
            CreatedTeamCodeText.Text = team.Code;
            TeamCreatedCard.Visibility = Visibility.Visible;
            TeamJoined(team);
        });
    }

    private void CopyTeamCodeButton_Click(object sender, RoutedEventArgs e)
    {
        if (CreatedTeamCodeText.Text.Length == 0) return;
        Clipboard.SetText(CreatedTeamCodeText.Text);
        TeamStatus.Text = LauncherLocalization.Text("Đã sao chép mã team.");
    }

    private async void LeaveTeamButton_Click(object sender, RoutedEventArgs e)
    {
        // Stopped first, so a refresh still on its way cannot redraw the team that was left.
        StopTeamPoll();
        await RunTeamActionAsync(async () =>
        {
            await Backend.LeaveTeamAsync();
            ResetTeamPage();
        });
    }

    private async void KickTeamMemberButton_Click(object sender, RoutedEventArgs e)
    {
        var steamId = (string)((Button)sender).Tag;
        await RunTeamActionAsync(async () =>
        {
            var message = await Backend.KickTeamMemberAsync(steamId);
            // The kick re-reads the member list when a team is known.
            if (Backend.Team is { } team) ShowTeam(team);
            TeamStatus.Text = LauncherLocalization.Text(message);
        });
    }

    private async void SaveTeamNameButton_Click(object sender, RoutedEventArgs e)
    {
        var name = TeamNameInput.Text.Trim();
        SaveSettings(settings => settings with { TeamDisplayName = name });
        // The name is sent with the next join; in a team the client takes it too.
        if (Backend.Team is null)
            return;
        await RunTeamActionAsync(async () => ShowTeam(await Backend.UpdateTeamNameAsync(name)));
    }

    private void ShowTeammatesOnMinimapCheck_Click(object sender, RoutedEventArgs e)
    {
        var show = ShowTeammatesOnMinimapCheck.IsChecked == true;
        SaveSettings(settings => settings with { ShowTeammatesOnMinimap = show });
        SendToOverlay(OverlayCommandChannel.ReloadSettings);
    }

    private void TeamPasswordInput_PasswordChanged(object sender, RoutedEventArgs e) =>
        TeamPasswordPlaceholder.Visibility = TeamPasswordInput.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void CreateTeamPasswordInput_PasswordChanged(object sender, RoutedEventArgs e) =>
        CreateTeamPasswordPlaceholder.Visibility = CreateTeamPasswordInput.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Errors land in TeamStatus; a team the client has dropped (401, removal) leaves the page.</summary>
    private async Task RunTeamActionAsync(Func<Task> action)
    {
        TeamStatus.Text = string.Empty;
        try
        {
            await action();
        }
        catch (Exception error) when (error is InvalidOperationException or HttpRequestException or OperationCanceledException or JsonException)
        {
            ShowTeamError(error);
        }
    }

    private void ShowTeamError(Exception error)
    {
        TeamStatus.Text = TeamPageModel.ErrorText(error);
        if (error is TeamRemovedException) ResetTeamPage();
        else if (Backend.Team is null) ShowTeam(null);
        // Still in the team (a failed leave stopped the poll first).
        else StartTeamPoll();
    }

    private void TeamJoined(TeamState team)
    {
        if (team.Code != _settings.TeamCode)
            SaveSettings(settings => settings with { TeamCode = team.Code });
        ShowTeam(team);
        StartTeamPoll();
    }

    /// <summary>Out of the team for good (left, kicked, removed): the saved code goes too.</summary>
    private void ResetTeamPage()
    {
        StopTeamPoll();
        ShowTeam(null);
        if (_settings.TeamCode.Length > 0)
            SaveSettings(settings => settings with { TeamCode = string.Empty });
    }

    private void ShowTeam(TeamState? team)
    {
        TeamMembersList.Children.Clear();
        if (team is null)
        {
            TeamMembersCard.Visibility = Visibility.Collapsed;
            TeamCreatedCard.Visibility = Visibility.Collapsed;
            CreatedTeamCodeText.Text = string.Empty;
            TeamEmptyState.Visibility = Visibility.Visible;
            TeamMemberCount.Text = string.Empty;
            return;
        }
        var rows = TeamPageModel.Rows(team);
        foreach (var row in rows) TeamMembersList.Children.Add(MemberRowElement(row));
        TeamMemberCount.Text = $"{LauncherLocalization.Text("THÀNH VIÊN")} · {rows.Count}";
        TeamEmptyState.Visibility = Visibility.Collapsed;
        TeamMembersCard.Visibility = Visibility.Visible;
    }

    private UIElement MemberRowElement(TeamPageModel.MemberRow row)
    {
        var line = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (row.CanKick)
        {
            var kick = DalrivikUi.IconButton("close", "Kích khỏi đội", "Kick from team");
            kick.Tag = row.SteamId;
            kick.Click += KickTeamMemberButton_Click;
            DockPanel.SetDock(kick, Dock.Right);
            line.Children.Add(kick);
        }
        var name = DalrivikUi.Dynamic(14);
        name.Text = row.Name
            + (row.IsLeader ? " · " + DalrivikUi.String("Đội trưởng", "Leader") : string.Empty)
            + (row.IsSelf ? " · " + DalrivikUi.String("Bạn", "You") : string.Empty);
        line.Children.Add(name);
        return line;
    }

    private void StartTeamPoll()
    {
        if (_teamPoll is not null || !TeamPageModel.ShouldPoll(Session is not null, Backend.Team)) return;
        var poll = new CancellationTokenSource();
        _teamPoll = poll;
        _ = RunTeamPollAsync(poll);
    }

    private async Task RunTeamPollAsync(CancellationTokenSource poll)
    {
        await TeamPageModel.PollAsync(Backend, () => Session is not null, TeamPageModel.PollInterval, ShowTeam, ShowTeamError, poll.Token);
        // The loop also ends by itself once the team is gone; the next join starts a new one.
        if (_teamPoll == poll) _teamPoll = null;
        poll.Dispose();
    }

    private void StopTeamPoll()
    {
        _teamPoll?.Cancel();
        _teamPoll = null;
    }
}
