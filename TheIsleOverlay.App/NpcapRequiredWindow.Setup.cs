using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TheIsleOverlay.App;

/// <summary>
/// The window's behaviour: install runs the setup service and follows its stages, later closes,
/// cancel stops the download. ShowDialog returns true only once Npcap captures.
/// </summary>
public partial class NpcapRequiredWindow
{
    // Long enough to read the ready line before the map continues opening.
    private static readonly TimeSpan ReadyPause = TimeSpan.FromMilliseconds(1200);

    // Assigned by DalrivikNpcapView.
    internal TextBlock Heading = null!;
    internal TextBlock[] StepLabels = [];
    internal ProgressBar SetupProgress = null!;
    internal Button LaterButton = null!;
    internal Button CancelButton = null!;

    private readonly NpcapSetupService _setupService;
    private CancellationTokenSource? _setup;
    private bool _closeWhenDone;

    internal NpcapRequiredWindow(NpcapSetupService setupService)
    {
        _setupService = setupService;
        DalrivikNpcapView.Build(this);
        LauncherTheme.ApplyNpcap(this);
        ShowStep(-1);
        InstallButton.Click += InstallButton_Click;
        LaterButton.Click += (_, _) => Close();
        CancelButton.Click += (_, _) => CancelSetup();
        Closing += NpcapRequiredWindow_Closing;
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_setup is not null) return;
        _setup = new CancellationTokenSource();
        DalrivikUi.SetText(Heading, "ĐANG THIẾT LẬP NPCAP");
        DalrivikNpcapView.SetLabel(InstallButton, "ĐANG CÀI…");
        InstallButton.IsEnabled = false;
        LaterButton.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Visible;
        CancelButton.IsEnabled = true;
        SetupStatusLabel!.Visibility = Visibility.Visible;
        SetupProgress.Visibility = Visibility.Visible;
        SetupProgress.IsIndeterminate = true;
        // Made on the UI thread, so the service's reports arrive here.
        var progress = new Progress<NpcapSetupProgress>(ShowProgress);
        NpcapSetupResult result;
        try
        {
            result = await _setupService.InstallAsync(progress, _setup.Token);
        }
        finally
        {
            _setup.Dispose();
            _setup = null;
        }

        ShowResult(result);
        if (result.Outcome == NpcapSetupOutcome.Ready)
        {
            if (!_closeWhenDone) await Task.Delay(ReadyPause);
            if (IsVisible) DialogResult = true;
        }
        else if (_closeWhenDone)
        {
            Close();
        }
    }

    private void ShowProgress(NpcapSetupProgress progress)
    {
        // A cancelling setup keeps its "cancelling" line until the result arrives.
        if (_setup is null || _setup.IsCancellationRequested) return;
        DalrivikUi.SetText(SetupStatusLabel!, progress.Stage switch
        {
            NpcapSetupStage.Downloading => "ĐANG TẢI TỪ NPCAP.COM",
            NpcapSetupStage.Verifying => "ĐANG XÁC MINH FILE CHÍNH THỨC",
            NpcapSetupStage.Installing => "ĐANG CHỜ CỬA SỔ NPCAP",
            _ => "ĐANG KIỂM TRA SAU CÀI ĐẶT",
        });
        DalrivikUi.SetText(SetupDetailLabel!, progress.Message);
        SetupProgress.IsIndeterminate = progress.Percent is null;
        SetupProgress.Value = progress.Percent ?? 0;
        // Checking belongs to the install step; "done" lights only on Ready.
        ShowStep(Math.Min((int)progress.Stage, 2));
        // The service awaits the elevated installer without a token, so cancel ends with the
        // download and the check.
        if (progress.Stage >= NpcapSetupStage.Installing) CancelButton.IsEnabled = false;
    }

    private void ShowResult(NpcapSetupResult result)
    {
        DalrivikUi.SetText(Heading, result.Outcome switch
        {
            NpcapSetupOutcome.Ready => "NPCAP ĐÃ SẴN SÀNG",
            NpcapSetupOutcome.RebootRequired => "CẦN KHỞI ĐỘNG LẠI WINDOWS",
            NpcapSetupOutcome.Cancelled => "CHƯA CÀI NPCAP",
            _ => "CÀI ĐẶT CHƯA THÀNH CÔNG",
        });
        DalrivikUi.SetText(SetupDetailLabel!, result.Message);
        SetupStatusLabel!.Visibility = Visibility.Collapsed;
        SetupProgress.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;
        if (result.Outcome == NpcapSetupOutcome.Ready)
        {
            ShowStep(3);
            return;
        }
        ShowStep(-1);
        LaterButton.Visibility = Visibility.Visible;
        DalrivikNpcapView.SetLabel(InstallButton, "THỬ CÀI LẠI  →");
        InstallButton.IsEnabled = true;
    }

    /// <summary>Steps up to the current one show in full; the rest, or all when idle (-1), dim.</summary>
    private void ShowStep(int current)
    {
        for (var index = 0; index < StepLabels.Length; index++)
            StepLabels[index].Opacity = index <= current ? 1 : 0.4;
    }

    private void CancelSetup()
    {
        if (_setup is null || _setup.IsCancellationRequested) return;
        _setup.Cancel();
        CancelButton.IsEnabled = false;
        DalrivikUi.SetText(SetupStatusLabel!, "ĐANG HỦY TẢI…");
    }

    private void NpcapRequiredWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_setup is null) return;
        // A running setup is stopped where it can be and the window closes once it has ended, so
        // no installer is left running behind a closed window.
        e.Cancel = true;
        _closeWhenDone = true;
        if (CancelButton.IsEnabled) CancelSetup();
    }
}
