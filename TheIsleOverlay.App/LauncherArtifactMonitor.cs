/*
 * Checks a configured list of file and folder paths, each written as a known special-folder
 * placeholder plus a relative suffix, and reports which ones exist. Configure normalizes the lists
 * and resolves them to absolute paths under a lock. Each Snapshot probes only paths not yet found,
 * records a timestamped hit once, and queues it as pending. Callers send pending hits and pass
 * them back to Acknowledge to dequeue them, or call ReplayInventory to re-queue every recorded
 * hit. A health flag and a drop count travel with each snapshot so that a partial result stays
 * visible.
 */
using System.IO;

namespace TheIsleOverlay.App;

/// <summary>
/// Exact-path indicator monitor. It receives only normalized, bounded hits.
/// Any configuration problem makes the inventory incomplete; callers must not
/// substitute that incomplete result for "VN absent".
/// </summary>
internal sealed class LauncherArtifactMonitor : ILauncherArtifactMonitor, IDisposable
{
    /// <summary>
    /// Limits both the template length and the number of recorded hits.
    /// </summary>
    private const int Capacity = 512;
    /// <summary>
    /// Probe taking (full path, kind); a caller-supplied delegate replaces the default file-system
    /// check.
    /// </summary>
    private readonly Func<string, string, bool> _exists;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed "kind:template", the same key that Acknowledge rebuilds from a hit.
    /// </summary>
    private readonly Dictionary<string, ResolvedIndicator> _configured = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every hit ever recorded; a seen key is not probed again until Configure drops it.
    /// </summary>
    private readonly Dictionary<string, LauncherArtifactHit> _seen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Hits not yet acknowledged; always a subset of _seen.
    /// </summary>
    private readonly Dictionary<string, LauncherArtifactHit> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Once cleared, _healthy stays false until the next Configure; _dropped is never reset.
    /// </summary>
    private bool _healthy = true, _disposed;
    private int _dropped;

    /// <summary>
    /// Placeholder names allowed at the start of a template, each mapped to a lookup of its folder.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Func<string?>> Roots =
        new Dictionary<string, Func<string?>>(StringComparer.OrdinalIgnoreCase)
        {
            ["LOCALAPPDATA"] = () => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ["APPDATA"] = () => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ["PROGRAMDATA"] = () => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ["TEMP"] = Path.GetTempPath,
            ["USERPROFILE"] = () => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ["PROGRAMFILES"] = () => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            ["PROGRAMFILES(X86)"] = () => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };

    /// <summary>Pure syntactic validation & normalization.</summary>
    internal static string? NormalizeTemplate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Example: " %localappdata%/Foo//bar.txt " trims and becomes
        // "%localappdata%\Foo\\bar.txt", with the closing '%' at index 13.
        var candidate = value.Trim().Replace('/', '\\');
        if (candidate.Length is < 5 or > Capacity || candidate.Any(char.IsControl) ||
            candidate.IndexOfAny(['*', '?', '"', '<', '>', '|']) >= 0)
        {
            return null;
        }

        // exactly one known placeholder at the very start; never a wildcard/relative path.
        var closing = candidate.IndexOf('%', 1);
        // The check closing >= 2 forbids an empty name such as "%%\x", and the character after the
        // closing '%' must be a backslash.
        if (!candidate.StartsWith('%') || closing < 2 || closing + 1 >= candidate.Length || candidate[closing + 1] != '\\')
        {
            return null;
        }

        var name = candidate[1..closing].ToUpperInvariant();
        if (!Roots.ContainsKey(name))
        {
            return null;
        }

        // RemoveEmptyEntries collapses doubled separators, so the example yields ["Foo","bar.txt"]
        // and normalizes to "%LOCALAPPDATA%\Foo\bar.txt".
        var suffix = candidate[(closing + 2)..]
            .Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Dot segments and any segment with a colon are rejected outright, so the suffix cannot
        // leave its root.
        if (suffix.Length < 1 || suffix.Any(segment => segment is "." or ".." || segment.Contains(':')))
        {
            return null;
        }

        return $"%{name}%\\{string.Join('\\', suffix)}";
    }

    public LauncherArtifactMonitor(Func<string, string, bool>? exists = null)
    {
        _exists = exists ?? ExactPathExists;
    }

    public void Configure(IReadOnlyList<string> fileIndicators, IReadOnlyList<string> folderIndicators)
    {
        var resolved = new Dictionary<string, ResolvedIndicator>(StringComparer.OrdinalIgnoreCase);
        var complete = true;
        // bound parsing as well as monitoring.
        foreach (var (kind, values) in new[] { ("file", fileIndicators), ("folder", folderIndicators) })
        {
            // Only the first 250 of each kind are parsed; extra entries are dropped and mark the
            // inventory incomplete.
            if (values.Count > 250) complete = false;
            foreach (var value in values.Take(250))
            {
                var item = Resolve(value, kind);
                if (item is null)
                {
                    complete = false;
                    continue;
                }

                // A duplicate template of the same kind overwrites the earlier entry rather than
                // adding a second one.
                resolved[$"{kind}:{item.Template}"] = item;
            }
        }

        // Parsing runs outside the lock; only the swap of the finished set is guarded.
        lock (_gate)
        {
            // After Dispose, configuration is ignored so the cleared state stays empty.
            if (_disposed)
            {
                return;
            }

            // Health is recomputed here, so a successful Configure clears an earlier probe
            // failure.
            _healthy = complete;
            _configured.Clear();
            foreach (var pair in resolved)
            {
                _configured[pair.Key] = pair.Value;
            }

            // a reconfigured monitor must never replay an indicator that is no longer configured.
            foreach (var key in _seen.Keys.Where(key => !_configured.ContainsKey(key)).ToArray())
            {
                _seen.Remove(key);
                _pending.Remove(key);
            }
        }
    }

    public ArtifactMonitorSnapshot Snapshot(int maximum = 64)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return new ArtifactMonitorSnapshot(false, _dropped, Array.Empty<LauncherArtifactHit>());
            }

            // A seen entry is never re-probed, so a path deleted after detection still counts as a
            // hit.
            foreach (var (key, indicator) in _configured)
            {
                if (_seen.ContainsKey(key))
                {
                    continue;
                }

                bool exists;
                try
                {
                    exists = _exists(indicator.FullPath, indicator.Kind);
                }
                catch
                {
                    // a failing indicator marks the inventory incomplete without stopping the scan.
                    _healthy = false;
                    continue;
                }

                if (exists)
                {
                    // Once 512 hits exist, each further hit is counted as dropped rather than
                    // recorded.
                    if (_seen.Count >= Capacity)
                    {
                        _dropped++;
                        _healthy = false;
                        continue;
                    }

                    var hit = new LauncherArtifactHit(indicator.Template, indicator.Kind, DateTimeOffset.UtcNow);
                    _seen[key] = hit;
                    _pending[key] = hit;
                }
            }

            // Any drop forces the reported health to false; the requested count is clamped, so 0
            // returns at most 1 hit and 500 returns at most 64.
            return new ArtifactMonitorSnapshot(_healthy && _dropped == 0, _dropped, _pending.Values.Take(Math.Clamp(maximum, 1, 64)).ToArray());
        }
    }

    public void Acknowledge(IReadOnlyList<LauncherArtifactHit> sent)
    {
        lock (_gate)
        {
            foreach (var hit in sent)
            {
                // IndicatorPath holds the template, so this rebuilds the key that Configure used.
                var key = $"{hit.Kind}:{hit.IndicatorPath}";
                // Record equality includes ObservedAt, so only the very hit that was handed out is
                // dequeued.
                if (_pending.TryGetValue(key, out var pending) && pending == hit)
                {
                    _pending.Remove(key);
                }
            }
        }
    }

    /// <summary>
    /// Re-queues every recorded hit, e.g. so the full inventory can be resent.
    /// </summary>
    public void ReplayInventory()
    {
        lock (_gate)
        {
            foreach (var pair in _seen)
            {
                _pending[pair.Key] = pair.Value;
            }
        }
    }

    private sealed record ResolvedIndicator(string Template, string Kind, string FullPath);

    private static ResolvedIndicator? Resolve(string? template, string kind)
    {
        var normalized = NormalizeTemplate(template);
        if (normalized is null || kind is not ("file" or "folder"))
        {
            return null;
        }

        var closing = normalized.IndexOf('%', 1);
        // The name is already upper-cased and validated by NormalizeTemplate, so the lookup cannot
        // miss.
        var root = Roots[normalized[1..closing]]();
        // A folder the system cannot supply resolves to null, which Configure counts as
        // incomplete.
        if (string.IsNullOrWhiteSpace(root))
        {
            return null;
        }

        // The trailing separator keeps a sibling such as "C:\Temp2\x" from passing the prefix test
        // for "C:\Temp\".
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(rootFull, normalized[(closing + 2)..]));
        return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
            ? new ResolvedIndicator(normalized, kind, full)
            : null;
    }

    private static bool ExactPathExists(string fullPath, string kind)
    {
        // one ACL-checked Windows object query per absent indicator per cycle; never
        // file content, signature, program or window enumeration. ACCESS_DENIED propagates.
        try
        {
            var attributes = File.GetAttributes(fullPath);
            var directory = attributes.HasFlag(FileAttributes.Directory);
            // A folder at a file indicator's path, or the reverse, is not a hit.
            return kind == "folder" ? directory : !directory;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _configured.Clear();
            _seen.Clear();
            _pending.Clear();
        }
    }
}
