using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TheIsleOverlay.App;

/// <summary>
/// The user32 calls the overlay map needs: click-through styles, the foreground window, the
/// cursor's display counter and its confinement.
/// </summary>
internal static class OverlayMapNative
{
    internal const int GwlExStyle = -20;
    internal const int WsExTransparent = 0x20;
    internal const int WsExNoActivate = 0x08000000;
    private const int SmXVirtualScreen = 76;
    private const int SmYVirtualScreen = 77;
    private const int SmCxVirtualScreen = 78;
    private const int SmCyVirtualScreen = 79;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    internal static extern int GetWindowLong(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    internal static extern int SetWindowLong(nint window, int index, int value);
    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")]
    internal static extern int ShowCursor(bool show);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll")]
    private static extern bool GetClipCursor(out NativeRect rect);
    [DllImport("user32.dll")]
    private static extern bool ClipCursor(nint rect);
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    /// <summary>Sets or clears the two styles that let input fall through to the game.</summary>
    internal static void SetClickThrough(nint window, bool enabled)
    {
        if (window == 0) return;
        var style = GetWindowLong(window, GwlExStyle);
        style = enabled ? style | WsExTransparent | WsExNoActivate : style & ~WsExTransparent & ~WsExNoActivate;
        SetWindowLong(window, GwlExStyle, style);
    }

    /// <summary>True when the window belongs to a process of that name.</summary>
    internal static bool IsProcessWindow(nint window, string processName)
    {
        if (window == 0 || GetWindowThreadProcessId(window, out var processId) == 0) return false;
        try
        {
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            // The process ended between the two calls.
            return false;
        }
    }

    /// <summary>
    /// Games keep the cursor clipped to their window; the large map needs the whole screen, so a
    /// clip that LargeMapInputPolicy counts as confining is released.
    /// </summary>
    internal static void ReleaseCursorConfinement()
    {
        if (!GetClipCursor(out var clip)) return;
        if (LargeMapInputPolicy.IsCursorConfined(clip.Left, clip.Top, clip.Right, clip.Bottom,
                GetSystemMetrics(SmXVirtualScreen), GetSystemMetrics(SmYVirtualScreen),
                GetSystemMetrics(SmCxVirtualScreen), GetSystemMetrics(SmCyVirtualScreen)))
            ClipCursor(0);
    }
}
