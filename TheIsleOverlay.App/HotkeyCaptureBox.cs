using System.Windows.Controls;
using System.Windows.Input;
using TheIsleOverlay.Core;

namespace TheIsleOverlay.App;

/// <summary>
/// A read-only box that records the next key chord pressed in it. Hotkey holds the chord in the
/// settings' text form ("CTRL+SHIFT+V", empty when none); the box shows it, "Not assigned", or
/// "Press a key…" while it waits for a chord.
/// </summary>
public sealed class HotkeyCaptureBox : TextBox
{
    /// <summary>The keys HotkeyGesture names in words, by virtual-key code.</summary>
    private static readonly Dictionary<int, string> NamedKeys = new()
    {
        [0x20] = "SPACE",
        [0x09] = "TAB",
        [0x21] = "PAGEUP",
        [0x22] = "PAGEDOWN",
        [0x23] = "END",
        [0x24] = "HOME",
        [0x2D] = "INSERT",
        [0x2E] = "DELETE",
    };

    private string _hotkey = string.Empty;
    private bool _waiting;

    public HotkeyCaptureBox()
    {
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
        Cursor = Cursors.Hand;
        ShowHotkey();
    }

    public string Hotkey
    {
        get => _hotkey;
        set
        {
            _hotkey = value ?? string.Empty;
            ShowHotkey();
        }
    }

    /// <summary>
    /// The text form HotkeyGesture.TryParse reads back: CTRL, ALT, SHIFT in that order, then the
    /// key. Null for a key that form cannot name, such as a lone modifier or Escape.
    /// </summary>
    internal static string? Format(HotkeyGesture gesture)
    {
        var vk = gesture.VirtualKey;
        string? key = vk switch
        {
            >= 'A' and <= 'Z' or >= '0' and <= '9' => ((char)vk).ToString(),
            >= 0x70 and <= 0x87 => "F" + (vk - 0x70 + 1),
            _ => NamedKeys.GetValueOrDefault(vk),
        };
        if (key is null) return null;
        return (gesture.Control ? "CTRL+" : "") + (gesture.Alt ? "ALT+" : "") + (gesture.Shift ? "SHIFT+" : "") + key;
    }

    /// <summary>Also called by DalrivikUi.Localize, so the prompts follow a language switch.</summary>
    internal void ShowHotkey()
    {
        Text = _waiting ? LauncherLocalization.Text("Nhấn một phím…")
            : _hotkey.Length > 0 ? _hotkey
            : LauncherLocalization.Text("Chưa gán");
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        _waiting = true;
        ShowHotkey();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        _waiting = false;
        ShowHotkey();
    }

    /// <summary>
    /// Every key is swallowed while the box has focus, Tab included, since TAB is a valid hotkey.
    /// Modifiers alone wait for the key they go with; keys without a text form are ignored.
    /// </summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        e.Handled = true;
        // Alt chords arrive as Key.System with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;
        var modifiers = Keyboard.Modifiers;
        var text = Format(new HotkeyGesture(
            modifiers.HasFlag(ModifierKeys.Control),
            modifiers.HasFlag(ModifierKeys.Alt),
            modifiers.HasFlag(ModifierKeys.Shift),
            KeyInterop.VirtualKeyFromKey(key)));
        if (text is null) return;
        _hotkey = text;
        _waiting = false;
        ShowHotkey();
    }
}
