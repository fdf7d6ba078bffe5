/*
 * Shows a full-screen black cover with a logo, brand text, bilingual tip text, and status and hint
 * lines that callers fill in. The owner positions it with Place and reveals it with ShowCover,
 * which fades it in over 350 ms and starts a 400 ms timer that keeps pushing the window to the top
 * of the z-order. It leaves through FadeOut, a 600 ms fade that ends in HideNow, or through
 * HideNow directly. HideNow is the only place that stops the timer. The window never takes focus:
 * ShowActivated is false, and once the handle exists its extended style gains the tool-window and
 * no-activate flags.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace TheIsleOverlay.App;

public sealed class BootCoverWindow : Window
{
    /// <summary>
    /// Win32 index of the extended window style, read and written by GetWindowLong and
    /// SetWindowLong in ApplyNoActivate.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x80;
    private const int WsExNoActivate = 0x8000000;
    /// <summary>
    /// SetWindowPos flags that keep the current size and position and skip activation, so only the
    /// z-order changes.
    /// </summary>
    private const uint SwpNoSize = 0x0001, SwpNoMove = 0x0002, SwpNoActivate = 0x0010;
    /// <summary>
    /// HWND_TOPMOST sentinel (-1), passed as insertAfter to place the window in the topmost band.
    /// </summary>
    private static readonly IntPtr HwndTopmost = new(-1);
    private readonly TextBlock _status;
    private readonly TextBlock _hint;
    /// <summary>
    /// Re-raises the cover every 400 ms while it is shown; ShowCover starts it and only HideNow
    /// stops it.
    /// </summary>
    private readonly DispatcherTimer _keepOnTop;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(
        IntPtr window,
        IntPtr insertAfter,
        int x,
        int y,
        int cx,
        int cy,
        uint flags);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr window, int index, int value);

    public BootCoverWindow()
    {
        DalrivikUi.Install(this, animated: true);
        Background = Brushes.Black;
        // The window starts fully transparent, so the first ShowCover fades in from 0.
        Opacity = 0;
        ShowActivated = false;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        // Extended styles can only be changed once the HWND exists, which is why this waits for
        // SourceInitialized.
        SourceInitialized += (_, _) => ApplyNoActivate();
        _keepOnTop = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        // DispatcherTimer ticks on the UI thread, so RaiseAboveGame can set window properties
        // directly.
        _keepOnTop.Tick += (_, _) => RaiseAboveGame();

        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // If building the image throws, only the logo is left out; the brand and text lines below
        // are still added.
        try
        {
            var logo = new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/Assets/DalrivikLogo.png")),
                Width = 220,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 28)
            };
            stack.Children.Add(logo);
        }
        catch
        {
            // Logo optional if pack resource missing.
        }

        var brand = new TextBlock
        {
            Text = "DALRIVIK ARENA",
            FontSize = 30,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xB4, 0x55)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 10)
        };
        stack.Children.Add(brand);
        var tip = new TextBlock
        {
            Text = "Đang đưa bạn vào máy chủ, không cần bấm gì",
            FontSize = 17,
            Foreground = new SolidColorBrush(Color.FromRgb(0xDA, 0xDE, 0xE6)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4)
        };
        stack.Children.Add(tip);
        var tipEn = new TextBlock
        {
            Text = "Taking you to the server - nothing to click",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x92, 0xA2)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 26)
        };
        stack.Children.Add(tipEn);

        // Starts empty until SetStatus runs; the 760 cap with wrapping keeps long messages inside
        // the centred column.
        _status = new TextBlock
        {
            Text = "",
            FontSize = 15,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xB4, 0x55)),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 760,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 18)
        };
        stack.Children.Add(_status);

        // Starts empty until SetHint runs.
        _hint = new TextBlock
        {
            Text = "",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0xA4, 0xB4)),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        stack.Children.Add(_hint);

        var root = new Grid();
        root.Background = Brushes.Black;
        root.Children.Add(stack);
        Content = root;
    }

    /// <summary>
    /// A null argument is stored as an empty string, so passing null clears the line; SetHint below
    /// does the same.
    /// </summary>
    internal void SetStatus(string text) => _status.Text = text ?? "";

    internal void SetHint(string text) => _hint.Text = text ?? "";

    internal void Place(Rect bounds)
    {
        // Bounds smaller than one unit in either dimension are ignored and the previous placement
        // is kept; Rect.Empty, whose width is negative infinity, is skipped the same way.
        if (bounds.Width < 1 || bounds.Height < 1)
        {
            return;
        }

        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
    }

    internal void ShowCover()
    {
        if (!IsVisible)
        {
            // Show is called only when hidden, so ShowCover can be repeated while the cover is
            // already up.
            Show();
        }

        // Clearing the running animation first lets a repeated ShowCover fade from the current
        // opacity instead of fighting a pending fade-out and its hide. The current opacity is read
        // before that, since clearing drops it back to the base value.
        var current = Opacity;
        BeginAnimation(OpacityProperty, null);
        // For example, if a fade-out has reached 0.4, this animates 0.4 to 1 over the full 350 ms;
        // HoldEnd keeps the opacity at 1 afterwards.
        var fade = new DoubleAnimation(current, 1, new Duration(TimeSpan.FromMilliseconds(350)))
        {
            FillBehavior = FillBehavior.HoldEnd
        };
        BeginAnimation(OpacityProperty, fade);
        // Raises at once instead of waiting 400 ms for the first timer tick.
        RaiseAboveGame();
        _keepOnTop.Start();
    }

    /// <summary>
    /// Re-applies Topmost + HWND_TOPMOST so the cover draws above the
    /// fullscreen D3D swapchain.
    /// </summary>
    private void RaiseAboveGame()
    {
        // Ticks that arrive while the window is not visible do nothing.
        if (!IsVisible)
        {
            return;
        }

        // Any exception from the property set or the interop call is swallowed, so a timer tick
        // never throws into the dispatcher.
        try
        {
            // Topmost is written only when it has been cleared, so most ticks change no WPF
            // property.
            if (!Topmost)
            {
                Topmost = true;
            }

            var handle = new WindowInteropHelper(this).Handle;
            // The handle is zero until the window's source has been created.
            if (handle != IntPtr.Zero)
            {
                SetWindowPos(handle, HwndTopmost, 0, 0, 0, 0,
                    SwpNoMove | SwpNoSize | SwpNoActivate);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing when hidden. The To-only animation starts from the current animated opacity,
    /// and the keep-on-top timer keeps running through the fade until HideNow stops it.
    /// </summary>
    internal void FadeOut()
    {
        if (!IsVisible)
        {
            return;
        }

        var fade = new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(600)))
        {
            FillBehavior = FillBehavior.HoldEnd
        };
        fade.Completed += (_, _) => HideNow();
        BeginAnimation(OpacityProperty, fade);
    }

    internal void HideNow()
    {
        _keepOnTop.Stop();
        // The HoldEnd animation must be removed first, or it would keep overriding the local
        // Opacity value; resetting to 0 makes the next ShowCover fade in from invisible.
        BeginAnimation(OpacityProperty, null);
        Opacity = 0;
        if (IsVisible)
        {
            Hide();
        }
    }

    /// <summary>
    /// Adds the flags with OR, so existing extended styles are kept. The tool-window flag keeps the
    /// window off the taskbar and out of Alt+Tab, and no-activate stops clicks from taking focus
    /// from the foreground window.
    /// </summary>
    private void ApplyNoActivate()
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var style = GetWindowLong(handle, GwlExStyle);
        SetWindowLong(handle, GwlExStyle, style | WsExToolWindow | WsExNoActivate);
    }

}
