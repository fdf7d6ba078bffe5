using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace TheIsleOverlay.App;

/// <summary>
/// HUD Guard scanner: reads processes, their loaded capture libraries and the top-level windows
/// over the game, and lets <see cref="ThirdPartyHudPolicy"/> decide what is a signal. It starts
/// with <see cref="HudGuardRules.Default"/>; the security service replaces the rules per session.
/// </summary>
internal sealed class ThirdPartyHudGuard : IDisposable
{
    private static readonly TimeSpan ScanInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Reading every process's module list on each scan is costly, so a process is checked again
    /// only after this long; capture libraries loaded later are still seen.
    /// </summary>
    private static readonly TimeSpan ModuleRecheck = TimeSpan.FromSeconds(30);
    private const int GwlExStyle = -20;
    private const int DwmwaCloaked = 14;
    private readonly object _gate = new();
    private readonly ExecutableIdentityInspector _inspector = new();
    private readonly Dictionary<string, HudGuardSignal> _active = new(StringComparer.Ordinal);
    private readonly HashSet<string> _acknowledged = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _overlayFirstSeen = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (bool Loads, DateTimeOffset CheckedAt)> _captureChecks = new(StringComparer.Ordinal);
    private HudGuardRules _rules = HudGuardRules.Default;
    private Timer? _timer;
    private int _scanning;
    private bool _disposed;

    /// <summary>
    /// Fires when a signal appears or goes away.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Every detection present at the last scan, reported or not; the HUD stays paused while any
    /// exists.
    /// </summary>
    public IReadOnlyList<HudGuardSignal> Signals
    {
        get
        {
            lock (_gate) return _active.Values.ToArray();
        }
    }

    /// <summary>
    /// The first detection not yet acknowledged by the server.
    /// </summary>
    public HudGuardSignal? Pending
    {
        get
        {
            lock (_gate) return _active.Values.FirstOrDefault(signal => !_acknowledged.Contains(signal.Key));
        }
    }

    public void Configure(HudGuardRules rules)
    {
        lock (_gate) _rules = rules;
    }

    public void Acknowledge(HudGuardSignal signal)
    {
        lock (_gate) _acknowledged.Add(signal.Key);
    }

    public void Start()
    {
        // Process modules and window styles are Windows reads; elsewhere the guard never signals.
        if (!OperatingSystem.IsWindows()) return;
        lock (_gate)
        {
            if (_disposed || _timer is not null) return;
            _timer = new Timer(_ => Scan(), null, TimeSpan.Zero, ScanInterval);
        }
    }

    private void Scan()
    {
        // A slow scan is not overlapped by the next tick.
        if (Interlocked.Exchange(ref _scanning, 1) != 0) return;
        try
        {
            HudGuardRules rules;
            lock (_gate) rules = _rules;
            var now = DateTimeOffset.UtcNow;
            var found = rules.Enabled ? Collect(rules, now) : new Dictionary<string, HudGuardSignal>(StringComparer.Ordinal);
            bool changed;
            lock (_gate)
            {
                if (_disposed) return;
                changed = found.Count != _active.Count || found.Keys.Any(key => !_active.ContainsKey(key));
                foreach (var key in _active.Keys.Where(key => !found.ContainsKey(key)).ToArray())
                    _active.Remove(key);
                // A signal that persists keeps its first record, and with it FirstSeenAt.
                foreach (var (key, signal) in found)
                    _active.TryAdd(key, signal);
                // A detection that went away is reported again if it comes back.
                _acknowledged.RemoveWhere(key => !_active.ContainsKey(key));
            }
            if (changed) Changed?.Invoke();
        }
        catch
        {
            // A failed scan keeps the previous signals; the next tick tries again.
        }
        finally
        {
            Interlocked.Exchange(ref _scanning, 0);
        }
    }

    private Dictionary<string, HudGuardSignal> Collect(HudGuardRules rules, DateTimeOffset now)
    {
        var self = LauncherSelfIdentity.Current;
        var found = new Dictionary<string, HudGuardSignal>(StringComparer.Ordinal);
        var processes = Process.GetProcesses();
        try
        {
            var byId = new Dictionary<int, LauncherProcessIdentity>();
            Process? game = null;
            var checkedKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var process in processes)
            {
                var name = ThirdPartyHudPolicy.NormalizeProcessName(process.ProcessName);
                DateTimeOffset? started = null;
                try { started = process.StartTime.ToUniversalTime(); } catch { }
                var basic = new LauncherProcessIdentity(name, null!, "unknown", null!, process.Id, started);
                byId[process.Id] = basic;
                if (name == ThirdPartyHudPolicy.GameProcessName) game = process;
                if (process.Id == self.ProcessId) continue;

                var key = $"{process.Id}:{started?.UtcTicks}";
                // Only a HUD name or a hash rule can be decided by the file, so other processes
                // are not hashed here.
                var identity = ThirdPartyHudPolicy.IsHudProcessName(name, rules) || rules.HudHashes.Count > 0
                    ? Identify(basic)
                    : basic;
                if (ThirdPartyHudPolicy.IsKnownHud(identity, rules, self))
                {
                    found[$"hud:{key}"] = new HudGuardSignal($"hud:{key}", HudGuardSignalKind.KnownHud, identity, now);
                    continue;
                }

                if (ThirdPartyHudPolicy.IsCaptureAllowlisted(name, rules)) continue;
                checkedKeys.Add(key);
                if (!LoadsCaptureLibrary(process, key, now)) continue;
                // The launcher's own overlay process loads the capture library itself.
                identity = ReferenceEquals(identity, basic) ? Identify(basic) : identity;
                if (!ThirdPartyHudPolicy.IsOwnLauncher(identity, self))
                    found[$"capture:{key}"] = new HudGuardSignal($"capture:{key}", HudGuardSignalKind.PacketCapture, identity, now);
            }

            lock (_gate)
            {
                foreach (var key in _captureChecks.Keys.Where(key => !checkedKeys.Contains(key)).ToArray())
                    _captureChecks.Remove(key);
            }
            CollectOverlays(rules, now, self, game, byId, found);
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
        return found;
    }

    private bool LoadsCaptureLibrary(Process process, string key, DateTimeOffset now)
    {
        lock (_gate)
        {
            if (_captureChecks.TryGetValue(key, out var last) && now - last.CheckedAt < ModuleRecheck)
                return last.Loads;
        }
        var loads = false;
        try
        {
            loads = ThirdPartyHudPolicy.LoadsCaptureLibrary(
                process.Modules.Cast<ProcessModule>().Select(module => module.ModuleName));
        }
        catch
        {
            // Protected or exited processes cannot be read and count as not loading it.
        }
        lock (_gate) _captureChecks[key] = (loads, now);
        return loads;
    }

    private void CollectOverlays(
        HudGuardRules rules,
        DateTimeOffset now,
        LauncherSelfIdentity self,
        Process? game,
        Dictionary<int, LauncherProcessIdentity> byId,
        Dictionary<string, HudGuardSignal> found)
    {
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        var gameWindow = game?.MainWindowHandle ?? IntPtr.Zero;
        if (game is not null && gameWindow != IntPtr.Zero && !IsIconic(gameWindow) && GetWindowRect(gameWindow, out var gameBounds))
        {
            var gameRect = gameBounds.ToRect();
            var windows = new List<IntPtr>();
            EnumWindows((window, _) =>
            {
                windows.Add(window);
                return true;
            }, IntPtr.Zero);
            foreach (var window in windows)
            {
                GetWindowThreadProcessId(window, out var processId);
                if (processId == game.Id || processId == self.ProcessId || !byId.TryGetValue(processId, out var owner))
                    continue;
                if (!GetWindowRect(window, out var bounds)) continue;
                var cloaked = DwmGetWindowAttribute(window, DwmwaCloaked, out var cloakedValue, sizeof(int)) == 0 && cloakedValue != 0;
                if (!ThirdPartyHudPolicy.IsOverlayCandidate(
                        owner.ProcessName,
                        GetWindowLong(window, GwlExStyle),
                        IsWindowVisible(window),
                        cloaked,
                        IsIconic(window),
                        bounds.ToRect(),
                        gameRect,
                        rules))
                {
                    continue;
                }

                var identity = Identify(owner);
                // The launcher's own overlay windows run in a second process of the same file.
                if (ThirdPartyHudPolicy.IsOwnLauncher(identity, self)) continue;
                var key = $"overlay:{processId}:{window}";
                candidates.Add(key);
                DateTimeOffset firstSeen;
                lock (_gate)
                {
                    if (!_overlayFirstSeen.TryGetValue(key, out firstSeen))
                        _overlayFirstSeen[key] = firstSeen = now;
                }
                if (ThirdPartyHudPolicy.OverlayPersisted(firstSeen, now))
                    found[key] = new HudGuardSignal(key, HudGuardSignalKind.OverlayWindow, identity, firstSeen);
            }
        }

        // A window that stopped qualifying starts its persistence clock again.
        lock (_gate)
        {
            foreach (var key in _overlayFirstSeen.Keys.Where(key => !candidates.Contains(key)).ToArray())
                _overlayFirstSeen.Remove(key);
        }
    }

    private LauncherProcessIdentity Identify(LauncherProcessIdentity process)
    {
        var path = LauncherProcessMonitor.ReadProcessImagePath(process.ProcessId);
        if (path is null) return process;
        var identity = _inspector.Inspect(path);
        return process with
        {
            Sha256 = identity.Sha256!,
            Signature = identity.Signature,
            Signer = identity.Signer!,
            ProcessPath = path,
            FileMetadata = identity.FileMetadata,
        };
    }

    public void Dispose()
    {
        Timer? timer;
        lock (_gate)
        {
            _disposed = true;
            timer = _timer;
            _timer = null;
        }
        timer?.Dispose();
    }

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public Rect ToRect() => Right > Left && Bottom > Top ? new Rect(Left, Top, Right - Left, Bottom - Top) : Rect.Empty;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out int processId);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr window, int index);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out int value, int size);
}
