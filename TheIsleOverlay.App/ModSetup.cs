/*
 * Runs a one-time mod install in its own WPF window and returns an exit code. Run holds a named
 * mutex, so a second instance returns 0 at once. It then starts an Application that stays up until
 * the Loaded handler awaits RunAsync and calls Shutdown. RunAsync refreshes the engine pack and
 * then drives the install, passing its progress events to Report, which updates the status line,
 * the detail line and the bar. Closing the window cancels the shared token, which makes RunAsync
 * return 0 early or cuts short its wait after a failure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TheIsleOverlay.App;

/// <summary>
/// Headless mode: the one-time download of gameplay mods, shown in its own window
/// so the player can watch the mod files download.
/// </summary>
internal static class ModSetup
{
    internal static int Run()
    {
        // The mutex name is in the session-local namespace; if another process already owns it,
        // first is false and nothing is shown.
        using var single = new Mutex(true, @"Local\VNArenaLauncher.ModSetup", out var first);
        if (!first) return 0;
        // OnExplicitShutdown keeps the application alive after the window closes, so the loop ends
        // only when the Loaded handler calls Shutdown after RunAsync has produced its code.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var window = new ModSetupWindow();
        // Default exit code, replaced by RunAsync's result before Shutdown is called.
        var code = 1;
        window.Loaded += async (_, _) => { code = await window.RunAsync(); app.Shutdown(); };
        app.Run(window);
        return code;
    }
}

internal sealed class ModSetupWindow : System.Windows.Window
{
    private readonly TextBlock _status;
    private readonly TextBlock _detail;
    private readonly ProgressBar _bar;
    private readonly Button _skip;
    /// <summary>
    /// Set once the install call has returned. After that, Report changes only text, and RunAsync
    /// sets the bar itself.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// Cancelled when the window starts closing. RunAsync checks it after the pack refresh and
    /// after the install, and WaitForCloseAsync polls it.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();

    internal ModSetupWindow()
    {
        base.Title = "Dalrivik Arena - Nội dung Mods";
        base.Width = 580;
        base.Height = 330;
        base.ResizeMode = ResizeMode.NoResize;
        base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        base.ShowInTaskbar = true;
        base.Topmost = true;
        base.FontFamily = new FontFamily("Segoe UI");
        base.Background = new SolidColorBrush(Color.FromRgb(0x0C, 0x14, 0x10));
        // The icon and logo loads are wrapped so that a missing resource leaves the window without
        // that image instead of failing construction.
        try { base.Icon = new BitmapImage(new Uri("pack://application:,,,/VNArenaLauncher;component/app.ico")); } catch { }

        var panel = new StackPanel { Margin = new Thickness(34, 28, 34, 24) };

        try
        {
            panel.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/Assets/DalrivikLogo.png", UriKind.Absolute)),
                Width = 120, Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 16),
            });
        }
        catch { }

        panel.Children.Add(new TextBlock
        {
            Text = "Đang tải nội dung Mods Dalrivik Arena",
            FontSize = 19, FontWeight = System.Windows.FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xB4, 0x55)),
            Margin = new Thickness(0, 0, 0, 4),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Tải một lần cho các loài và skin mới. Lần sau mở launcher là vào game ngay.",
            FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x92, 0xA2)),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 20),
        });

        _bar = new ProgressBar
        {
            Height = 8, IsIndeterminate = true, Minimum = 0, Maximum = 100,
            Foreground = new SolidColorBrush(Color.FromRgb(0x43, 0xD0, 0x7F)),
            Background = new SolidColorBrush(Color.FromRgb(0x18, 0x24, 0x1E)),
            BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 0, 12),
        };
        panel.Children.Add(_bar);
        _status = new TextBlock
        {
            Text = "Đang chuẩn bị…", FontSize = 14,
            Foreground = new SolidColorBrush(Color.FromRgb(0xDA, 0xDE, 0xE6)),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4),
        };
        panel.Children.Add(_status);
        _detail = new TextBlock
        {
            Text = "", FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0x7D, 0x87, 0x96)),
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 18),
        };
        panel.Children.Add(_detail);

        _skip = new Button
        {
            Content = "Bỏ qua, tải sau",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Padding = new Thickness(16, 7, 16, 7), FontSize = 12.5, Cursor = System.Windows.Input.Cursors.Hand,
            Background = new SolidColorBrush(Color.FromRgb(0x18, 0x24, 0x1E)),
            Foreground = new SolidColorBrush(Color.FromRgb(0xDA, 0xDE, 0xE6)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x3A, 0x31)), BorderThickness = new Thickness(1),
        };
        // Closing before the install returns makes RunAsync return 0. During the failure wait,
        // closing only ends the wait early, and the code is still 1.
        _skip.Click += (_, _) => Close();
        panel.Children.Add(_skip);

        Content = panel;
        Closing += (_, _) => _cancel.Cancel();
    }

    internal async Task<int> RunAsync()
    {
        // Without the engine, a message is shown for 1.5 seconds and the run fails with code 1.
        if (!DalrivikModEngine.Available)
        {
            Report("Không tìm thấy bộ cài bản mod");
            await Task.Delay(1500);
            return 1;
        }
        Report("Đang kiểm tra bản cài mod…");
        // Any exception from the pack refresh is swallowed, so the install step still runs.
        try { await DalrivikEnginePack.EnsureLatestAsync(_cancel.Token); } catch { }
        if (_cancel.IsCancellationRequested) return 0;
        Report("Đang kiểm tra bản mod…");

        // These persist across events: a "note" event replaces only the detail, and any other type
        // replaces the phase and may carry a fraction in (0, 1].
        var phase = "";
        var detail = "";
        var result = await DalrivikModEngine.RunAsync("install", null, evt =>
        {
            if (evt is null || string.IsNullOrWhiteSpace(evt.Message)) return;
            double? progress = null;
            if (evt.Type == "note") detail = evt.Message;
            else
            {
                phase = evt.Message;
                if (evt.Progress is > 0 and <= 1) progress = evt.Progress.Value;
            }
            // The phase is the status line, with a percentage only when this event carried one,
            // and the latest note goes underneath. Before any phase arrives, the note itself is
            // the status line. For example, phase "Downloading" with progress 0.456 gives
            // "Downloading 46%".
            var line = phase.Length > 0 ? phase : detail;
            if (phase.Length > 0 && progress is not null)
                line += " " + (int)Math.Round(progress.Value * 100) + "%";
            var under = phase.Length > 0 ? detail : "";
            // Updates are queued on the window's dispatcher instead of touching controls directly
            // from the callback.
            Dispatcher.BeginInvoke(() => Report(line, under, progress));
        }, _cancel.Token);
        if (_cancel.IsCancellationRequested) return 0;

        // From here RunAsync sets the bar directly; Report calls still queued from the install
        // only change text.
        _finished = true;
        _bar.IsIndeterminate = false;
        if (result is not null && result.Ok)
        {
            _bar.Value = 100;
            Report(string.IsNullOrWhiteSpace(result.Message)
                ? "Nội dung Mods Dalrivik đã sẵn sàng" : result.Message);
            await Task.Delay(1600);
            return 0;
        }

        // On failure the bar is emptied, the status turns red and the button becomes a plain
        // close.
        _bar.Value = 0;
        _status.Foreground = new SolidColorBrush(Color.FromRgb(0xE2, 0x7A, 0x6A));
        Report(result is null || string.IsNullOrWhiteSpace(result.Message)
            ? "Chưa tải xong nội dung Mods" : result.Message,
            "Launcher sẽ tải tiếp khi bạn mở lên.");
        _skip.Content = "Đóng";
        // The failure message stays up to 20 seconds unless the window is closed sooner; either
        // way the code is 1.
        await WaitForCloseAsync(TimeSpan.FromSeconds(20));
        return 1;
    }

    private async Task WaitForCloseAsync(TimeSpan limit)
    {
        // Polls every 200 ms, so an early close is noticed within about that interval.
        var deadline = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < deadline && !_cancel.IsCancellationRequested)
            await Task.Delay(200);
    }

    private void Report(string line, string? under = null, double? progress = null)
    {
        _status.Text = line ?? "";
        _detail.Text = under ?? "";
        if (_finished) return;
        // A fraction makes the bar determinate; for example, 0.456 sets the value to 46.
        if (progress is not null)
        {
            _bar.IsIndeterminate = false;
            _bar.Value = Math.Round(progress.Value * 100);
        }
        else if (!_bar.IsIndeterminate && _bar.Value <= 0)
        {
            // Steps without a measurable fraction keep the bar alive
            // instead of freezing at 0.
            _bar.IsIndeterminate = true;
        }
    }
}
