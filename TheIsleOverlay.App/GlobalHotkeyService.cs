/*
 * Registers one system-wide hotkey for a WPF window and runs a callback each time Windows reports
 * it. TryRegister parses the gesture text first. It then builds the service, whose constructor
 * hooks the window's message procedure, and finally asks Windows to register the key. If any step
 * fails, it returns null, and a failed registration also disposes the service. WndProc reacts only
 * to hotkey messages carrying this instance's id. Dispose unregisters the key and removes the
 * hook.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

public sealed class GlobalHotkeyService : IDisposable
{
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Added to every registration so that holding the keys down does not fire the action
    /// repeatedly.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    private readonly nint _handle;
    private readonly HwndSource _source;
    private readonly Action _action;
    private readonly int _hotkeyId;
    private bool _registered;
    /// <summary>
    /// Shared counter; Interlocked.Increment gives each instance its own id, starting one above
    /// this seed.
    /// </summary>
    private static int _nextHotkeyId = 0x4D49;

    private GlobalHotkeyService(Window window, Action action)
    {
        _action = action;
        _hotkeyId = Interlocked.Increment(ref _nextHotkeyId);
        _handle = new WindowInteropHelper(window).Handle;
        // A null source throws here, and TryRegister turns that into a null result.
        _source = HwndSource.FromHwnd(_handle) ?? throw new InvalidOperationException("WINDOW HANDLE INVALID");
        _source.AddHook(WndProc);
    }

    public static GlobalHotkeyService? TryRegister(Window window, string hotkey, Action action)
    {
        try
        {
            // Parsing happens before construction, so an invalid gesture throws before any hook is
            // added.
            var parsed = Parse(hotkey);
            var service = new GlobalHotkeyService(window, action);
            (uint modifiers, Key key) = parsed;
            service._registered = RegisterHotKey(service._handle, service._hotkeyId, modifiers | ModNoRepeat, (uint)KeyInterop.VirtualKeyFromKey(key));
            if (!service._registered)
            {
                service.Dispose();
                return null;
            }
            return service;
        }
        catch
        {
            return null;
        }
    }

    private static (uint Modifiers, Key Key) Parse(string value)
    {
        if (!HotkeyGesture.TryParse(value, out HotkeyGesture gesture))
            throw new ArgumentException("Invalid hotkey.", nameof(value));
        // Win32 MOD_CONTROL, MOD_ALT and MOD_SHIFT bits; for example, Ctrl+Shift gives 0x0006.
        uint modifiers = (gesture.Control ? 0x0002u : 0u)
                         | (gesture.Alt ? 0x0001u : 0u)
                         | (gesture.Shift ? 0x0004u : 0u);
        return (modifiers, KeyInterop.KeyFromVirtualKey(gesture.VirtualKey));
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // wParam carries the id passed to RegisterHotKey, which separates this hotkey from others
        // on the same window.
        if (msg == WmHotkey && wParam.ToInt32() == _hotkeyId)
        {
            handled = true;
            _action();
        }
        return nint.Zero;
    }

    public void Dispose()
    {
        if (_registered) UnregisterHotKey(_handle, _hotkeyId);
        // Clearing the flag keeps a second Dispose from unregistering again.
        _registered = false;
        _source.RemoveHook(WndProc);
    }
}
