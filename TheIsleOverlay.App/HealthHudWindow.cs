/*
 * Shows a WPF overlay HUD with a dinosaur's species, growth and four vitals as text and bars, in
 * either a compact or a detailed layout. UpdateDino, UpdateReading and UpdatePlayer all feed
 * UpdateValues, which stores clamped percentages that UpdateBars turns into bar widths and a heart
 * fill; SetWaiting clears them to placeholders. Outside edit mode the window is made click-through
 * and non-activating through its extended window style. In edit mode the body, move grip and
 * resize grip move or resize it, and PositionCommitted is raised when a move or resize finishes.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

public partial class HealthHudWindow : Window
{
    [DllImport("user32.dll", EntryPoint = "GetWindowLong", CallingConvention = CallingConvention.Winapi)]
    private static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong", CallingConvention = CallingConvention.Winapi)]
    private static extern int SetWindowLong(nint window, int index, int value);

    /// <summary>
    /// Index of the extended window style; the transparent bit lets mouse input pass through the
    /// window, and the no-activate bit keeps it from taking focus when clicked.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExNoActivate = 0x08000000;
    /// <summary>
    /// Frozen once and shared, so the per-update colour switch only swaps references instead of
    /// building brushes.
    /// </summary>
    private static readonly SolidColorBrush HealthBrush = Frozen("#F07B88");
    private static readonly SolidColorBrush CriticalBrush = Frozen("#FF536A");
    private bool _editing;
    private bool _compact;
    /// <summary>
    /// Percentages in 0..100 that drive UpdateBars; unknown readings are stored as 0.
    /// </summary>
    private double _health, _stamina, _hunger, _thirst;
    private string? _waitingMessage;
    /// <summary>
    /// Caches the chosen colour so the bar backgrounds are only reassigned when health crosses the
    /// critical threshold.
    /// </summary>
    private string? _lastHealthColor;

    public bool IsCompact => _compact;
    public event EventHandler? PositionCommitted;

    public HealthHudWindow()
    {
        InitializeComponent();
        DalrivikUi.Localize(this);
        // The window handle only exists from SourceInitialized onward; ApplyClickThrough returns
        // early before that, so the style is applied here.
        SourceInitialized += (_, _) => ApplyClickThrough(!_editing);
        // Bar widths are derived from each track's ActualWidth, so any layout change must
        // recompute them.
        SizeChanged += (_, _) => UpdateBars();
        foreach (var track in new[] { CompactTrack, HealthTrack, StaminaTrack, HungerTrack, ThirstTrack })
            track.SizeChanged += (_, _) => UpdateBars();
        // The body is the drag handle in edit mode.
        HudSurface.MouseLeftButtonDown += HudSurface_MouseLeftButtonDown;
    }

    private void HudSurface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException if the left button is no longer down; that
        // case returns without committing a position.
        if (!_editing || e.ButtonState != MouseButtonState.Pressed) return;
        try { DragMove(); }
        catch (InvalidOperationException) { return; }
        // DragMove returns only when the drag ends, so clamping and the commit event run once per
        // drag.
        KeepOnScreen();
        PositionCommitted?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void KeepOnScreen()
    {
        var visible = OverlayPlacementPolicy.EnsureVisible(new Rect(Left, Top, Width, Height), OverlayPlacementPolicy.Monitors(), 48);
        Left = visible.Left;
        Top = visible.Top;
    }

    private static SolidColorBrush Frozen(string color)
    {
        var brush = DalrivikUi.Brush(color);
        brush.Freeze();
        return brush;
    }

    public void ApplySettings(MonsterSettings settings)
    {
        // Any mode string other than "Compact", matched case-insensitively, selects the detailed
        // layout.
        _compact = settings.HealthHudMode.Equals("Compact", StringComparison.OrdinalIgnoreCase);
        CompactHud.Visibility = _compact ? Visibility.Visible : Visibility.Collapsed;
        DetailedHud.Visibility = _compact ? Visibility.Collapsed : Visibility.Visible;
        HudSurface.Background = DalrivikUi.Brush("#ED161B1C");
        HudSurface.BorderThickness = new Thickness(1);
        MinWidth = _compact ? 240 : 280;
        MinHeight = _compact ? 64 : 178;
        // Stored size is clamped to the layout minimum and a fixed maximum, e.g. a compact width
        // of 200 becomes 240 and 900 becomes 720.
        Width = Math.Clamp(_compact ? settings.CompactHealthHudWidth : settings.DetailedHealthHudWidth, MinWidth, 720);
        Height = Math.Clamp(_compact ? settings.CompactHealthHudHeight : settings.DetailedHealthHudHeight, MinHeight, 520);
        // Reapplies border, grip visibility and click-through for the current edit state after the
        // layout changes.
        SetEditMode(_editing);
        UpdateBars();
    }

    public void UpdateDino(LauncherDino dino)
    {
        UpdateValues(ShortSpecies(dino.Species), ToPercent(dino.Growth), ToPercent(dino.Health), ToPercent(dino.Stamina), ToPercent(dino.Hunger), ToPercent(dino.Thirst));
    }

    internal void UpdateReading(HealthHudReading reading)
    {
        var species = string.IsNullOrWhiteSpace(reading.Species) ? DalrivikUi.String("Khủng long", "Dinosaur") : ShortSpecies(reading.Species);
        UpdateValues(species, reading.Growth, reading.Health, reading.Stamina, reading.Hunger, reading.Thirst);
        // The tooltip tells the user whether values came from the local game source or the server.
        HudSurface.ToolTip = reading.Source == HealthHudVitalsPolicy.LocalSource
            ? DalrivikUi.String("Dữ liệu trực tiếp từ game", "Live data from the game")
            : DalrivikUi.String("Dữ liệu từ máy chủ Dalrivik Arena", "Data from the Dalrivik Arena server");
    }

    internal bool Stale { get; private set; }

    /// <summary>Fades the HUD while its data is old (source disconnected) so it is not
    /// mistaken for live values.</summary>
    internal void SetStale(bool stale)
    {
        // Repeated calls with the same state do nothing, so the stale tooltip is not reset on
        // every poll.
        if (Stale == stale) return;
        Stale = stale;
        HudSurface.Opacity = stale ? 0.55d : 1d;
        if (stale) HudSurface.ToolTip = DalrivikUi.String(
            "Đang chờ dữ liệu mới từ máy chủ (hiện số cũ)",
            "Waiting for fresh server data (showing the last values)");
    }

    public void SetWaiting(string message)
    {
        // Skips identical repeated messages; UpdateValues clears this field, so the next
        // SetWaiting after real data applies again.
        if (_waitingMessage == message) return;
        _waitingMessage = message;
        HudSurface.ToolTip = null;
        _health = _stamina = _hunger = _thirst = 0;
        SpeciesText.Text = message;
        DalrivikUi.SetText(GrowthText, "--", "--");
        HealthText.Text = CompactHealthText.Text = StaminaText.Text = HungerText.Text = ThirstText.Text = "--";
        UpdateBars();
    }

    public void UpdatePlayer(PlayerTelemetry player, LauncherDino? fallback)
    {
        // Species name comes from telemetry first, then the fallback dino, then a fixed label.
        var species = !string.IsNullOrWhiteSpace(player.Class) ? ShortSpecies(player.Class)
            : fallback is null ? "DINO STATUS" : ShortSpecies(fallback.Species);
        // Each vital uses the telemetry percentage when present, else the fallback's value
        // converted by ToPercent, else 0.
        UpdateValues(species,
            player.GrowthPercent ?? (fallback is null ? 0 : ToPercent(fallback.Growth)),
            player.HealthPercent ?? (fallback is null ? 0 : ToPercent(fallback.Health)),
            player.StaminaPercent ?? (fallback is null ? 0 : ToPercent(fallback.Stamina)),
            player.HungerPercent ?? (fallback is null ? 0 : ToPercent(fallback.Hunger)),
            player.ThirstPercent ?? (fallback is null ? 0 : ToPercent(fallback.Thirst)));
    }

    private void UpdateValues(string species, double growth, double health, double stamina, double hunger, double thirst)
    {
        _waitingMessage = null;
        // Non-finite inputs become 0 for the bars, while FormatPercent still shows "--" for them
        // because it checks the raw value.
        _health = KnownPercent(health) ? ClampPercent(health) : 0;
        _stamina = KnownPercent(stamina) ? ClampPercent(stamina) : 0;
        _hunger = KnownPercent(hunger) ? ClampPercent(hunger) : 0;
        _thirst = KnownPercent(thirst) ? ClampPercent(thirst) : 0;

        if (SpeciesText.Text != species) DalrivikUi.SetText(SpeciesText, species, species);
        // Both language variants are built, and the localized one is compared with the current
        // text so SetText runs only on a change.
        var growthValue = KnownPercent(growth) ? $"Tăng trưởng {ClampPercent(growth):0}%" : "Tăng trưởng --";
        var growthValueEn = KnownPercent(growth) ? $"Growth {ClampPercent(growth):0}%" : "Growth --";
        if (GrowthText.Text != DalrivikUi.String(growthValue, growthValueEn)) DalrivikUi.SetText(GrowthText, growthValue, growthValueEn);
        SetIfChanged(HealthText, FormatPercent(health));
        SetIfChanged(CompactHealthText, FormatPercent(health));
        SetIfChanged(StaminaText, FormatPercent(stamina));
        SetIfChanged(HungerText, FormatPercent(hunger));
        SetIfChanged(ThirstText, FormatPercent(thirst));
        // Health at or below 25 uses the critical colour: 25 turns the bars critical, 26 keeps the
        // normal colour.
        var healthColor = _health <= 25 ? "#FF536A" : "#F07B88";
        if (_lastHealthColor != healthColor)
        {
            _lastHealthColor = healthColor;
            var brush = healthColor == "#FF536A" ? CriticalBrush : HealthBrush;
            HealthBar.Background = CompactBar.Background = brush;
        }
        UpdateBars();
    }

    public void SetEditMode(bool editing)
    {
        _editing = editing;
        DalrivikUi.Localize(this);
        HudSurface.BorderBrush = DalrivikUi.Brush(editing ? "#67D6A2" : "#52615C");
        EditHeader.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        MoveGrip.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        ResizeGrip.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        ApplyClickThrough(!editing);
    }

    private void MoveGrip_DragDelta(object sender, DragDeltaEventArgs eventArgs)
    {
        if (!_editing) return;
        // A non-finite Left or Top, such as NaN before the window is first placed, is treated as 0
        // so the drag offset still yields a real position.
        Left = (double.IsFinite(Left) ? Left : 0) + eventArgs.HorizontalChange;
        Top = (double.IsFinite(Top) ? Top : 0) + eventArgs.VerticalChange;
        eventArgs.Handled = true;
    }

    private void MoveGrip_DragCompleted(object sender, DragCompletedEventArgs eventArgs)
    {
        if (_editing)
        {
            KeepOnScreen();
            PositionCommitted?.Invoke(this, EventArgs.Empty);
        }
        eventArgs.Handled = true;
    }

    private static void SetIfChanged(TextBlock block, string value)
    {
        if (block.Text != value) block.Text = value;
    }

    private void ResizeGrip_DragDelta(object sender, DragDeltaEventArgs eventArgs)
    {
        if (!_editing) return;
        // Uses the same bounds as ApplySettings, so a resize cannot go beyond what a later
        // ApplySettings would clamp to.
        Width = Math.Clamp(Width + eventArgs.HorizontalChange, MinWidth, 720);
        Height = Math.Clamp(Height + eventArgs.VerticalChange, MinHeight, 520);
    }

    private void ResizeGrip_DragCompleted(object sender, DragCompletedEventArgs eventArgs)
    {
        if (_editing) PositionCommitted?.Invoke(this, EventArgs.Empty);
    }

    private void UpdateBars()
    {
        // Each bar is its track width scaled by the percentage, e.g. a 200 px track at 40% health
        // gives an 80 px bar.
        CompactBar.Width = CompactTrack.ActualWidth * _health / 100;
        HealthBar.Width = HealthTrack.ActualWidth * _health / 100;
        StaminaBar.Width = StaminaTrack.ActualWidth * _stamina / 100;
        HungerBar.Width = HungerTrack.ActualWidth * _hunger / 100;
        ThirstBar.Width = ThirstTrack.ActualWidth * _thirst / 100;
        const double maxHeight = 53;
        // The heart fills from the bottom: at 50% health, filled is 26.5, so the clip starts 26.5
        // down and is 26.5 tall.
        var filled = maxHeight * _health / 100;
        CompactHeartClip.Rect = new Rect(0, maxHeight - filled, 58, filled);
    }

    /// <summary>
    /// Values up to about 1 are treated as fractions and scaled, so 0.42 becomes 42 while 55 stays
    /// 55.
    /// </summary>
    private static double ToPercent(double value) => value <= 1.00001 ? value * 100 : value;
    private static double ClampPercent(double value) => Math.Clamp(double.IsFinite(value) ? value : 0, 0, 100);
    private static bool KnownPercent(double value) => double.IsFinite(value);
    private static string FormatPercent(double value) => KnownPercent(value) ? $"{ClampPercent(value):0}%" : "--";
    /// <summary>
    /// Keeps the last '/' segment, then the last '.' segment, strips "BP_" and "_C" and turns
    /// underscores into spaces, e.g. "Path/BP_Rex.BP_Rex_C" becomes "Rex".
    /// </summary>
    private static string ShortSpecies(string value) => (value.Split('/').LastOrDefault()?.Split('.').LastOrDefault() ?? value)
        .Replace("BP_", string.Empty, StringComparison.OrdinalIgnoreCase)
        .Replace("_C", string.Empty, StringComparison.OrdinalIgnoreCase)
        .Replace('_', ' ');

    private void ApplyClickThrough(bool enabled)
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Before SourceInitialized there is no handle; the constructor's SourceInitialized handler
        // applies the style later.
        if (handle == IntPtr.Zero) return;
        var style = GetWindowLong(handle, GwlExStyle);
        // Enabling sets both the transparent and no-activate bits together, and disabling clears
        // both, leaving the other style bits unchanged.
        style = enabled ? style | WsExTransparent | WsExNoActivate : style & ~WsExTransparent & ~WsExNoActivate;
        SetWindowLong(handle, GwlExStyle, style);
    }
}
