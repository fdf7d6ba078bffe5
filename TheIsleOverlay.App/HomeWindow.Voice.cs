using System.Windows;
using System.Windows.Controls;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

/// <summary>
/// The voice page: "Connect Voice" installs and configures Mumble, then follows the server's
/// HUD state, connecting while the player may talk and disconnecting when they leave the server;
/// the microphone mode, its three hotkeys, the devices and the in-game indicator are saved here.
/// </summary>
public partial class HomeWindow
{
    internal const string VoiceNotConfiguredText = "VOICE CHƯA ĐƯỢC CẤU HÌNH TRÊN MÁY CHỦ";
    internal const string VoiceWaitingText = "ĐANG CHỜ BẠN VÀO SERVER CYROVIO · VOICE SẼ TỰ KẾT NỐI";
    private const string VoiceLeftServerText = "ĐÃ NGẮT VOICE VÌ BẠN KHÔNG CÒN Ở TRONG SERVER CYROVIO";
    // PlatformClient's own default poll interval.
    private static readonly TimeSpan VoicePollInterval = TimeSpan.FromSeconds(2);

    private CancellationTokenSource? _voiceStop;
    private Task _voiceLoop = Task.CompletedTask;
    private MumbleVoiceService? _voice;
    private bool _voiceConnected;
    private GlobalHotkeyService? _pttHotkey;
    private GlobalHotkeyService? _continuousHotkey;
    private GlobalHotkeyService? _muteHotkey;

    /// <summary>
    /// Null when voice may connect now; else why not: the server has no voice, or its HUD state
    /// (live, fresh and allowed, PlatformClient's rule) does not let this player talk yet.
    /// </summary>
    internal static string? VoiceBlockedText(LauncherConfig? config, LauncherHudState? hud) =>
        config is not { VoiceAvailable: true } ? VoiceNotConfiguredText
        : hud is not { VoiceAllowed: true } ? VoiceWaitingText
        : null;

    private void Voice_Loaded(object sender, RoutedEventArgs e)
    {
        foreach (var (combo, devices, selected) in new[]
                 {
                     (VoiceInputDeviceInput, WindowsAudioDeviceService.GetCaptureDevices(), _settings.VoiceInputDeviceId),
                     (VoiceOutputDeviceInput, WindowsAudioDeviceService.GetRenderDevices(), _settings.VoiceOutputDeviceId),
                 })
        {
            combo.DisplayMemberPath = nameof(AudioDeviceChoice.Name);
            combo.SelectedValuePath = nameof(AudioDeviceChoice.Id);
            combo.ItemsSource = devices;
            combo.SelectedValue = selected;
            // A saved device that is gone falls back to the Windows default, the first entry.
            if (combo.SelectedIndex < 0) combo.SelectedIndex = 0;
        }
        PttModeRadio.IsChecked = _settings.VoiceMode == MumbleVoiceService.PushToTalkMode;
        ContinuousModeRadio.IsChecked = _settings.VoiceMode == MumbleVoiceService.ContinuousMode;
        MutedModeRadio.IsChecked = _settings.VoiceMode == MumbleVoiceService.MutedMode;
        ShowVoiceHudCheck.IsChecked = _settings.ShowVoiceHud;
        VoicePttHotkeyInput.Hotkey = _settings.VoicePushToTalkHotkey;
        VoiceContinuousHotkeyInput.Hotkey = _settings.VoiceContinuousHotkey;
        VoiceMuteHotkeyInput.Hotkey = _settings.VoiceMuteHotkey;
        DalrivikUi.SetText(MumbleBridgeStatus, MumbleVoiceService.ResolveClientExecutable() is null
            ? "CHƯA CÀI MUMBLE · BẤM NÚT ĐỂ LAUNCHER TỰ CÀI"
            : "VOICE CHƯA KẾT NỐI");
        SessionChanged += Voice_SessionChanged;
    }

    private void Voice_Closed(object? sender, EventArgs e)
    {
        // Program stops Mumble itself once the window is gone.
        _voiceStop?.Cancel();
        UnregisterVoiceHotkeys();
    }

    private void Voice_SessionChanged()
    {
        if (Session is null) _ = StopVoiceAsync("Đăng nhập Steam để tiếp tục");
    }

    /// <summary>Connects, or disconnects while voice is on (waiting or connected).</summary>
    private async void JoinVoiceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_voiceStop is not null)
        {
            await StopVoiceAsync("VOICE CHƯA KẾT NỐI");
            return;
        }
        if (Session is not { } session)
        {
            DalrivikUi.SetText(MumbleBridgeStatus, "Đăng nhập Steam để tiếp tục");
            return;
        }
        if (VoiceBlockedText(Config, null) == VoiceNotConfiguredText)
        {
            DalrivikUi.SetText(MumbleBridgeStatus, VoiceNotConfiguredText);
            return;
        }
        if (MumbleVoiceService.BuildConnectUrl(Config!.VoiceUrl, session.User.DisplayName) is not { } connectUrl)
        {
            DalrivikUi.SetText(MumbleBridgeStatus, "Mumble URL phải có dạng mumble://host:port/channel");
            return;
        }
        JoinVoiceButton.IsEnabled = false;
        try
        {
            var executable = MumbleVoiceService.ResolveClientExecutable();
            if (executable is null)
            {
                var result = await new MumbleSetupService().InstallAsync(new Progress<MumbleSetupProgress>(ShowMumbleSetupProgress));
                DalrivikUi.SetText(MumbleBridgeStatus, result.Message);
                if (result.Outcome != MumbleSetupOutcome.Ready) return;
                executable = MumbleVoiceService.ResolveClientExecutable();
                if (executable is null)
                {
                    DalrivikUi.SetText(MumbleBridgeStatus, "Không tìm thấy Mumble client");
                    return;
                }
            }
            _voice = new MumbleVoiceService(executable);
            var stop = new CancellationTokenSource();
            _voiceStop = stop;
            ShowVoiceButton(on: true);
            _voiceLoop = VoiceLoopAsync(_voice, executable, connectUrl, stop);
        }
        finally
        {
            JoinVoiceButton.IsEnabled = true;
        }
    }

    private void ShowMumbleSetupProgress(MumbleSetupProgress progress)
    {
        var percent = progress.Percent is { } value ? $" · {value}%" : string.Empty;
        DalrivikUi.SetText(MumbleBridgeStatus,
            LauncherLocalization.Text(progress.Label, "vi") + percent,
            LauncherLocalization.Text(progress.Label, "en") + percent);
    }

    /// <summary>
    /// Polls the HUD state until stopped: connects when the player may talk, disconnects when they
    /// may not any more. A failed poll changes nothing, so a network hiccup keeps the call.
    /// </summary>
    private async Task VoiceLoopAsync(MumbleVoiceService voice, string executable, string connectUrl, CancellationTokenSource stop)
    {
        // The state text last shown, so each is shown once and the mode and talk texts stay.
        string? shown = null;
        void Show(string text)
        {
            if (shown == text) return;
            shown = text;
            DalrivikUi.SetText(MumbleBridgeStatus, text);
        }
        string? ended = null;
        try
        {
            while (true)
            {
                LauncherHudState? hud = null;
                try
                {
                    hud = await Platform.GetHudStateAsync(stop.Token);
                }
                catch (Exception failure) when (!stop.IsCancellationRequested)
                {
                    MumbleBridgeStatus.Text = AccountErrorText(failure);
                    shown = null;
                }
                var blocked = VoiceBlockedText(Config, hud);
                if (_voiceConnected && !MumbleVoiceService.IsClientRunning())
                {
                    // The player quit Mumble; it is not started behind their back again.
                    _voiceConnected = false;
                    ended = "VOICE ĐÃ NGẮT KẾT NỐI";
                    return;
                }
                if (hud is not null && blocked is null && !_voiceConnected)
                {
                    Show("ĐANG KẾT NỐI VOICE...");
                    await WindowsAudioDeviceService.EnsureMumbleConfigurationAsync(_settings.VoiceInputDeviceId, _settings.VoiceOutputDeviceId, executable, stop.Token);
                    // Set before the client starts, so a stop or a failure from here on closes it.
                    _voiceConnected = true;
                    await voice.ConnectAsync(connectUrl, _settings.VoiceMode, stop.Token);
                    RegisterVoiceHotkeys();
                    Show("ĐÃ KẾT NỐI");
                }
                else if (hud is not null && blocked is null)
                {
                    Show("ĐÃ KẾT NỐI");
                }
                else if (hud is not null && _voiceConnected)
                {
                    _voiceConnected = false;
                    UnregisterVoiceHotkeys();
                    await MumbleVoiceService.DisconnectAsync(stop.Token);
                    Show(VoiceLeftServerText);
                }
                // The left-server text stays up until voice connects again.
                else if (hud is not null && shown != VoiceLeftServerText)
                {
                    Show(blocked!);
                }
                await Task.Delay(VoicePollInterval, stop.Token);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
        }
        catch (Exception failure)
        {
            // Connecting failed (devices, settings file, the client): voice turns off with the reason.
            ended = failure.Message;
        }
        finally
        {
            UnregisterVoiceHotkeys();
            if (_voiceConnected)
            {
                _voiceConnected = false;
                try { await MumbleVoiceService.DisconnectAsync(CancellationToken.None); }
                catch (InvalidOperationException failure) { ended ??= failure.Message; }
            }
            // Ended by itself rather than by StopVoiceAsync, which resets the page on its own.
            if (_voiceStop == stop)
            {
                _voiceStop = null;
                stop.Dispose();
                ShowVoiceButton(on: false);
                if (ended is not null) DalrivikUi.SetText(MumbleBridgeStatus, ended);
            }
        }
    }

    private async Task StopVoiceAsync(string message)
    {
        if (_voiceStop is not { } stop) return;
        _voiceStop = null;
        JoinVoiceButton.IsEnabled = false;
        DalrivikUi.SetText(MumbleBridgeStatus, "ĐANG NGẮT KẾT NỐI...");
        stop.Cancel();
        // The loop disconnects the client it connected before it ends.
        await _voiceLoop;
        stop.Dispose();
        ShowVoiceButton(on: false);
        DalrivikUi.SetText(MumbleBridgeStatus, message);
        JoinVoiceButton.IsEnabled = true;
    }

    private void ShowVoiceButton(bool on)
    {
        // The kit's button holds its icon and then its label.
        var label = ((Panel)JoinVoiceButton.Content).Children.OfType<TextBlock>().Last();
        if (on) DalrivikUi.SetText(label, "DỪNG KẾT NỐI", "DISCONNECT VOICE");
        else DalrivikUi.SetText(label, "Kết nối Voice", "Connect Voice");
    }

    private void VoiceDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (((ComboBox)sender).SelectedValue is not string id) return;
        var input = sender == VoiceInputDeviceInput;
        if (id == (input ? _settings.VoiceInputDeviceId : _settings.VoiceOutputDeviceId)) return;
        SaveSettings(settings => input ? settings with { VoiceInputDeviceId = id } : settings with { VoiceOutputDeviceId = id });
        // The devices go into Mumble's settings when voice connects.
        if (_voiceStop is not null) DalrivikUi.SetText(MumbleBridgeStatus, "KẾT NỐI LẠI ĐỂ ÁP DỤNG");
    }

    /// <summary>Click rather than Checked, so loading the saved mode above saves nothing.</summary>
    private void VoiceModeRadio_Click(object sender, RoutedEventArgs e) =>
        SelectVoiceMode(sender == ContinuousModeRadio ? MumbleVoiceService.ContinuousMode
            : sender == MutedModeRadio ? MumbleVoiceService.MutedMode
            : MumbleVoiceService.PushToTalkMode);

    /// <summary>Saves the mode, tells the overlay's indicator and, while connected, the client.</summary>
    private async void SelectVoiceMode(string mode)
    {
        PttModeRadio.IsChecked = mode == MumbleVoiceService.PushToTalkMode;
        ContinuousModeRadio.IsChecked = mode == MumbleVoiceService.ContinuousMode;
        MutedModeRadio.IsChecked = mode == MumbleVoiceService.MutedMode;
        if (mode != _settings.VoiceMode)
        {
            SaveSettings(settings => settings with { VoiceMode = mode });
            SendToOverlay(OverlayCommandChannel.ReloadSettings);
        }
        if (!_voiceConnected || _voice is not { } voice) return;
        try
        {
            await voice.ApplyModeAsync(mode, CancellationToken.None);
            DalrivikUi.SetText(MumbleBridgeStatus, mode == MumbleVoiceService.MutedMode ? "Micro đã tắt"
                : mode == MumbleVoiceService.ContinuousMode ? "Micro luôn bật"
                : "Push to talk đang dùng phím global của TelleLia");
        }
        catch (InvalidOperationException failure)
        {
            DalrivikUi.SetText(MumbleBridgeStatus, failure.Message);
        }
    }

    private void ShowVoiceHudCheck_Click(object sender, RoutedEventArgs e)
    {
        var shown = ShowVoiceHudCheck.IsChecked == true;
        SaveSettings(settings => settings with { ShowVoiceHud = shown });
        SendToOverlay(OverlayCommandChannel.ReloadSettings);
    }

    private void VoiceHotkeyInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The box also changes its text for its prompts; only a newly captured chord is saved.
        var box = (HotkeyCaptureBox)sender;
        var hotkey = box.Hotkey;
        var saved = box == VoicePttHotkeyInput ? _settings.VoicePushToTalkHotkey
            : box == VoiceContinuousHotkeyInput ? _settings.VoiceContinuousHotkey
            : _settings.VoiceMuteHotkey;
        if (hotkey.Length == 0 || hotkey == saved) return;
        SaveSettings(settings =>
            box == VoicePttHotkeyInput ? settings with { VoicePushToTalkHotkey = hotkey }
            : box == VoiceContinuousHotkeyInput ? settings with { VoiceContinuousHotkey = hotkey }
            : settings with { VoiceMuteHotkey = hotkey });
        if (_voiceConnected) RegisterVoiceHotkeys();
    }

    /// <summary>
    /// Only while connected, since a global hotkey takes its key from every other program. Each
    /// hotkey selects its mode; the push-to-talk key also talks for as long as it is held.
    /// </summary>
    private void RegisterVoiceHotkeys()
    {
        UnregisterVoiceHotkeys();
        _pttHotkey = GlobalHotkeyService.TryRegister(this, _settings.VoicePushToTalkHotkey, PushToTalkHotkey_Pressed);
        _continuousHotkey = GlobalHotkeyService.TryRegister(this, _settings.VoiceContinuousHotkey, () => SelectVoiceMode(MumbleVoiceService.ContinuousMode));
        _muteHotkey = GlobalHotkeyService.TryRegister(this, _settings.VoiceMuteHotkey, () => SelectVoiceMode(MumbleVoiceService.MutedMode));
    }

    private void UnregisterVoiceHotkeys()
    {
        _pttHotkey?.Dispose();
        _continuousHotkey?.Dispose();
        _muteHotkey?.Dispose();
        _pttHotkey = _continuousHotkey = _muteHotkey = null;
    }

    private async void PushToTalkHotkey_Pressed()
    {
        if (_voice is not { } voice || !HotkeyGesture.TryParse(_settings.VoicePushToTalkHotkey, out var gesture)) return;
        if (_settings.VoiceMode != MumbleVoiceService.PushToTalkMode)
        {
            SelectVoiceMode(MumbleVoiceService.PushToTalkMode);
            return;
        }
        try
        {
            DalrivikUi.SetText(MumbleBridgeStatus, "Đang truyền voice");
            await voice.TalkWhileHeldAsync(gesture.VirtualKey);
            DalrivikUi.SetText(MumbleBridgeStatus, "Đã ngừng truyền voice");
        }
        catch (InvalidOperationException failure)
        {
            DalrivikUi.SetText(MumbleBridgeStatus, failure.Message);
        }
    }
}
