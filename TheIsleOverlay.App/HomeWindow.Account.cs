using System.Diagnostics;
using System.Windows;
using System.Windows.Media.Imaging;

namespace TheIsleOverlay.App;

/// <summary>
/// The account page and the launcher state every page shares: the API clients, the signed-in
/// session and what runs while it lasts (heartbeat, status line, config, Discord presence and the
/// anti-cheat service, which sets the rules of the HUD guard that runs while the launcher does).
/// </summary>
public partial class HomeWindow
{
    /// <summary>Used until the first heartbeat answers, and again after one fails.</summary>
    private const int HeartbeatRetryMilliseconds = 15000;
    /// <summary>PlatformClient's own default poll interval, for the retry after a failed poll.</summary>
    private const int StatusRetryMilliseconds = 2000;

    private readonly LauncherSessionStore _sessionStore = new();
    private readonly DiscordPresenceService _discordPresence = new();
    private LauncherSignIn? _signIn;
    private string _deviceId = string.Empty;
    private CancellationTokenSource? _sessionStop;
    private LauncherSecurityService? _security;
    /// <summary>Runs for the launcher's whole life; signed out it keeps the built-in rules.</summary>
    private readonly ThirdPartyHudGuard _hudGuard = new();

    internal PlatformClient Platform { get; } = new();

    internal BackendClient Backend { get; } = new();

    /// <summary>The signed-in session; null while signed out.</summary>
    internal LauncherAuthToken? Session { get; private set; }

    /// <summary>The server's launcher config from the last sign-in (Discord link, voice settings); null while signed out.</summary>
    internal LauncherConfig? Config { get; private set; }

    /// <summary>Raised on the UI thread after sign-in, restore and sign-out.</summary>
    internal event Action? SessionChanged;

    /// <summary>
    /// True while the HUD guard sees another HUD, a packet-capture tool or a foreign overlay over
    /// the game; the HUD stays paused for as long as this holds.
    /// </summary>
    internal bool HudBlocked { get; private set; }

    /// <summary>Raised on the UI thread when <see cref="HudBlocked"/> changes.</summary>
    internal event Action? HudBlockedChanged;

    private LauncherSignIn SignIn => _signIn ??= new LauncherSignIn(Platform, _sessionStore);

    private async void Account_Loaded(object sender, RoutedEventArgs e)
    {
        ShowSignedOut();
        DalrivikUi.SetText(SecurityMonitorStatus, "ANTICHEAT · ĐĂNG NHẬP ĐỂ ĐỒNG BỘ");
        _hudGuard.Changed += HudGuard_Changed;
        _hudGuard.Start();
        try
        {
            var apiBaseUrl = _settings.ApiBaseUrl;
            Platform.Configure(apiBaseUrl);
            // The fingerprint reads WMI, which can take a moment.
            _deviceId = await Task.Run(() => DeviceFingerprintService.Current.HardwareHash);
            Backend.Configure(apiBaseUrl, _deviceId);
            if (SignIn.Restore(apiBaseUrl) is { } stored) await RestoreSessionAsync(stored);
        }
        catch (Exception failure)
        {
            AccountStatus.Text = AccountErrorText(failure);
            return;
        }
        // After the restore, so a callback this copy was started with meets a settled page. It is
        // refused: the login it answers was started by another launcher.
        if (Application.Current is App { AuthBroker: { } broker }) broker.AuthorizationReceived += AuthBroker_AuthorizationReceived;
    }

    private void Account_Closed(object? sender, EventArgs e)
    {
        if (Application.Current is App { AuthBroker: { } broker }) broker.AuthorizationReceived -= AuthBroker_AuthorizationReceived;
        // The stored session stays for the next start; only what runs now is stopped.
        StopSessionWork();
        _hudGuard.Changed -= HudGuard_Changed;
        _hudGuard.Dispose();
        _discordPresence.Dispose();
    }

    private void SteamLoginButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var login = SignIn.Begin();
            Process.Start(new ProcessStartInfo(login.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            DalrivikUi.SetText(AccountStatus, "Đang chờ xác minh trong trình duyệt Steam...");
        }
        catch (Exception failure)
        {
            AccountStatus.Text = AccountErrorText(failure);
        }
    }

    private async void LogoutSteamButton_Click(object sender, RoutedEventArgs e)
    {
        LogoutSteamButton.IsEnabled = false;
        EndSession();
        await SignIn.SignOutAsync();
        LogoutSteamButton.IsEnabled = true;
        DalrivikUi.SetText(AccountStatus, "Đã đăng xuất khỏi TelleLia trên thiết bị này.");
    }

    private async void DiscordLinkButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Signed out, the config comes from the public site document.
            var config = Config ?? await Platform.GetConfigAsync();
            // The link comes from the server and is opened by the shell, so only a web page is opened.
            if (Uri.TryCreate(config.DiscordUrl, UriKind.Absolute, out var discord) && discord.Scheme == Uri.UriSchemeHttps)
                Process.Start(new ProcessStartInfo(discord.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception failure)
        {
            GlobalStatus.Text = AccountErrorText(failure);
        }
    }

    /// <summary>Raised on the broker's pipe thread, or during subscription for the start-up URL.</summary>
    private void AuthBroker_AuthorizationReceived(string authorizationUri) =>
        Dispatcher.BeginInvoke(new Action(() => _ = CompleteSignInAsync(authorizationUri)));

    private async Task CompleteSignInAsync(string authorizationUri)
    {
        if (!SignIn.TryAccept(authorizationUri, out var code, out var verifier, out var refused))
        {
            DalrivikUi.SetText(AccountStatus, refused);
            return;
        }
        DalrivikUi.SetText(AccountStatus, "ĐANG ĐỒNG BỘ");
        try
        {
            var (session, me) = await SignIn.CompleteAsync(code, verifier, _deviceId, CancellationToken.None);
            await StartSessionAsync(session, me);
            DalrivikUi.SetText(AccountStatus, "Đăng nhập thành công. HUD đã liên kết với SteamID của bạn.");
        }
        catch (TaskCanceledException)
        {
            // Nothing here cancels the exchange, so this is the client's own timeout.
            DalrivikUi.SetText(AccountStatus, "Máy chủ phản hồi quá chậm khi hoàn tất đăng nhập Steam");
        }
        catch (Exception failure)
        {
            AccountStatus.Text = AccountErrorText(failure);
        }
    }

    private async Task RestoreSessionAsync(LauncherAuthToken stored)
    {
        DalrivikUi.SetText(AccountStatus, "ĐANG ĐỒNG BỘ");
        LauncherMe me;
        try
        {
            (stored, me) = await SignIn.RefreshAsync(stored, CancellationToken.None);
        }
        catch (Exception failure) when (SignIn.Rejected(failure))
        {
            // RefreshAsync already forgot it.
            AccountStatus.Text = AccountErrorText(failure);
            return;
        }
        catch (Exception failure)
        {
            // The server cannot be reached: the session holds until it expires or is refused.
            await StartSessionAsync(stored, null);
            AccountStatus.Text = AccountErrorText(failure);
            return;
        }
        await StartSessionAsync(stored, me);
        DalrivikUi.SetText(AccountStatus, "Phiên Steam đã được khôi phục an toàn trên thiết bị này.");
    }

    private async Task StartSessionAsync(LauncherAuthToken session, LauncherMe? me)
    {
        StopSessionWork();
        var stop = new CancellationTokenSource();
        _sessionStop = stop;
        Session = session;
        Backend.SetAccessToken(session.AccessToken);
        ShowSignedIn(session.User, me?.Wallet);
        try
        {
            Config = await Platform.GetConfigAsync(stop.Token);
        }
        catch
        {
            // The Discord link asks again when clicked; voice stays unavailable until the next sign-in.
        }
        // Signed out while the config was on its way.
        if (stop.IsCancellationRequested) return;
        // It does not start without an application id, which the config does not give today.
        if (Config is { } config) _discordPresence.Start(config.DiscordApplicationId, config.DiscordLargeImageUrl, config.WebsiteUrl, config.DiscordUrl);
        StartSecurity();
        _ = HeartbeatLoopAsync(session, stop.Token);
        _ = StatusLoopAsync(stop.Token);
        SessionChanged?.Invoke();
    }

    /// <summary>Sign-out on this device: stops what the session started and resets the page.</summary>
    private void EndSession()
    {
        if (Session is null) return;
        StopSessionWork();
        Session = null;
        Config = null;
        Backend.SetAccessToken(null);
        ShowSignedOut();
        SessionChanged?.Invoke();
    }

    private void StopSessionWork()
    {
        _sessionStop?.Cancel();
        _sessionStop = null;
        if (_security is not null)
        {
            _security.StatusChanged -= Security_StatusChanged;
            _security.Dispose();
            _security = null;
            DalrivikUi.SetText(SecurityMonitorStatus, "ANTICHEAT · ĐĂNG NHẬP ĐỂ ĐỒNG BỘ");
        }
        // The guard stays on; only the session's rules go.
        _hudGuard.Configure(HudGuardRules.Default);
    }

    /// <summary>The server refused the session (401/403), or it expired; the caller tells why.</summary>
    private void SessionLost()
    {
        SignIn.Forget();
        EndSession();
    }

    /// <summary>A poll the server refused ends the session, unless a sign-out already stopped it.</summary>
    private void SessionRefused(Exception failure, CancellationToken stop)
    {
        if (stop.IsCancellationRequested) return;
        SessionLost();
        AccountStatus.Text = AccountErrorText(failure);
    }

    private async Task HeartbeatLoopAsync(LauncherAuthToken session, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            if (DateTimeOffset.UtcNow >= session.ExpiresAt)
            {
                SessionLost();
                DalrivikUi.SetText(AccountStatus, "ĐĂNG NHẬP LẠI STEAM");
                return;
            }
            var next = HeartbeatRetryMilliseconds;
            try
            {
                next = (await Platform.SendHeartbeatAsync(stop)).NextHeartbeatMs;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception failure) when (SignIn.Rejected(failure))
            {
                SessionRefused(failure, stop);
                return;
            }
            catch
            {
                // The server could not be reached; the next beat tries again.
            }
            try { await Task.Delay(next, stop); } catch (OperationCanceledException) { return; }
        }
    }

    private async Task StatusLoopAsync(CancellationToken stop)
    {
        DalrivikUi.SetText(GlobalStatus, "ĐANG ĐỒNG BỘ");
        while (!stop.IsCancellationRequested)
        {
            var next = StatusRetryMilliseconds;
            try
            {
                var status = await Platform.GetStatusAsync(stop);
                next = status.PollAfterMs;
                ShowDinoStatus(status.Dino);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception failure) when (SignIn.Rejected(failure))
            {
                SessionRefused(failure, stop);
                return;
            }
            catch (Exception failure)
            {
                GlobalStatus.Text = AccountErrorText(failure);
            }
            try { await Task.Delay(next, stop); } catch (OperationCanceledException) { return; }
        }
    }

    private void StartSecurity()
    {
        // PlatformClient is the transport; the service's defaults are the real process, domain,
        // artifact and module monitors.
        _security = new LauncherSecurityService(Platform, hudGuard: _hudGuard);
        _security.StatusChanged += Security_StatusChanged;
        _security.Start();
        DalrivikUi.SetText(SecurityMonitorStatus, _security.Status);
    }

    /// <summary>Raised on the service's worker threads.</summary>
    private void Security_StatusChanged() => Dispatcher.BeginInvoke(new Action(() =>
    {
        if (_security is { } security) DalrivikUi.SetText(SecurityMonitorStatus, security.Status);
    }));

    /// <summary>Raised on the guard's timer thread.</summary>
    private void HudGuard_Changed() => Dispatcher.BeginInvoke(new Action(UpdateHudBlocked));

    private void UpdateHudBlocked()
    {
        var blocked = _hudGuard.Signals.Count > 0;
        if (blocked == HudBlocked) return;
        HudBlocked = blocked;
        HudBlockedChanged?.Invoke();
    }

    private void ShowSignedIn(LauncherUser user, LauncherWallet? wallet)
    {
        SteamPersonaName.Text = user.DisplayName;
        SteamIdText.Text = user.SteamId;
        var role = user.Role.ToUpperInvariant();
        if (wallet is null) SteamRoleText.Text = role;
        else DalrivikUi.SetText(SteamRoleText, role + " · " + wallet.Balance + " XU", role + " · " + wallet.Balance + " COINS");
        SteamSidebarName.Text = user.DisplayName;
        SteamSidebarId.Text = user.SteamId;
        var avatar = AvatarImage(user.AvatarUrl);
        SteamAvatar.Source = avatar;
        if (SteamSidebarAvatar is not null) SteamSidebarAvatar.Source = avatar;
        SteamLoginButton.Visibility = Visibility.Collapsed;
        LogoutSteamButton.Visibility = Visibility.Visible;
    }

    private void ShowSignedOut()
    {
        DalrivikUi.SetText(SteamPersonaName, "ĐĂNG NHẬP STEAM");
        DalrivikUi.SetText(SteamSidebarName, "ĐĂNG NHẬP STEAM");
        SteamIdText.Text = string.Empty;
        SteamSidebarId.Text = string.Empty;
        SteamRoleText.Text = string.Empty;
        SteamAvatar.Source = null;
        if (SteamSidebarAvatar is not null) SteamSidebarAvatar.Source = null;
        SteamLoginButton.Visibility = Visibility.Visible;
        LogoutSteamButton.Visibility = Visibility.Collapsed;
        DalrivikUi.SetText(AccountStatus, "Đăng nhập Steam để liên kết đúng nhân vật, team và HUD.");
        DalrivikUi.SetText(GlobalStatus, "Đăng nhập Steam để tiếp tục");
    }

    private void ShowDinoStatus(LauncherDino? dino)
    {
        if (dino is null || !dino.Online)
        {
            DalrivikUi.SetText(GlobalStatus, "CHƯA CÓ DINO ONLINE");
            return;
        }
        var growth = double.IsFinite(dino.Growth) ? $"{Math.Clamp(dino.Growth, 0, 100):0}%" : "--";
        DalrivikUi.SetText(GlobalStatus, $"{dino.Species} · Tăng trưởng {growth}", $"{dino.Species} · Growth {growth}");
    }

    /// <summary>A web image only; the fallback icon shows when there is none or it fails to load.</summary>
    private static BitmapImage? AvatarImage(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return null;
        try
        {
            return new BitmapImage(uri);
        }
        catch
        {
            return null;
        }
    }

    private static string AccountErrorText(Exception failure) => failure is PlatformClientException platform
        ? LauncherLocalization.ApiError(platform.Code, platform.Message)
        : LauncherLocalization.ApiError(null, failure.Message);
}
