/*
 * Checks that HotkeyCaptureBox.Format writes a gesture as its modifiers in CTRL, ALT, SHIFT order
 * followed by the key name, joined by '+'. It also checks that HotkeyGesture.TryParse reads that
 * text back into an equal gesture, and that keys the text form cannot name format to null. Key
 * codes map to names as the data shows, for example 0x78 to F9 and 0x21 to PAGEUP.
 */
using TheIsleOverlay.App;
using TheIsleOverlay.Core;
using Xunit;

namespace TheIsleOverlay.Tests;

public sealed class HotkeyCaptureBoxTests
{
    [Theory]
    [InlineData(true, false, true, 'V', "CTRL+SHIFT+V")]
    [InlineData(true, true, true, '7', "CTRL+ALT+SHIFT+7")]
    [InlineData(false, false, false, 0x78, "F9")]
    [InlineData(false, true, false, 0x87, "ALT+F24")]
    [InlineData(true, false, false, 0x21, "CTRL+PAGEUP")]
    public void ChordTextIsWhatTheSettingsParserReads(bool control, bool alt, bool shift, int key, string expected)
    {
        var gesture = new HotkeyGesture(control, alt, shift, key);
        var text = HotkeyCaptureBox.Format(gesture);
        Assert.Equal(expected, text);
        Assert.True(HotkeyGesture.TryParse(text!, out var parsed));
        Assert.Equal(gesture, parsed);
    }

    [Theory]
    [InlineData(0x1B)] // Escape
    [InlineData(0x11)] // Control on its own
    [InlineData(0x88)] // past F24
    public void KeysTheTextFormCannotNameGiveNoChord(int key)
    {
        // The Control modifier is set, so the null result comes from the key alone.
        Assert.Null(HotkeyCaptureBox.Format(new HotkeyGesture(true, false, false, key)));
    }
}
