using System.Windows;

namespace TheIsleOverlay.App;

/// <summary>
/// The overlay's combat windows: kills from the realtime channel go to the kill feed, damage values
/// to the floating numbers, each while its launcher toggle is on. The channel follows the session
/// the map keeps on Platform.
/// </summary>
public partial class MainWindow
{
    private KillFeedWindow? _killFeed;
    private DamageNumberWindow? _damageNumbers;
    private CombatRealtimeClient? _combat;
    private string? _combatToken;

    private void Combat_SourceInitialized(object? sender, EventArgs e)
    {
        Closed += Combat_Closed;
        _killFeed = new KillFeedWindow { Owner = this };
        LauncherTheme.ApplyKillFeed(_killFeed);
        // Unlike the other panels the kill feed has no default place; until one is saved, Windows
        // picks it.
        if (_settings.KillFeedLeft is { } left && _settings.KillFeedTop is { } top)
        {
            var placed = OverlayPlacementPolicy.EnsureVisible(new Rect(left, top, _killFeed.Width, _killFeed.Height), OverlayPlacementPolicy.Monitors(), 48);
            _killFeed.Left = placed.Left;
            _killFeed.Top = placed.Top;
        }
        _killFeed.PositionCommitted += KillFeed_PositionCommitted;
        _damageNumbers = new DamageNumberWindow { Owner = this };
        LauncherTheme.ApplyDamageNumbers(_damageNumbers);
        ShowCombatWindows();
        EditModeChanged += Combat_EditModeChanged;
        SettingsReloaded += ShowCombatWindows;
        // The map's poll is what signs Platform in or out, so the channel is checked after each one.
        HudStateRefreshed += FollowCombatSession;
    }

    private void Combat_Closed(object? sender, EventArgs e) => _combat?.Dispose();

    /// <summary>
    /// Connects for a new session token, and drops the connection on sign-out. A refused token
    /// (the client gives up on 401/403) is not retried until the token changes.
    /// </summary>
    private void FollowCombatSession()
    {
        var token = Platform.IsAuthenticated ? Platform.AccessToken : null;
        if (token == _combatToken) return;
        _combatToken = token;
        _combat?.Dispose();
        _combat = null;
        if (token is null) return;
        _combat = new CombatRealtimeClient(Platform);
        _combat.KillReceived += kill => Dispatcher.InvokeAsync(() => ShowKill(kill));
        _combat.DamageReceived += value => Dispatcher.InvokeAsync(() => ShowDamage(value));
        _combat.Start();
    }

    private void ShowKill(KillFeedRealtimeMessage kill)
    {
        if (_settings.ShowKillFeed) _killFeed?.AddKill(kill);
    }

    private void ShowDamage(double value)
    {
        if (_settings.ShowDamageNumbers) _damageNumbers?.AddDamage(value);
    }

    /// <summary>Like the minimap, the kill feed shows in edit mode even while its toggle is off.</summary>
    private void ShowCombatWindows()
    {
        if (_killFeed is null || _damageNumbers is null) return;
        if (_settings.ShowKillFeed || MapEditMode) _killFeed.Show();
        else _killFeed.Hide();
        if (_settings.ShowDamageNumbers) _damageNumbers.Show();
        else _damageNumbers.Hide();
    }

    private void Combat_EditModeChanged(bool editing)
    {
        if (_killFeed is null) return;
        ShowCombatWindows();
        _killFeed.SetEditMode(editing);
    }

    private void KillFeed_PositionCommitted(object? sender, EventArgs e)
    {
        if (_killFeed is null) return;
        // At least 48 units stay on some monitor so the feed can be grabbed again.
        var visible = OverlayPlacementPolicy.EnsureVisible(new Rect(_killFeed.Left, _killFeed.Top, _killFeed.Width, _killFeed.Height), OverlayPlacementPolicy.Monitors(), 48);
        _killFeed.Left = visible.Left;
        _killFeed.Top = visible.Top;
        // Re-read first: the launcher and the other panels save to the same file.
        _settings = _settingsStore.Load() with { KillFeedLeft = visible.Left, KillFeedTop = visible.Top };
        _settingsStore.Save(_settings);
    }
}
