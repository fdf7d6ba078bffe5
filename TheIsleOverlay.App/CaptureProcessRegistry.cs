/*
 * Tracks running recorder processes by process ID and reports whether any are present. Both
 * observe methods return true only when that yes/no state flips, so a second recorder starting
 * returns false.
 */
using System.IO;

namespace TheIsleOverlay.App;

internal sealed class CaptureProcessRegistry
{
    private readonly Dictionary<int, string> _recorders = [];

    public bool IsActive => _recorders.Count > 0;

    /// <summary>
    /// Distinct names sorted case-insensitively, used for the log line.
    /// </summary>
    public IReadOnlyList<string> ActiveNames =>
        _recorders.Values.Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase).ToArray();

    public bool ObserveStarted(int processId, string processName)
    {
        var before = IsActive;
        // A start for a non-positive ID or a non-recorder name removes any existing entry with
        // that ID, so a reused ID does not stay counted.
        if (processId <= 0 || !CaptureCompatibilityPolicy.IsKnownRecorder(processName))
        {
            _ = _recorders.Remove(processId);
        }
        else
        {
            _recorders[processId] = Path.GetFileName(processName.Trim());
        }

        return before != IsActive;
    }

    public bool ObserveStopped(int processId)
    {
        var before = IsActive;
        _ = _recorders.Remove(processId);
        return before != IsActive;
    }
}
