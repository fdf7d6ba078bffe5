using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TheIsleOverlay.LocalTelemetry;

namespace TheIsleOverlay.App;

/// <summary>
/// The HUD station page: starts, watches and stops the overlay process, saves the HUD toggles and
/// passes them to the running overlay, and opens The Isle through Steam behind the boot cover.
/// </summary>
public partial class HomeWindow
{
    private const string GameProcessName = "TheIsleClient-Win64-Shipping";
    private const string GameName = "The Isle";
    private static readonly TimeSpan GameWindowPollInterval = TimeSpan.FromMilliseconds(500);
    // Past this the cover gives up waiting, so a game that never comes up does not stay hidden.
    private static readonly TimeSpan GameWindowTimeout = TimeSpan.FromMinutes(3);

    private Process? _overlayProcess;
    private bool _overlayStarting;
    // Set while the HUD guard holds the overlay stopped, so it comes back once the guard clears.
    private bool _overlayPausedByGuard;
    private BootCoverWindow? _bootCover;

    /// <summary>
    /// The overlay's command line as Program reads it; the Steam id is left out when nobody is
    /// signed in.
    /// </summary>
    internal static IReadOnlyList<string> OverlayArguments(int parentProcessId, string? steamId)
    {
        var arguments = new List<string> { "--overlay", "--parent-pid", parentProcessId.ToString(CultureInfo.InvariantCulture) };
        if (!string.IsNullOrWhiteSpace(steamId))
        {
            arguments.Add("--steam-id");
            arguments.Add(steamId);
        }
        return arguments;
    }

    /// <summary>
    /// The Steam app id of the first installed app named The Isle, read from Steam's app manifests
    /// (the code names the game, not its id); null when none is installed.
    /// </summary>
    internal static string? FindGameAppId(IEnumerable<string> manifests)
    {
        foreach (var manifest in manifests)
        {
            var name = Regex.Match(manifest, "\"name\"\\s+\"([^\"]*)\"");
            var appId = Regex.Match(manifest, "\"appid\"\\s+\"(\\d+)\"");
            if (name.Success && appId.Success && name.Groups[1].Value == GameName) return appId.Groups[1].Value;
        }
        return null;
    }

    private void Station_Loaded(object sender, RoutedEventArgs e)
    {
        ShowMapCheck.IsChecked = _settings.ShowMap;
        ShowHealthHudCheck.IsChecked = _settings.ShowHealthHud;
        ShowKillFeedCheck.IsChecked = _settings.ShowKillFeed;
        ShowDamageCheck.IsChecked = _settings.ShowDamageNumbers;
        ShowPrimeHudCheck.IsChecked = _settings.ShowPrimeHud;
        ShowZonesOnMinimapCheck.IsChecked = _settings.ShowZonesOnMinimap;
        ShowBossCheck.IsChecked = _settings.ShowBoss;
        HealthHudModeInput.SelectedValue = _settings.HealthHudMode;
        // The builder does not pass these three to Connect, so their clicks are hooked here.
        ShowPrimeHudCheck.Click += HudToggle_Click;
        ShowZonesOnMinimapCheck.Click += HudToggle_Click;
        ShowBossCheck.Click += HudToggle_Click;
        HudBlockedChanged += Station_HudBlockedChanged;
        ShowOverlayState(running: false, loading: false);
    }

    /// <summary>
    /// The HUD guard pauses the HUD while another HUD, a packet capturer or a foreign overlay runs:
    /// the overlay is stopped, and started again when the guard clears.
    /// </summary>
    private void Station_HudBlockedChanged()
    {
        if (HudBlocked && _overlayProcess is { } running)
        {
            _overlayPausedByGuard = true;
            StopOverlay(running);
        }
        else if (!HudBlocked && _overlayPausedByGuard)
        {
            _overlayPausedByGuard = false;
            if (_overlayProcess is null) StartOverlay();
        }
        ShowHudBlocked();
    }

    /// <summary>Shows the guard's block in the status line; true while it holds.</summary>
    private bool ShowHudBlocked()
    {
        if (HudBlocked) DalrivikUi.SetText(GlobalStatus, "ANTICHEAT · ĐÃ CHẶN HUD KHÁC ĐANG CHẠY");
        return HudBlocked;
    }

    /// <summary>Click rather than Checked, so loading the saved values above saves nothing.</summary>
    private void HudToggle_Click(object sender, RoutedEventArgs e)
    {
        var shown = ((CheckBox)sender).IsChecked == true;
        SaveSettings(settings =>
            sender == ShowMapCheck ? settings with { ShowMap = shown }
            : sender == ShowHealthHudCheck ? settings with { ShowHealthHud = shown }
            : sender == ShowKillFeedCheck ? settings with { ShowKillFeed = shown }
            : sender == ShowDamageCheck ? settings with { ShowDamageNumbers = shown }
            : sender == ShowPrimeHudCheck ? settings with { ShowPrimeHud = shown }
            : sender == ShowZonesOnMinimapCheck ? settings with { ShowZonesOnMinimap = shown }
            : settings with { ShowBoss = shown });
        SendToOverlay(OverlayCommandChannel.ReloadSettings);
    }

    private void HealthHudModeInput_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (HealthHudModeInput.SelectedValue is not string mode || mode == _settings.HealthHudMode) return;
        SaveSettings(settings => settings with { HealthHudMode = mode });
        SendToOverlay(OverlayCommandChannel.ReloadSettings);
    }

    private void EditOverlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_overlayProcess is null)
        {
            // Edit mode lives in the overlay, so it has to run first.
            GlobalStatus.Text = LauncherLocalization.Text("Bật Start Overlay, rồi bấm CHỈNH SỬA OVERLAY hoặc nhấn F9 trong game. Kéo map/HUD và kéo góc để đổi kích thước. Bấm LƯU hoặc nhấn F9 lần nữa để lưu.");
            return;
        }
        SendToOverlay(OverlayCommandChannel.EnterEditMode);
    }

    /// <summary>
    /// Only while the overlay runs (it reads the settings file when it starts), and off the UI
    /// thread, since a send waits up to a second for the overlay's pipe.
    /// </summary>
    private void SendToOverlay(string command)
    {
        if (_overlayProcess is null) return;
        _ = Task.Run(() => OverlayCommandChannel.Send(command));
    }

    /// <summary>Starts the overlay, or stops it when it runs.</summary>
    private async void OpenMapButton_Click(object sender, RoutedEventArgs e)
    {
        if (_overlayProcess is { } running)
        {
            StopOverlay(running);
            return;
        }
        if (_overlayStarting || ShowHudBlocked()) return;
        _overlayStarting = true;
        OpenMapButton.IsEnabled = false;
        ShowOverlayState(running: false, loading: true);
        try
        {
            // Opening a capture device can take a moment, so the check stays off the UI thread.
            var availability = await Task.Run(NpcapLocalMovementSource.CheckAvailability);
            // The guard is asked again: it may have signalled during the check or the dialog.
            if (!availability.IsAvailable && new NpcapRequiredWindow(new NpcapSetupService()) { Owner = this }.ShowDialog() != true
                || ShowHudBlocked())
            {
                ShowOverlayState(running: false, loading: false);
                return;
            }
            StartOverlay();
        }
        finally
        {
            _overlayStarting = false;
            OpenMapButton.IsEnabled = true;
        }
    }

    private void StartOverlay()
    {
        Process process;
        try
        {
            var startInfo = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("The launcher's own path is unknown."))
            {
                UseShellExecute = false,
            };
            foreach (var argument in OverlayArguments(Environment.ProcessId, Session?.User.SteamId))
                startInfo.ArgumentList.Add(argument);
            process = Process.Start(startInfo) ?? throw new InvalidOperationException("The overlay did not start.");
        }
        catch (Exception failure) when (failure is Win32Exception or InvalidOperationException)
        {
            ShowOverlayState(running: false, loading: false);
            GlobalStatus.Text = failure.Message;
            return;
        }
        _overlayProcess = process;
        // Set after the start: an overlay that is already gone still raises Exited.
        process.Exited += (_, _) => Dispatcher.BeginInvoke(() => OverlayExited(process));
        process.EnableRaisingEvents = true;
        ShowOverlayState(running: true, loading: true);
        _ = WatchOverlayLoadingAsync(process);
    }

    /// <summary>The loading bar stays until the overlay's message loop first goes idle.</summary>
    private async Task WatchOverlayLoadingAsync(Process process)
    {
        await Task.Run(() =>
        {
            try { process.WaitForInputIdle(30000); }
            catch (InvalidOperationException) { }
        });
        if (_overlayProcess == process) ShowOverlayState(running: true, loading: false);
    }

    private static void StopOverlay(Process process)
    {
        // The overlay has no stop command, and as a window kept out of the taskbar it has no main
        // window to close; its exit reaches OverlayExited as any other.
        try { process.Kill(entireProcessTree: true); }
        catch (Exception failure) when (failure is InvalidOperationException or Win32Exception) { }
    }

    private void OverlayExited(Process process)
    {
        if (_overlayProcess != process) return;
        _overlayProcess = null;
        process.Dispose();
        ShowOverlayState(running: false, loading: false);
    }

    private void ShowOverlayState(bool running, bool loading)
    {
        OverlayStatusDot.Fill = DalrivikUi.Brush(loading ? "#F6BE62" : running ? "#C6F36B" : "#687E72");
        if (loading) DalrivikUi.SetText(OverlayProcessStatus, "ĐANG TẢI...", "LOADING...");
        else if (running) DalrivikUi.SetText(OverlayProcessStatus, "HUD ĐANG CHẠY", "HUD RUNNING");
        else DalrivikUi.SetText(OverlayProcessStatus, "HUD ĐANG TẮT", "HUD OFF");
        OverlayLoadingProgress.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        // The kit's button holds its icon and then its label.
        var label = ((Panel)OpenMapButton.Content).Children.OfType<TextBlock>().Last();
        if (running) DalrivikUi.SetText(label, "TẮT OVERLAY", "STOP OVERLAY");
        else DalrivikUi.SetText(label, "Bật HUD", "Start HUD");
    }

    private async void LaunchGameButton_Click(object sender, RoutedEventArgs e)
    {
        LaunchGameButton.IsEnabled = false;
        try
        {
            // The launcher's identity must be final before the game starts; hashing the exe
            // blocks, so it runs off the UI thread.
            await Task.Run(LauncherSelfIdentity.EnsureComputed);
            var appId = await Task.Run(() => FindGameAppId(SteamAppManifests()));
            if (appId is null)
            {
                GlobalStatus.Text = DalrivikUi.String("Không tìm thấy The Isle trong thư viện Steam", "The Isle was not found in the Steam library");
                return;
            }
            // No server address is named anywhere, so Steam starts the game and the player joins
            // from there.
            Process.Start(new ProcessStartInfo("steam://rungameid/" + appId) { UseShellExecute = true })?.Dispose();
            _bootCover ??= new BootCoverWindow();
            _bootCover.Place(new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight));
            _bootCover.SetStatus(DalrivikUi.String("Đang mở The Isle…", "Opening The Isle…"));
            _bootCover.ShowCover();
            if (await WaitForGameWindowAsync()) _bootCover.FadeOut();
            else _bootCover.HideNow();
        }
        catch (Exception failure) when (failure is Win32Exception or IOException or UnauthorizedAccessException)
        {
            // A Steam library that cannot be read, or no handler for steam:// (Steam missing).
            GlobalStatus.Text = failure.Message;
        }
        finally
        {
            LaunchGameButton.IsEnabled = true;
        }
    }

    private static async Task<bool> WaitForGameWindowAsync()
    {
        var deadline = DateTime.UtcNow + GameWindowTimeout;
        while (DateTime.UtcNow < deadline)
        {
            var processes = Process.GetProcessesByName(GameProcessName);
            var windowUp = processes.Any(process => process.MainWindowHandle != IntPtr.Zero);
            foreach (var process in processes) process.Dispose();
            if (windowUp) return true;
            await Task.Delay(GameWindowPollInterval);
        }
        return false;
    }

    /// <summary>
    /// The app manifests of every Steam library: Steam's own folder, which libraryfolders.vdf also
    /// lists, and the other library folders named there.
    /// </summary>
    private static IEnumerable<string> SteamAppManifests()
    {
        using var steam = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
        if (steam?.GetValue("SteamPath") is not string steamPath) yield break;
        var libraries = new List<string> { steamPath };
        var folders = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        if (File.Exists(folders))
        {
            foreach (Match path in Regex.Matches(File.ReadAllText(folders), "\"path\"\\s+\"([^\"]+)\""))
                libraries.Add(path.Groups[1].Value.Replace(@"\\", @"\"));
        }
        foreach (var library in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(library, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (var manifest in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
                yield return File.ReadAllText(manifest);
        }
    }
}
