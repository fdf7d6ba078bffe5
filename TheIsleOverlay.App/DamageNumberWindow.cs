using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace TheIsleOverlay.App;

/// <summary>
/// The floating damage numbers over the game: a click-through strip over the middle of the screen,
/// where the own creature stands in the game's third-person view; each hit rises from its bottom
/// and fades out. LauncherTheme.ApplyDamageNumbers only sets its font.
/// </summary>
public sealed class DamageNumberWindow : Window
{
    private const double SurfaceWidth = 240;
    private const double SurfaceHeight = 200;
    private static readonly TimeSpan Lifetime = TimeSpan.FromMilliseconds(1100);

    private readonly Canvas _surface = new() { Width = SurfaceWidth, Height = SurfaceHeight };
    private int _lane;

    public DamageNumberWindow()
    {
        DalrivikUi.Install(this, true);
        Width = SurfaceWidth;
        Height = SurfaceHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowActivated = false;
        Focusable = false;
        IsHitTestVisible = false;
        Content = _surface;
        SourceInitialized += (_, _) => OverlayMapNative.SetClickThrough(new WindowInteropHelper(this).Handle, true);
    }

    internal void AddDamage(double value)
    {
        var number = new TextBlock
        {
            Text = Math.Round(value).ToString("0", CultureInfo.InvariantCulture),
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = DalrivikUi.Brush("#F5D061"),
        };
        // Five lanes side by side, so a burst of hits does not print every number on one spot.
        Canvas.SetLeft(number, SurfaceWidth / 2 - 20 + ((_lane++ % 5) - 2) * 28);
        Canvas.SetTop(number, SurfaceHeight - 40);
        _surface.Children.Add(number);

        var rise = new DoubleAnimation(SurfaceHeight - 40, 20, Lifetime)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // Fully visible for the first third, then fades while it keeps rising.
        var fade = new DoubleAnimation(1, 0, Lifetime - Lifetime / 3) { BeginTime = Lifetime / 3 };
        fade.Completed += (_, _) => _surface.Children.Remove(number);
        number.BeginAnimation(Canvas.TopProperty, rise);
        number.BeginAnimation(OpacityProperty, fade);
    }
}
