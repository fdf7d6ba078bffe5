using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace TheIsleOverlay.App;

/// <summary>
/// The overlay's HUD windows: the dinosaur vitals, the Prime missions beside the minimap, the boss
/// bar and the night curtain, each fed from the map's HUD-state poll and shown as the launcher's
/// toggles say; the vitals panel also takes part in the layout edit mode. Every overlay window is
/// handed to the capture-compatibility controller so recorders can capture it.
/// </summary>
public partial class MainWindow
{
    // Local vitals arrive with the game's traffic, far more often than the one-second poll.
    private static readonly TimeSpan VitalsInterval = TimeSpan.FromMilliseconds(250);

    private readonly HealthHudFeed _healthHudFeed = new();
    private readonly DispatcherTimer _vitalsTimer = new() { Interval = VitalsInterval };
    private readonly ConditionalWeakTable<Window, object> _captureRegistered = new();
    private CaptureCompatibilityRenderingController? _captureCompatibility;
    private HealthHudWindow? _healthHud;
    private PrimeHudWindow? _primeHud;
    private BossBarWindow? _bossBar;
    private NightOverlayWindow? _nightOverlay;

    private void Hud_SourceInitialized(object? sender, EventArgs e)
    {
        Closed += Hud_Closed;
        _healthHud = new HealthHudWindow { Owner = this };
        LauncherTheme.ApplyHealthHud(_healthHud);
        _healthHud.PositionCommitted += HealthHud_PositionCommitted;
        _primeHud = new PrimeHudWindow { Owner = this };
        // Unlike the other panels the boss bar's chrome does not make it topmost.
        _bossBar = new BossBarWindow { Owner = this, Topmost = true };
        // Not owned: an owned window always stays above its owner, and the curtain darkens the game, not the overlay.
        _nightOverlay = new NightOverlayWindow();
        ApplyHudSettings();
        _captureCompatibility = new CaptureCompatibilityRenderingController();
        RegisterOverlayWindows();
        _captureCompatibility.Register(_nightOverlay);
        _captureCompatibility.Start();
        EditModeChanged += Hud_EditModeChanged;
        SettingsReloaded += ApplyHudSettings;
        HudStateRefreshed += OnHudState;
        _vitalsTimer.Tick += (_, _) => RefreshHealthHud();
        _vitalsTimer.Start();
    }

    private void Hud_Closed(object? sender, EventArgs e)
    {
        _vitalsTimer.Stop();
        _captureCompatibility?.Dispose();
    }

    /// <summary>
    /// Hands the controller this window and every window it owns that it has not seen yet; the
    /// other overlay parts make theirs owned, some after this part starts, so each poll looks again.
    /// </summary>
    private void RegisterOverlayWindows()
    {
        if (_captureCompatibility is null) return;
        if (_captureRegistered.TryAdd(this, this)) _captureCompatibility.Register(this);
        foreach (Window window in OwnedWindows)
            if (_captureRegistered.TryAdd(window, this)) _captureCompatibility.Register(window);
    }

    private void OnHudState()
    {
        RegisterOverlayWindows();
        RefreshHealthHud();
        RefreshPrimeHud();
        RefreshBossBar();
        RefreshNightOverlay();
    }

    /// <summary>Visibility and layout from the settings, at start and after the launcher changed them.</summary>
    private void ApplyHudSettings()
    {
        if (_healthHud is null) return;
        _healthHud.ApplySettings(_settings);
        var left = _healthHud.IsCompact ? _settings.CompactHealthHudLeft : _settings.DetailedHealthHudLeft;
        var top = _healthHud.IsCompact ? _settings.CompactHealthHudTop : _settings.DetailedHealthHudTop;
        if (left is { } x && top is { } y)
        {
            var placed = OverlayPlacementPolicy.EnsureVisible(new Rect(x, y, _healthHud.Width, _healthHud.Height), OverlayPlacementPolicy.Monitors(), 48);
            _healthHud.Left = placed.Left;
            _healthHud.Top = placed.Top;
        }
        ApplyHealthHudVisibility();
        // The vitals themselves follow on the next tick of their timer.
        RefreshPrimeHud();
        RefreshBossBar();
    }

    private void Hud_EditModeChanged(bool editing)
    {
        if (_healthHud is null) return;
        _healthHud.SetEditMode(editing);
        ApplyHealthHudVisibility();
    }

    /// <summary>Like the minimap, the vitals panel shows in edit mode even while its toggle is off.</summary>
    private void ApplyHealthHudVisibility()
    {
        if (_healthHud is null) return;
        if (_settings.ShowHealthHud || MapEditMode) _healthHud.Show();
        else _healthHud.Hide();
    }

    /// <summary>A drag or resize of the vitals panel, already kept on screen: saved for its layout.</summary>
    private void HealthHud_PositionCommitted(object? sender, EventArgs e)
    {
        if (_healthHud is not { } hud) return;
        // Re-read first: the launcher and the other panels save to the same file.
        var stored = _settingsStore.Load();
        _settings = hud.IsCompact
            ? stored with { CompactHealthHudLeft = hud.Left, CompactHealthHudTop = hud.Top, CompactHealthHudWidth = hud.Width, CompactHealthHudHeight = hud.Height }
            : stored with { DetailedHealthHudLeft = hud.Left, DetailedHealthHudTop = hud.Top, DetailedHealthHudWidth = hud.Width, DetailedHealthHudHeight = hud.Height };
        _settingsStore.Save(_settings);
    }

    private void RefreshHealthHud()
    {
        if (_healthHud is not { IsVisible: true } hud) return;
        var decision = _healthHudFeed.Next(VitalsTap.Latest, Backend.SelfDino, Backend.SelfDinoReceivedTimestamp, Stopwatch.GetTimestamp(), DateTimeOffset.UtcNow);
        switch (decision.Kind)
        {
            case HealthHudFeed.Kind.Reading:
                hud.UpdateReading(decision.Reading!);
                hud.SetStale(false);
                break;
            case HealthHudFeed.Kind.Held:
                hud.UpdateDino(decision.Held!);
                hud.SetStale(true);
                break;
            default:
                hud.SetStale(false);
                hud.SetWaiting(DalrivikUi.String("Đang chờ dữ liệu khủng long", "Waiting for dinosaur data"));
                break;
        }
    }

    /// <summary>The minimap's place, also while the large map has the window.</summary>
    private Rect MiniMapRect => _largeMap ? _miniMapBounds : new Rect(Left, Top, Width, Height);

    private void RefreshPrimeHud()
    {
        if (_primeHud is null) return;
        // Eligibility is the server's alone; without a live Prime projection there is nothing to show.
        if (!_settings.ShowPrimeHud || Backend.SelfPrime is not { } prime)
        {
            _primeHud.Hide();
            return;
        }
        _primeHud.Update(prime);
        _primeHud.Show();
        var at = PrimeHudPlacementPolicy.Place(MiniMapRect, new Size(PrimeHudWindow.PanelWidth, _primeHud.ActualHeight), OverlayPlacementPolicy.Monitors());
        _primeHud.Left = at.X;
        _primeHud.Top = at.Y;
    }

    private void RefreshBossBar()
    {
        if (_bossBar is null) return;
        if (!_settings.ShowBoss || Received(Backend.Boss, Backend.BossReceivedTimestamp) is not { } boss)
        {
            _bossBar.Hide();
            return;
        }
        _bossBar.Update(boss, BossBarPolicy.DistanceMeters(boss, OwnPosition?.Location));
        _bossBar.Show();
        var at = BossBarPolicy.Place(MiniMapRect, new Size(BossBarWindow.BarWidth, _bossBar.ActualHeight), OverlayPlacementPolicy.Monitors());
        _bossBar.Left = at.X;
        _bossBar.Top = at.Y;
    }

    /// <summary>
    /// The last poll's boss or world while its receipt is no older than the vitals allow, so polls
    /// that keep failing do not leave it on screen.
    /// </summary>
    private static T? Received<T>(T? value, long receivedTimestamp) where T : class =>
        value is not null && receivedTimestamp != 0 && Stopwatch.GetElapsedTime(receivedTimestamp) <= HealthHudDataPolicy.MaximumReceiptAge ? value : null;

    /// <summary>The server's darkness over the whole display the overlay is on.</summary>
    private void RefreshNightOverlay()
    {
        if (_nightOverlay is null) return;
        if (Received(Backend.World, Backend.WorldReceivedTimestamp) is not { } world)
        {
            _nightOverlay.HideNow();
            return;
        }
        _nightOverlay.Place(PrimeHudPlacementPolicy.MonitorFor(MiniMapRect, OverlayPlacementPolicy.Monitors()));
        var darkness = world.NightDark ? world.Darkness : 0;
        // FadeTo hides the curtain once it reaches zero but never shows it.
        if (darkness > 0 && !_nightOverlay.IsVisible)
        {
            _nightOverlay.Show();
            // A window shown last tops the topmost band; raising the overlay again brings its owned HUD panels with it.
            Topmost = false;
            Topmost = true;
        }
        _nightOverlay.FadeTo(darkness);
    }
}
