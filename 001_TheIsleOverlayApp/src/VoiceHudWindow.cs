using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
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

    // Connected. The theme was written for an older hexagon look; the builder now hands it
    // collapsed stand-in shapes (ids 2 to 5), so its styling lands on invisible parts.
    internal Grid HudSurface = null!;
    internal Polygon OuterHex = null!;
    internal Polygon InnerHex = null!;
    internal Path MicIcon = null!;
    internal Thumb ResizeGrip = null!;
    internal FrameworkElement EditHeader = null!;
    internal Thumb MoveGrip = null!;

    private bool _contentLoaded;

    public VoiceHudWindow()
    {
        InitializeComponent();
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
            // 4 is the old azimuth path, which nothing reads; 5, the speaking path, stands where
            // the microphone glyph was.
            case 5: MicIcon = (Path)target; break;
            case 6: ResizeGrip = (Thumb)target; break;
            case 7: EditHeader = (FrameworkElement)target; break;
            case 8: MoveGrip = (Thumb)target; break;
        }
    }
}
