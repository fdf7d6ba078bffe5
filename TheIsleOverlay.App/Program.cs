/*
 * Chooses a run mode from the command-line arguments. Two maintenance modes run and exit before
 * any UI: an engine self-check that writes a report to a temp file, and mod setup. Otherwise a
 * named mutex keeps one process per UI role. The home role also owns the authorization broker, and
 * a second instance only forwards a protocol URI. The chosen window runs the WPF application, then
 * a cleanup runs and the process exits explicitly.
 */
using System.IO;
using System.Windows;
using TheIsleOverlay.LocalTelemetry;

namespace TheIsleOverlay.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Maintenance modes are checked before the mutex is taken, so they run even while a UI
        // instance is open.
        if (args.Any(argument => argument.Equals("--engine-check", StringComparison.OrdinalIgnoreCase)))
        {
            RunEngineCheck();
            return;
        }
        if (args.Any(argument => argument.Equals("--setup-mods", StringComparison.OrdinalIgnoreCase)))
        {
            // The process exit code is the value returned by ModSetup.Run.
            Environment.Exit(ModSetup.Run());
            return;
        }
        // One mutex name per launcher role (lobby vs in-game HUD).
        bool overlayStartup = args.Any(argument => argument.Equals("--overlay", StringComparison.OrdinalIgnoreCase));
        // Holds the first argument with the protocol scheme, or null when none is passed.
        string? authorizationUri = args.FirstOrDefault(argument => argument.StartsWith("juraarena://", StringComparison.OrdinalIgnoreCase));
        string mutexName = overlayStartup ? "Local\\VNArenaLauncher.Overlay" : "Local\\VNArenaLauncher.Home";
        using Mutex singleInstance = new(true, mutexName, out bool ownsMutex);
        if (!ownsMutex)
        {
            // The second UI role exits, but a protocol authorization must still reach the primary broker.
            if (!string.IsNullOrWhiteSpace(authorizationUri)) AuthBroker.ForwardToPrimary(authorizationUri);
            return;
        }
        if (ownsMutex)
        {
            App app = new();
            // Only the home role hosts the broker; if becoming primary fails, the process returns
            // without showing a window.
            if (!overlayStartup)
            {
                app.AuthBroker = new AuthBroker();
                if (!app.AuthBroker.TryBecomePrimary(authorizationUri)) return;
                app.AuthBroker.Start();
            }
            // Both values are null when their flag is missing or its value fails validation.
            app.OverlayParentProcessId = ReadParentProcessId(args);
            app.OverlaySteamId = ReadSteamId(args);
            app.InitializeComponent();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // The overlay role opens the in-game window with a local movement source for the game
            // client process; the other role opens the home window.
            Window main = overlayStartup ? new MainWindow(new NpcapLocalMovementSource("TheIsleClient-Win64-Shipping", null, null, false, true), null, true) : new HomeWindow();
            // The cleanup in finally runs even if the application loop throws.
            try { app.Run(main); }
            finally { WindowsAudioDeviceService.ForceStopMumbleClient(); }
            // Exit explicitly: once the overlay/home window closes, shutting down may still wait on
            // the background work that window started, leaving a stale process running.
            Environment.Exit(0);
        }
    }

    /// <summary>`--engine-check`: bung gói mod và kiểm tra dalrivik-mods.cjs + node.exe. Ghi kết quả ra file tạm rồi exit 0/1 (lỗi: 2).</summary>
    private static void RunEngineCheck()
    {
        System.Text.StringBuilder log = new();
        // The report goes to the user temp folder and is written on success and on failure, so the
        // result can be read after the process exits.
        string resultFile = Path.Combine(Path.GetTempPath(), "dalrivik-engine-check.txt");
        // The writer fills log, so saving the report only needs log.ToString().
        TextWriter output = TextWriter.Synchronized(new StringWriter(log));
        try
        {
            output.WriteLine("pack      : " + (DalrivikModEngine.PackPath.Length == 0 ? "(khong co)" : DalrivikModEngine.PackPath));
            output.WriteLine("thu muc   : " + (DalrivikModEngine.LooseDirectory.Length == 0 ? "(khong co)" : DalrivikModEngine.LooseDirectory));
            output.WriteLine("available : " + DalrivikModEngine.Available);

            DateTime started = DateTime.UtcNow;
            // Extraction is timed, and the elapsed milliseconds go into the report.
            string extracted = DalrivikModEngine.EnsureReady();
            output.WriteLine("bung ra   : " + extracted);
            output.WriteLine("mat       : " + (int)(DateTime.UtcNow - started).TotalMilliseconds + " ms");

            string script = Path.Combine(extracted, "dalrivik-mods.cjs");
            string node = Path.Combine(extracted, "runtime", "node.exe");
            output.WriteLine("dalrivik-mods : " + File.Exists(script));
            output.WriteLine("node.exe  : " + File.Exists(node));

            // Lists every extracted file recursively and sums their sizes in bytes.
            string[] files = Directory.GetFiles(extracted, "*", SearchOption.AllDirectories);
            long total = 0;
            foreach (string file in files) total += new FileInfo(file).Length;
            output.WriteLine("so file   : " + files.Length + " / " + total + " B");

            // Exit code 0 needs both the script and node.exe to exist; otherwise it is 1, and an
            // exception gives 2.
            bool ok = File.Exists(script) && File.Exists(node);
            File.WriteAllText(resultFile, log.ToString());
            Environment.Exit(ok ? 0 : 1);
        }
        catch (Exception failure)
        {
            output.WriteLine("LOI: " + failure.Message);
            // Writing the report is attempted again here; a failure is swallowed so exit code 2 is
            // still returned.
            try { File.WriteAllText(resultFile, log.ToString()); } catch { /* best effort */ }
            Environment.Exit(2);
        }
    }

    private static int? ReadParentProcessId(IReadOnlyList<string> args)
    {
        // The loop stops at Count - 1, so a flag must be followed by a value and a trailing flag
        // is ignored. For example, "--parent-pid 1234" returns 1234, while a value of "0" or "abc"
        // is skipped.
        for (int index = 0; index < args.Count - 1; index++)
        {
            if (args[index].Equals("--parent-pid", StringComparison.OrdinalIgnoreCase) && int.TryParse(args[index + 1], out int pid) && pid > 0) return pid;
        }
        return null;
    }

    /// <summary>The Steam64 id passed after `--steam-id`, or null.</summary>
    private static string? ReadSteamId(IReadOnlyList<string> args)
    {
        for (int index = 0; index < args.Count - 1; index++)
        {
            // Only a value of exactly 17 ASCII digits is accepted, and the first matching pair
            // wins.
            if (args[index].Equals("--steam-id", StringComparison.OrdinalIgnoreCase) &&
                args[index + 1].Length == 17 && args[index + 1].All(char.IsAsciiDigit)) return args[index + 1];
        }
        return null;
    }
}
