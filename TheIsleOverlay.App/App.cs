using System.Diagnostics;
using System.Windows;

namespace TheIsleOverlay.App;

/// <summary>
/// The WPF application of either role. There is no App.xaml: Program builds it, fills the values
/// read from the command line and calls InitializeComponent before Run.
/// </summary>
public partial class App : Application
{
    /// <summary>The launcher's authorization broker; null in the overlay role.</summary>
    internal AuthBroker? AuthBroker { get; set; }

    /// <summary>The launcher that started this overlay (`--parent-pid`).</summary>
    internal int? OverlayParentProcessId { get; set; }

    /// <summary>The signed-in player's Steam64 id the launcher passed (`--steam-id`).</summary>
    internal string? OverlaySteamId { get; set; }

    private Process? _parentProcess;

    public void InitializeComponent()
    {
        Startup += App_Startup;
        Exit += App_Exit;
    }

    private void App_Startup(object sender, StartupEventArgs e)
    {
        if (OverlayParentProcessId is not int parentId) return;
        // The overlay belongs to the launcher that started it: when that launcher ends, so does
        // the overlay, instead of staying over the game with nothing behind it.
        try
        {
            _parentProcess = Process.GetProcessById(parentId);
            _parentProcess.EnableRaisingEvents = true;
            _parentProcess.Exited += (_, _) => Dispatcher.BeginInvoke(new Action(() => Shutdown()));
            if (_parentProcess.HasExited) Shutdown();
        }
        catch (ArgumentException)
        {
            // No process has that id any more: the launcher is already gone.
            Shutdown();
        }
    }

    private void App_Exit(object sender, ExitEventArgs e)
    {
        AuthBroker?.Dispose();
        _parentProcess?.Dispose();
    }
}
