using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace TheIsleOverlay.App;

/// <summary>
/// Lists running processes once at start, then follows Windows process start and stop events.
/// Only image files are read (hash, signature, file details); never memory or command lines. The
/// trace events need Administrator rights; without them the watcher reports itself unhealthy.
/// </summary>
internal sealed class LauncherProcessMonitor : ILauncherProcessMonitor
{
    /// <summary>
    /// Bounds the inventory; processes beyond it are counted as dropped.
    /// </summary>
    private const int Capacity = 4096;
    private const uint QueryLimitedInformation = 0x1000;
    private readonly object _gate = new();
    private readonly ExecutableIdentityInspector _inspector = new();
    private readonly Dictionary<int, LauncherProcessIdentity> _processes = new();
    private readonly HashSet<string> _acknowledged = new(StringComparer.OrdinalIgnoreCase);
    private ManagementEventWatcher? _starts;
    private ManagementEventWatcher? _stops;
    private bool _initialComplete;
    private bool _healthy = true;
    private bool _disposed;
    private int _dropped;

    public event Action? Changed;

    public void Start()
    {
        if (!OperatingSystem.IsWindows())
        {
            // Neither the trace events nor the image paths exist here; the monitor says so instead
            // of reporting an empty process list as complete.
            lock (_gate) _healthy = false;
            return;
        }

        try
        {
            // The watchers start before the scan, so a process started during the scan is not
            // missed between the two.
            _starts = Watch("SELECT * FROM Win32_ProcessStartTrace", stopped: false);
            _stops = Watch("SELECT * FROM Win32_ProcessStopTrace", stopped: true);
        }
        catch
        {
            lock (_gate) _healthy = false;
        }

        _ = Task.Run(InitialScan);
    }

    public ProcessMonitorSnapshot Snapshot()
    {
        lock (_gate)
        {
            return new ProcessMonitorSnapshot(
                _initialComplete,
                _healthy && !_disposed,
                _dropped,
                _processes.Values.Where(process => !_acknowledged.Contains(Key(process))).ToArray());
        }
    }

    public void Acknowledge(IReadOnlyList<LauncherProcessIdentity> sent)
    {
        lock (_gate)
        {
            foreach (var process in sent)
                _acknowledged.Add(Key(process));
        }
    }

    /// <summary>
    /// Full Win32 image path of a running process, or null when it cannot be opened (exited,
    /// protected, or not Windows).
    /// </summary>
    internal static string? ReadProcessImagePath(int processId)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var handle = OpenProcess(QueryLimitedInformation, false, processId);
        if (handle == IntPtr.Zero) return null;
        try
        {
            var buffer = new StringBuilder(32768);
            var length = buffer.Capacity;
            return QueryFullProcessImageName(handle, 0, buffer, ref length) && length > 0
                ? buffer.ToString(0, length)
                : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    private ManagementEventWatcher Watch(string query, bool stopped)
    {
        var watcher = new ManagementEventWatcher(new WqlEventQuery(query));
        watcher.EventArrived += (_, args) =>
        {
            try
            {
                var e = args.NewEvent;
                var processId = Convert.ToInt32(e["ProcessID"]);
                var name = e["ProcessName"] as string ?? string.Empty;
                DateTimeOffset? eventAt = e["TIME_CREATED"] is ulong created
                    ? DateTimeOffset.FromFileTime((long)created).ToUniversalTime()
                    : null;
                Observe(new ProcessObservation(processId, name, null, stopped, EventAt: eventAt));
            }
            catch
            {
                lock (_gate) _dropped++;
                Changed?.Invoke();
            }
        };
        // A watcher that stops on its own (WMI service restart, quota) no longer sees new
        // processes.
        watcher.Stopped += (_, _) =>
        {
            bool report;
            lock (_gate)
            {
                report = !_disposed && _healthy;
                _healthy = false;
            }
            if (report) Changed?.Invoke();
        };
        try
        {
            watcher.Start();
        }
        catch
        {
            // Start refused (no elevation, WMI down): the caller never gets it to dispose.
            watcher.Dispose();
            throw;
        }
        return watcher;
    }

    private void InitialScan()
    {
        Process[] processes;
        try
        {
            processes = Process.GetProcesses();
        }
        catch
        {
            lock (_gate) _healthy = false;
            Changed?.Invoke();
            return;
        }

        try
        {
            foreach (var process in processes)
            {
                if (_disposed) return;
                DateTimeOffset? started = null;
                try
                {
                    started = process.StartTime.ToUniversalTime();
                }
                catch
                {
                    // Start time of protected processes cannot be read; the identity keeps null.
                }
                try
                {
                    Observe(new ProcessObservation(process.Id, process.ProcessName, started), notify: false);
                }
                catch
                {
                    // The process exited while it was being read; its stop needs no record.
                }
            }
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }

        lock (_gate) _initialComplete = true;
        Changed?.Invoke();
    }

    private void Observe(ProcessObservation observation, bool notify = true)
    {
        if (observation.Stopped)
        {
            lock (_gate)
            {
                // Acknowledgements leave with the process, so a restarted tool is reported again.
                if (_processes.Remove(observation.ProcessId, out var gone))
                    _acknowledged.Remove(Key(gone));
            }
            return;
        }

        var image = observation.ImagePath ?? ReadProcessImagePath(observation.ProcessId);
        var started = observation.StartedAt ?? StartTime(observation.ProcessId) ?? observation.EventAt;
        ExecutableIdentity identity;
        // The start scan and the WMI event threads call at once; the inspector's cache is not thread-safe.
        lock (_inspector) identity = image is null ? new ExecutableIdentity(null, "unknown", null) : _inspector.Inspect(image);
        var process = new LauncherProcessIdentity(
            ThirdPartyHudPolicy.NormalizeProcessName(image ?? observation.Name),
            identity.Sha256!,
            identity.Signature,
            identity.Signer!,
            observation.ProcessId,
            started,
            image,
            image is null ? "unavailable" : null,
            identity.FileMetadata);
        lock (_gate)
        {
            if (_disposed) return;
            if (!_processes.ContainsKey(process.ProcessId) && _processes.Count >= Capacity)
            {
                _dropped++;
            }
            else
            {
                _processes[process.ProcessId] = process;
            }
        }
        if (notify) Changed?.Invoke();
    }

    private static DateTimeOffset? StartTime(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.StartTime.ToUniversalTime();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pid, start time, path and hash together, so a reused pid or a replaced file counts as new.
    /// </summary>
    private static string Key(LauncherProcessIdentity process) =>
        $"{process.ProcessId}:{process.StartedAt?.UtcTicks}:{process.ProcessPath}:{process.Sha256}";

    public void Dispose()
    {
        lock (_gate) _disposed = true;
        foreach (var watcher in new[] { _starts, _stops })
        {
            if (watcher is null) continue;
            try { watcher.Stop(); } catch { }
            watcher.Dispose();
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
