using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TheIsleOverlay.App;

/// <summary>
/// The "night" curtain: a borderless black window covering the display,
/// kept at Opacity 0 when not needed. Opacity eases from 0 (invisible) to
/// a maximum of 0.95 so it can never fully black out the monitor.
///
/// The window is non-interactive. WS_EX_TRANSPARENT puts it in hit-test
/// passthrough as soon as its handle exists, before it is first shown.
/// </summary>
public sealed class NightOverlayWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x08000000;

    // Duration of every opacity fade, up or down.
    internal static readonly TimeSpan FadeDuration = TimeSpan.FromSeconds(3);

    internal double TargetOpacity { get; private set; }

    public NightOverlayWindow()
    {
        DalrivikUi.Install(this, true);
        // Pure-black alpha surface — Opacity 0 is the fully invisible state,
        // easing up to 0.95 so the game never fully blacks out.
        Background = Brushes.Black;
        Opacity = 0;
        ShowActivated = false;
        ShowInTaskbar = false;
        Focusable = false;
        IsHitTestVisible = false;
        ResizeMode = ResizeMode.NoResize;
        // The handle exists only from SourceInitialized on, which is still before the first show.
        SourceInitialized += delegate { ApplyClickThrough(); };
    }

    /// <summary>
    /// Moves and sizes the curtain to the given display bounds. Degenerate
    /// bounds are ignored, as are changes below half a pixel. A value still
    /// unset (NaN) compares false, so the tests are negated to apply it.
    /// </summary>
    internal void Place(Rect bounds)
    {
        if (bounds.Width < 1 || bounds.Height < 1)
            return;

        if (!(Math.Abs(Left - bounds.Left) < 0.5)) Left = bounds.Left;
        if (!(Math.Abs(Top - bounds.Top) < 0.5)) Top = bounds.Top;
        if (!(Math.Abs(Width - bounds.Width) < 0.5)) Width = bounds.Width;
        if (!(Math.Abs(Height - bounds.Height) < 0.5)) Height = bounds.Height;
    }

    /// <summary>
    /// Eases to the target opacity, clamped to 0..0.95 so the curtain can
    /// darken hard but never fully black out the monitor. Fading to 0 hides
    /// the window once the fade completes.
    /// </summary>
    internal void FadeTo(double target)
    {
        // NaN or infinite input counts as 0, so it fades out.
        target = Math.Clamp(double.IsFinite(target) ? target : 0, 0, 0.95);
        // Skips a repeat of the current target (within 0.005, e.g. 0.5 after 0.503). A zero target
        // still runs while the window is visible, so the fade-out and hide always happen.
        if (Math.Abs(target - TargetOpacity) < 0.005 && (target > 0 || !IsVisible))
            return;

        TargetOpacity = target;
        DoubleAnimation animation = new(target, FadeDuration)
        {
            FillBehavior = FillBehavior.HoldEnd
        };

        // On close, hide once fully transparent so a stale black tail
        // can't linger over the desktop.
        if (target <= 0)
        {
            animation.Completed += delegate
            {
                // A later FadeTo may have raised the target before this fade ended. Hide only if
                // zero is still the goal.
                if (TargetOpacity <= 0 && IsVisible)
                    Hide();
            };
        }

        BeginAnimation(OpacityProperty, animation);
    }

    /// <summary>Instantly removes the curtain.</summary>
    internal void HideNow()
    {
        TargetOpacity = 0;
        // Clears the held animation first. Otherwise its held end value would override the Opacity
        // set on the next line.
        BeginAnimation(OpacityProperty, null);
        Opacity = 0;
        if (IsVisible)
            Hide();
    }

    private void ApplyClickThrough()
    {
        nint windowHandle = new WindowInteropHelper(this).Handle;
        if (windowHandle == IntPtr.Zero)
            return;

        // ORs into the existing extended styles so the ones WPF already set are kept.
        int exStyle = GetWindowLong(windowHandle, GwlExStyle);
        SetWindowLong(
            windowHandle,
            GwlExStyle,
            exStyle | WsExTransparent | WsExToolWindow | WsExNoActivate);
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint window, int index, int value);
}
