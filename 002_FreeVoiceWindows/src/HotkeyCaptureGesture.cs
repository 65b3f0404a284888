using FreeVoice.Platform;

namespace FreeVoice.Windows;

/// <summary>
/// Collects the keys of one shortcut capture in the settings page. Keys pressed together form the
/// chord, which is decided when the last of them is released; a side-specific modifier pressed
/// and released alone (0xA0-0xA5) becomes a single-key binding.
/// </summary>
public sealed class HotkeyCaptureGesture
{
    const uint Escape = 0x1B;
    readonly HashSet<uint> held = [], pressed = [];

    /// <summary>
    /// Called again for modifiers that are still held, so repeats are harmless.
    /// </summary>
    public void Down(uint virtualKey) { held.Add(virtualKey); pressed.Add(virtualKey); }

    /// <summary>
    /// Null while keys of the gesture are still down, or for the release of a key that was already
    /// down before the capture began.
    /// </summary>
    public HotkeyCaptureResult? Up(uint virtualKey)
    {
        if (!held.Remove(virtualKey) || held.Count > 0) return null;
        if (pressed.Contains(Escape)) return new(null, null, true);
        uint modifiers = 0; var keys = new List<uint>();
        foreach (var key in pressed)
        {
            uint bit = Modifier(key);
            if (bit == 0) keys.Add(key); else modifiers |= bit;
        }
        if (keys.Count > 1) return new(null, "只能包含一个普通键，请重新按下。", false);
        var sideModifiers = pressed.Where(k => k is >= 0xA0 and <= 0xA5).ToArray();
        HotkeyChord chord = keys.Count == 1 ? new(modifiers, keys[0])
            : pressed.Count == 1 && sideModifiers.Length == 1 ? new(0, sideModifiers[0])
            : new(modifiers, 0);
        return HotkeyKeyPolicy.Error(chord) is { } error ? new(null, error, false) : new(chord, null, false);
    }

    /// <summary>
    /// RegisterHotKey's modifier bits: 1 Alt, 2 Ctrl, 4 Shift, 8 Win; 0 for any other key.
    /// </summary>
    static uint Modifier(uint key) => key switch
    {
        0x10 or 0xA0 or 0xA1 => 4,
        0x11 or 0xA2 or 0xA3 => 2,
        0x12 or 0xA4 or 0xA5 => 1,
        0x5B or 0x5C => 8,
        _ => 0
    };
}
