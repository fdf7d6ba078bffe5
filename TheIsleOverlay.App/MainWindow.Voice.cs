using System.Windows;
using System.Windows.Threading;

namespace TheIsleOverlay.App;

/// <summary>
/// The overlay's part in proximity voice: it hands the own position to Mumble's Link plugin
/// through MumbleLinkPublisher, and shows the voice indicator (client running, position published,
/// microphone mode) when the launcher's toggle says so.
/// </summary>
public partial class MainWindow
{
    // The publisher writes a frame every 20 ms; looking as often hands each new position to the
    // next frame.
    private static readonly TimeSpan MumbleLinkInterval = TimeSpan.FromMilliseconds(20);

    private readonly DispatcherTimer _mumbleLinkTimer = new() { Interval = MumbleLinkInterval };
    private MumbleLinkPublisher? _mumbleLink;
    private OwnMapPosition? _publishedPosition;
    private bool _publishedUnavailable;
    private double _publishedHeading;
    private VoiceHudWindow? _voiceHud;

    private void Voice_SourceInitialized(object? sender, EventArgs e)
    {
        Closed += Voice_Closed;
        // The launcher passes the signed-in Steam id; the context keeps players of one platform
        // together in Mumble.
        _mumbleLink = new MumbleLinkPublisher(
            ((App)Application.Current).OverlaySteamId ?? string.Empty,
            MumbleLinkPublisher.PlatformContextKey(_settings.ApiBaseUrl));
        _mumbleLinkTimer.Tick += (_, _) => PublishOwnPosition();
        _mumbleLinkTimer.Start();
        _voiceHud = new VoiceHudWindow { Owner = this };
        LauncherTheme.ApplyVoiceHud(_voiceHud);
        _voiceHud.PositionCommitted += VoiceHud_PositionCommitted;
        ApplyVoiceHudSettings();
        EditModeChanged += Voice_EditModeChanged;
        SettingsReloaded += ApplyVoiceHudSettings;
        HudStateRefreshed += RefreshVoiceHud;
    }

    private void Voice_Closed(object? sender, EventArgs e)
    {
        _mumbleLinkTimer.Stop();
        // Its last frame tells the Link plugin the position is gone.
        _mumbleLink?.Dispose();
    }

    /// <summary>
    /// Each new own position goes to the publisher once, so its own freshness rule decides when a
    /// position is too old; no position at all is published as unavailable at once.
    /// </summary>
    private void PublishOwnPosition()
    {
        if (_mumbleLink is null) return;
        if (OwnPosition is not { } position)
        {
            if (_publishedUnavailable) return;
            _publishedUnavailable = true;
            _publishedPosition = null;
            _mumbleLink.PublishUnavailable();
            return;
        }
        if (ReferenceEquals(position, _publishedPosition)) return;
        _publishedUnavailable = false;
        _publishedPosition = position;
        // A reading without a heading keeps the last one, as the map's marker does.
        if (position.HeadingDegrees is { } heading && double.IsFinite(heading)) _publishedHeading = heading;
        _mumbleLink.Publish(position.Location, _publishedHeading);
    }

    /// <summary>Size, place and visibility from the settings, at start and after the launcher changed them.</summary>
    private void ApplyVoiceHudSettings()
    {
        if (_voiceHud is null) return;
        _voiceHud.ApplySettings(_settings);
        if (_settings.VoiceHudLeft is { } left && _settings.VoiceHudTop is { } top)
        {
            var placed = OverlayPlacementPolicy.EnsureVisible(new Rect(left, top, _voiceHud.Width, _voiceHud.Height), OverlayPlacementPolicy.Monitors(), 48);
            _voiceHud.Left = placed.Left;
            _voiceHud.Top = placed.Top;
        }
        ApplyVoiceHudVisibility();
        RefreshVoiceHud();
    }

    /// <summary>Like the other panels, the indicator shows in edit mode even while its toggle is off.</summary>
    private void ApplyVoiceHudVisibility()
    {
        if (_voiceHud is null) return;
        if (_settings.ShowVoiceHud || MapEditMode) _voiceHud.Show();
        else _voiceHud.Hide();
    }

    private void Voice_EditModeChanged(bool editing)
    {
        if (_voiceHud is null) return;
        _voiceHud.SetEditMode(editing);
        ApplyVoiceHudVisibility();
    }

    /// <summary>Runs with every HUD-state poll; the microphone mode is the one the launcher saved.</summary>
    private void RefreshVoiceHud()
    {
        if (_voiceHud is not { IsVisible: true } hud) return;
        hud.SetVoiceState(MumbleVoiceService.IsClientRunning(), _mumbleLink?.HasLivePosition == true, _settings.VoiceMode);
    }

    private void VoiceHud_PositionCommitted(object? sender, EventArgs e)
    {
        if (_voiceHud is not { } hud) return;
        // At least 48 units stay on some monitor so the indicator can be grabbed again.
        var visible = OverlayPlacementPolicy.EnsureVisible(new Rect(hud.Left, hud.Top, hud.Width, hud.Height), OverlayPlacementPolicy.Monitors(), 48);
        hud.Left = visible.Left;
        hud.Top = visible.Top;
        // Re-read first: the launcher and the other panels save to the same file.
        _settings = _settingsStore.Load() with { VoiceHudLeft = visible.Left, VoiceHudTop = visible.Top, VoiceHudWidth = hud.Width, VoiceHudHeight = hud.Height };
        _settingsStore.Save(_settings);
    }
}
