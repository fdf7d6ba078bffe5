using System.Windows;

namespace TheIsleOverlay.App;

/// <summary>
/// Launcher self-update: the start check (when AutoUpdateLauncher is on) and the settings button
/// run LauncherUpdater; the status texts follow every stage and the update modal opens once a newer
/// version is being fetched.
/// </summary>
public partial class HomeWindow
{
    private static readonly Dictionary<LauncherUpdateStage, string> UpdateStageTexts = new()
    {
        [LauncherUpdateStage.Checking] = "ĐANG KIỂM TRA CẬP NHẬT...",
        [LauncherUpdateStage.Downloading] = "ĐANG TẢI BẢN CẬP NHẬT...",
        [LauncherUpdateStage.Installing] = "ĐANG CÀI BẢN CẬP NHẬT...",
        [LauncherUpdateStage.Restarting] = "ĐANG KHỞI ĐỘNG LẠI LAUNCHER...",
        [LauncherUpdateStage.UpToDate] = "ĐÃ LÀ BẢN MỚI NHẤT",
        [LauncherUpdateStage.Failed] = "CẬP NHẬT THẤT BẠI",
    };

    // Set while an update runs, so the start check and the button never run two at once; the
    // skip button cancels through it.
    private CancellationTokenSource? _updateCancellation;

    private void Update_Loaded(object sender, RoutedEventArgs e)
    {
        if (_settings.AutoUpdateLauncher) _ = RunLauncherUpdateAsync();
    }

    private async void CheckLauncherUpdateButton_Click(object sender, RoutedEventArgs e) => await RunLauncherUpdateAsync();

    private void LauncherUpdateDismissButton_Click(object sender, RoutedEventArgs e)
    {
        _updateCancellation?.Cancel();
        LauncherUpdateOverlay.Visibility = Visibility.Collapsed;
    }

    private async Task RunLauncherUpdateAsync()
    {
        if (_updateCancellation is not null) return;
        using var cancellation = new CancellationTokenSource();
        _updateCancellation = cancellation;
        CheckLauncherUpdateButton.IsEnabled = false;
        try
        {
            // Reports posted before a skip would otherwise reopen the modal the user just closed.
            var progress = new Progress<LauncherUpdateProgress>(report =>
            {
                if (!cancellation.IsCancellationRequested) ShowLauncherUpdate(report);
            });
            var result = await new LauncherUpdater(_settings.ApiBaseUrl).CheckAndInstallAsync(progress, cancellation.Token);
            // The installer replaces the launcher's files, so the launcher makes way for it.
            if (result.InstallerStarted) Close();
        }
        catch (OperationCanceledException)
        {
            SetLauncherUpdateStatus(string.Empty);
        }
        finally
        {
            _updateCancellation = null;
            CheckLauncherUpdateButton.IsEnabled = true;
        }
    }

    private void ShowLauncherUpdate(LauncherUpdateProgress progress)
    {
        var stage = LauncherLocalization.Text(UpdateStageTexts[progress.Stage]);
        SetLauncherUpdateStatus(stage);
        // A check that finds nothing, or fails before any download, stays in the status texts so
        // the launcher is not blocked by a modal.
        if (progress.Stage is LauncherUpdateStage.Checking or LauncherUpdateStage.UpToDate) return;
        if (progress.Stage == LauncherUpdateStage.Failed && LauncherUpdateOverlay.Visibility != Visibility.Visible) return;

        var failed = progress.Stage == LauncherUpdateStage.Failed;
        LauncherUpdateOverlay.Visibility = Visibility.Visible;
        LauncherUpdateTitle.Text = failed
            ? LauncherLocalization.Text("Không thể hoàn tất cập nhật")
            : LauncherLocalization.Text("CẬP NHẬT TELLELIA") + (progress.Version is null ? string.Empty : " v" + progress.Version);
        LauncherUpdateDetail.Text = LauncherLocalization.Text(progress.Stage switch
        {
            LauncherUpdateStage.Downloading => "Đang tải phiên bản mới",
            LauncherUpdateStage.Installing => "Đang cài bản cập nhật",
            LauncherUpdateStage.Restarting => "Launcher sẽ tự khởi động lại sau khi hoàn tất.",
            _ => "Bạn vẫn có thể dùng launcher và thử cập nhật lại ở lần mở tiếp theo.",
        });
        LauncherUpdateStageText.Text = stage;
        // Until the server sends a length the download has no percent, so the bar just runs.
        LauncherUpdateProgressBar.IsIndeterminate = progress.Percent is null && !failed;
        if (progress.Percent is { } percent) LauncherUpdateProgressBar.Value = percent;
        LauncherUpdatePercentText.Text = progress.Percent is { } shown ? $"{shown:0}%" : string.Empty;
    }

    private void SetLauncherUpdateStatus(string text)
    {
        LauncherUpdateStatus.Text = text;
        SettingsLauncherUpdateStatus.Text = text;
    }
}
