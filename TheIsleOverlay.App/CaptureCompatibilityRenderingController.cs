/*
 * Switches registered WPF windows between default and software-only rendering, depending on
 * whether any known recorder process is running. Start launches a background task that arms WMI
 * process start and stop watchers, then enumerates existing processes and feeds each one into a
 * CaptureProcessRegistry. When the registry's on/off state flips, the new render mode is queued
 * onto each live window's dispatcher and one log line is written. WMI callbacks, the enumeration
 * task and UI-thread callers can run concurrently, so the registry, the window list and the
 * disposed flag are all accessed under _gate. Windows are held weakly and pruned once collected;
 * after Dispose every entry point returns early.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace TheIsleOverlay.App;

internal sealed class CaptureCompatibilityRenderingController : IDisposable
{
    /// <summary>
    /// Guards _registry, _windows and _disposed, and the handoff of the watchers into _starts and
    /// _stops.
    /// </summary>
    private readonly object _gate = new();
    private readonly CaptureProcessRegistry _registry = new();
    private readonly List<WeakReference<Window>> _windows = [];
    private ManagementEventWatcher? _starts;
    private ManagementEventWatcher? _stops;
    /// <summary>
    /// Set to 1 with Interlocked.Exchange, so only the first Start call launches the background
    /// task, even under concurrent calls.
    /// </summary>
    private int _started;
    private bool _disposed;

    public bool IsActive { get { lock (_gate) return _registry.IsActive; } }

    private bool IsDisposed { get { lock (_gate) return _disposed; } }

    public void Register(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        lock (_gate)
        {
            // Registration after Dispose is ignored.
            if (_disposed)
            {
                return;
            }

            _windows.Add(new WeakReference<Window>(window));
        }

        // Re-applies once the HWND exists, because the apply queued below returns early while the
        // handle is still zero. Each apply uses the IsActive value at the time it is scheduled.
        window.SourceInitialized += (_, _) =>
        {
            if (!IsDisposed)
            {
                ScheduleApply(window, IsActive);
            }
        };
        ScheduleApply(window, IsActive);
    }

    public void Start()
    {
        // A snapshot cannot see a recorder that launches between these two steps;
        // arm the event watcher first, then populate existing recorder processes.
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            // Task.Run keeps WMI setup and process enumeration off the caller's thread.
            Task.Run(StartWatchersAndEnumerate);
        }
    }

    public void Dispose()
    {
        // Dispose is idempotent. The watchers are stopped outside the lock, after _disposed blocks
        // any further handoff.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _windows.Clear();
        }

        StopAndDispose(_starts);
        StopAndDispose(_stops);
        _starts = null;
        _stops = null;
    }

    private void StartWatchersAndEnumerate()
    {
        if (IsDisposed)
        {
            return;
        }

        // These locals own the watchers until they are handed to the fields. Nulling them after
        // the handoff means the finally block disposes them only if setup failed or Dispose ran
        // first.
        ManagementEventWatcher? starts = null;
        ManagementEventWatcher? stops = null;
        try
        {
            starts = new ManagementEventWatcher("SELECT * FROM Win32_ProcessStartTrace");
            stops = new ManagementEventWatcher("SELECT * FROM Win32_ProcessStopTrace");
            starts.EventArrived += (_, args) => ObserveWmiEvent(args, false);
            stops.EventArrived += (_, args) => ObserveWmiEvent(args, true);
            starts.Start();
            stops.Start();
            lock (_gate)
            {
                if (!_disposed)
                {
                    _starts = starts;
                    _stops = stops;
                    starts = null;
                    stops = null;
                }
            }
        }
        catch
        {
            // Enumeration still provides the compatibility state if WMI is unavailable.
        }
        finally
        {
            StopAndDispose(starts);
            StopAndDispose(stops);
        }

        try
        {
            // Each Process is disposed by the using block. A process seen both here and through a
            // start event is harmless, because the registry is keyed by ID.
            foreach (var process in Process.GetProcesses())
            {
                using (process)
                {
                    if (IsDisposed)
                    {
                        break;
                    }

                    try
                    {
                        ObserveStarted(process.Id, process.ProcessName);
                    }
                    catch
                    {
                        // A single process can exit or deny access while we enumerate.
                    }
                }
            }
        }
        catch
        {
        }
    }

    private void ObserveStarted(int processId, string processName)
    {
        bool changed;
        bool softwareOnly;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // The registry returns true only when its any-recorder state flips, so only the first
            // recorder to start or the last to stop triggers an apply.
            changed = _registry.ObserveStarted(processId, processName);
            softwareOnly = _registry.IsActive;
            // Queued under the lock, so applies reach each window in the order the state changed
            // and a stale one cannot land last.
            if (changed) ApplyToRegisteredWindows(softwareOnly);
        }

        // A log line is written only when the overall on/off state flips, not for every recorder
        // start or stop.
        if (changed)
        {
            WriteDiagnostic(softwareOnly);
        }
    }

    private void ObserveWmiEvent(EventArrivedEventArgs args, bool stopped)
    {
        try
        {
            // Conversion failures, or a missing property, fall into the empty catch, so a
            // malformed event is simply dropped.
            var processId = Convert.ToInt32(args.NewEvent["ProcessID"]);
            if (stopped)
            {
                ObserveStopped(processId);
            }
            else
            {
                ObserveStarted(processId, Convert.ToString(args.NewEvent["ProcessName"]) ?? string.Empty);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same as ObserveStarted, but for a stop event: the apply and the log line happen only when
    /// the overall state flips.
    /// </summary>
    private void ObserveStopped(int processId)
    {
        bool changed;
        bool softwareOnly;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            changed = _registry.ObserveStopped(processId);
            softwareOnly = _registry.IsActive;
            if (changed) ApplyToRegisteredWindows(softwareOnly);
        }

        if (changed)
        {
            WriteDiagnostic(softwareOnly);
        }
    }

    private void ApplyToRegisteredWindows(bool softwareOnly)
    {
        // This takes _gate even when the caller already holds it; C# lock is reentrant on the same
        // thread, so the nested lock does not block.
        var live = new List<Window>();
        lock (_gate)
        {
            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet; collected windows are pruned here.
            for (var i = _windows.Count - 1; i >= 0; i--)
            {
                if (_windows[i].TryGetTarget(out var window))
                {
                    live.Add(window);
                }
                else
                {
                    _windows.RemoveAt(i);
                }
            }
        }

        // BeginInvoke only queues, so scheduling never waits on a UI thread, even when a caller
        // holds _gate.
        foreach (var window in live)
        {
            ScheduleApply(window, softwareOnly);
        }
    }

    private static void ScheduleApply(Window window, bool softwareOnly)
    {
        var dispatcher = window.Dispatcher;
        // Windows whose dispatcher is shutting down are skipped, because queued work would never
        // run there.
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        _ = dispatcher.BeginInvoke(new Action(() =>
        {
            // A zero handle means the window has no source yet; the SourceInitialized hook in
            // Register covers that case.
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }

            // The render mode is set on the HwndSource's composition target; a source with no
            // target is left unchanged.
            if (HwndSource.FromHwnd(handle)?.CompositionTarget is { } target)
            {
                target.RenderMode = softwareOnly ? RenderMode.SoftwareOnly : RenderMode.Default;
            }
        }), DispatcherPriority.Normal);
    }

    private static void StopAndDispose(ManagementEventWatcher? watcher)
    {
        if (watcher is null)
        {
            return;
        }

        try
        {
            // An exception from Stop is swallowed, so Dispose below still runs.
            watcher.Stop();
        }
        catch
        {
        }

        watcher.Dispose();
    }

    private void WriteDiagnostic(bool softwareOnly)
    {
        string recorderNames;
        lock (_gate)
        {
            // The names are captured under the lock so the background write does not touch the
            // registry.
            recorderNames = string.Join(",", _registry.ActiveNames);
        }

        _ = Task.Run(() =>
        {
            try
            {
                // The log sits in a fixed folder under local application data and is created if it
                // is missing.
                var folder = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "VNArenaLauncher");
                _ = Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, "overlay-render.log");
                var line = string.Create(
                    CultureInfo.InvariantCulture,
                    $"{DateTimeOffset.UtcNow:O} renderer={(softwareOnly ? "software" : "default")} recorders={recorderNames}{Environment.NewLine}");
                // Once the file exceeds 262,144 bytes (256 KiB), the next line replaces its
                // contents instead of being appended, so the size stays bounded. I/O errors are
                // swallowed.
                if (File.Exists(file) && new FileInfo(file).Length > 262_144)
                {
                    File.WriteAllText(file, line);
                }
                else
                {
                    File.AppendAllText(file, line);
                }
            }
            catch
            {
            }
        });
    }
}
