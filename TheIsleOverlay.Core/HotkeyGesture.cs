namespace TheIsleOverlay.Core;

/// <summary>
/// A key chord in the settings' text form, such as "CTRL+M", "F9", "V" or "CTRL+SHIFT+V":
/// modifiers, then one key, joined by '+'. VirtualKey is the Win32 virtual-key code.
/// </summary>
public readonly record struct HotkeyGesture(bool Control, bool Alt, bool Shift, int VirtualKey)
{
    private static readonly Dictionary<string, int> NamedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["SPACE"] = 0x20,
        ["TAB"] = 0x09,
        ["PAGEUP"] = 0x21,
        ["PAGEDOWN"] = 0x22,
        ["END"] = 0x23,
        ["HOME"] = 0x24,
        ["INSERT"] = 0x2D,
        ["DELETE"] = 0x2E,
    };

    public static bool TryParse(string value, out HotkeyGesture gesture)
    {
        gesture = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        bool control = false, alt = false, shift = false;
        // Entries are trimmed, so "Ctrl + m" parses like "CTRL+M". The last entry is always the
        // key and every earlier one a modifier, in any order; "CTRL+" leaves an empty key and
        // fails.
        var parts = value.Split('+', StringSplitOptions.TrimEntries);
        for (var index = 0; index < parts.Length - 1; index++)
        {
            switch (parts[index].ToUpperInvariant())
            {
                // The when guards reject a repeated modifier: "CTRL+CONTROL+M" falls to default
                // and fails.
                case "CTRL" or "CONTROL" when !control: control = true; break;
                case "ALT" when !alt: alt = true; break;
                case "SHIFT" when !shift: shift = true; break;
                default: return false;
            }
        }

        if (!TryParseKey(parts[^1], out var virtualKey)) return false;
        gesture = new HotkeyGesture(control, alt, shift, virtualKey);
        return true;
    }

    private static bool TryParseKey(string key, out int virtualKey)
    {
        virtualKey = 0;
        if (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]))
        {
            // Win32 uses the upper-case ASCII code for letters and digits.
            virtualKey = char.ToUpperInvariant(key[0]);
            return true;
        }

        if (key.Length > 1 && (key[0] is 'F' or 'f')
            && int.TryParse(key.AsSpan(1), System.Globalization.NumberStyles.None, null, out var number)
            && number is >= 1 and <= 24)
        {
            // F1 gives 0x70 and F24 gives 0x87. NumberStyles.None allows no sign or spaces but
            // does allow leading zeros, so "F01" is F1.
            virtualKey = 0x70 + number - 1;
            return true;
        }

        return NamedKeys.TryGetValue(key, out virtualKey);
    }
}
