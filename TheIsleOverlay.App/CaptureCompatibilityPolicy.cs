using System.IO;

namespace TheIsleOverlay.App;

/// <summary>
/// Maps recorder-specific categories onto the vendor-supported DirectComposition
/// software-render path. The game's original D3D11 present path is untouched.
/// </summary>
internal static class CaptureCompatibilityPolicy
{
    /// <summary>
    /// Stems are compared case-insensitively, without directory and without ".exe".
    /// </summary>
    private static readonly HashSet<string> RecorderProcessNames = new(
        StringComparer.OrdinalIgnoreCase)
    {
        // OBS Studio 30+/32-bit helper and Streamlabs/XSplit/Prism/TikTok/Bandicam.
        "obs32", "obs64", "streamlabs obs", "streamlabs desktop",
        "xsplit.core", "xsplitbroadcaster", "prism live studio", "prismlivestudio",
        "tiktok live studio", "bandicam", "bdcam", "action_x64", "camtasiastudio"
    };

    public static bool IsKnownRecorder(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
        {
            return false;
        }

        // Accepts a full path or a file name, e.g. "C:\\x\\OBS64.EXE" → "OBS64" → matches "obs64".
        var leaf = Path.GetFileName(processName.Trim());
        var stem = leaf.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? leaf[..^4]
            : leaf;
        return RecorderProcessNames.Contains(stem);
    }
}
