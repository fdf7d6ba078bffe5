using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Shapes;

namespace TheIsleOverlay.App;

/// <summary>
/// The in-game voice indicator. DalrivikVoiceView builds its tree; this holds the parts the
/// builder and LauncherTheme reach.
/// </summary>
public sealed class VoiceHudWindow : Window, IComponentConnector
{
    // Assigned by the builder directly.
    internal Border VoiceCapsule = null!;
    internal TextBlock VoiceGlyph = null!;
    internal TextBlock VoiceStatusText = null!;
    internal Border StatusLight = null!;

    // Connected. The shapes behind ids 2 to 5 are collapsed and exist only as connector targets,
    // so LauncherTheme's styling of them has no visible effect.
    internal Grid HudSurface = null!;
    internal Polygon OuterHex = null!;
    internal Polygon InnerHex = null!;
    internal Path MicIcon = null!;
    internal Thumb ResizeGrip = null!;
    internal FrameworkElement EditHeader = null!;
    internal Thumb MoveGrip = null!;

    private bool _contentLoaded;
    private bool _editing;

    /// <summary>A move or resize in edit mode ended; the overlay saves the new place.</summary>
    public event EventHandler? PositionCommitted;

    public VoiceHudWindow()
    {
        InitializeComponent();
        // Click-through from the start, so the indicator never takes the game's input.
        SourceInitialized += (_, _) => OverlayMapNative.SetClickThrough(new WindowInteropHelper(this).Handle, !_editing);
    }

    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        DalrivikVoiceView.Build(this);
    }

    void IComponentConnector.Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
            case 1: HudSurface = (Grid)target; break;
            case 2: OuterHex = (Polygon)target; break;
            case 3: InnerHex = (Polygon)target; break;
            // 4, the azimuth path, needs no field: nothing reads it.
            case 5: MicIcon = (Path)target; break;
            case 6:
                ResizeGrip = (Thumb)target;
                ResizeGrip.DragDelta += ResizeGrip_DragDelta;
                ResizeGrip.DragCompleted += Grip_DragCompleted;
                break;
            case 7: EditHeader = (FrameworkElement)target; break;
            case 8:
                MoveGrip = (Thumb)target;
                MoveGrip.DragDelta += MoveGrip_DragDelta;
                MoveGrip.DragCompleted += Grip_DragCompleted;
                break;
        }
    }

    /// <summary>The saved size, never below the builder's minimum (the settings' default is smaller).</summary>
    public void ApplySettings(MonsterSettings settings)
    {
        Width = Math.Max(settings.VoiceHudWidth, MinWidth);
        Height = Math.Max(settings.VoiceHudHeight, MinHeight);
    }

    /// <summary>Edit mode shows the move header and resize grip and lets the mouse reach them.</summary>
    public void SetEditMode(bool editing)
    {
        _editing = editing;
        EditHeader.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        ResizeGrip.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
        OverlayMapNative.SetClickThrough(new WindowInteropHelper(this).Handle, !editing);
    }

    /// <summary>
    /// Not running: no client. Waiting: the client runs but no game position is published, so
    /// nobody hears the player positionally. Otherwise the microphone mode the launcher set.
    /// </summary>
    internal void SetVoiceState(bool clientRunning, bool positional, string voiceMode)
    {
        var (vi, en, light) = !clientRunning ? ("Chưa kết nối", "Disconnected", "#B4C0BB")
            : !positional ? ("Đang chờ vị trí game", "Waiting for game position", "#F6BE62")
            : voiceMode == MumbleVoiceService.MutedMode ? ("Tắt mic", "Muted", "#FF536A")
            : voiceMode == MumbleVoiceService.ContinuousMode ? ("Luôn bật", "Continuous", "#67D6A2")
            : ("Nhấn để nói", "Push to Talk", "#67D6A2");
        if (VoiceStatusText.Text != DalrivikUi.String(vi, en)) DalrivikUi.SetText(VoiceStatusText, vi, en);
        StatusLight.Background = DalrivikUi.Brush(light);
        VoiceGlyph.Foreground = DalrivikUi.Brush(light);
    }

    private void MoveGrip_DragDelta(object sender, DragDeltaEventArgs eventArgs)
    {
        if (!_editing) return;
        Left += eventArgs.HorizontalChange;
        Top += eventArgs.VerticalChange;
        eventArgs.Handled = true;
    }

    private void ResizeGrip_DragDelta(object sender, DragDeltaEventArgs eventArgs)
    {
        if (!_editing) return;
        Width = Math.Max(Width + eventArgs.HorizontalChange, MinWidth);
        Height = Math.Max(Height + eventArgs.VerticalChange, MinHeight);
        eventArgs.Handled = true;
    }

    private void Grip_DragCompleted(object sender, DragCompletedEventArgs eventArgs)
    {
        if (_editing) PositionCommitted?.Invoke(this, EventArgs.Empty);
        eventArgs.Handled = true;
    }
}
