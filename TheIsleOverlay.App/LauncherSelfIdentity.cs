namespace TheIsleOverlay.App;

/// <summary>
/// Identity of the running launcher, computed once.
///
/// The pid and path are read synchronously; the hash is filled in asynchronously
/// because whole-file hashing of a large exe can take a while.
/// </summary>
internal sealed record LauncherSelfIdentity(int ProcessId, string? ExecutablePath, string? Sha256)
{
    private static LauncherSelfIdentity? _current;
    private static int _hashing;

    /// <summary>
    /// Never blocks: until the background hash is published, callers get a fresh identity with a
    /// null Sha256.
    /// </summary>
    internal static LauncherSelfIdentity Current
    {
        get
        {
            var cached = Volatile.Read(ref _current);
            if (cached is not null)
                return cached;

            // First access may happen on the UI thread. Hash off-thread and publish
            // the result when ready; fall back to a pid/path-only identity meanwhile.
            if (Interlocked.Exchange(ref _hashing, 1) == 0)
            {
                _ = Task.Run(() => Volatile.Write(ref _current, Compute()));
            }

            return new LauncherSelfIdentity(Environment.ProcessId, SafeProcessPath(), null);
        }
    }

    /// <summary>
    /// Blocking variant for callers that must return the authoritative identity,
    /// e.g. immediately before centralized launch.
    /// </summary>
    internal static LauncherSelfIdentity EnsureComputed()
    {
        var cached = Volatile.Read(ref _current);
        if (cached is not null)
            return cached;

        // May hash again even when the background task is running; both produce the same values,
        // so the last write wins harmlessly.
        var computed = Compute();
        Volatile.Write(ref _current, computed);
        return computed;
    }

    private static LauncherSelfIdentity Compute()
    {
        var path = SafeProcessPath();
        string? sha = null;
        if (!string.IsNullOrWhiteSpace(path))
        {
            // Without a path there is no hash, so self-recognition then relies on pid and file
            // metadata.
            sha = new ExecutableIdentityInspector().Inspect(path).Sha256;
        }

        return new LauncherSelfIdentity(Environment.ProcessId, path, sha);
    }

    /// <summary>
    /// Process path can be unavailable; null makes path and hash checks skip rather than throw.
    /// </summary>
    private static string? SafeProcessPath()
    {
        try
        {
            return Environment.ProcessPath;
        }
        catch
        {
            return null;
        }
    }
}
