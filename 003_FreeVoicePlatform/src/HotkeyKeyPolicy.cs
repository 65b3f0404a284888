namespace FreeVoice.Platform;

/// <summary>
/// PushToTalk is 0, so default settings hold a defined mode.
/// </summary>
public enum HotkeyMode { PushToTalk, Toggle }

public static class HotkeyKeyPolicy
{
    const uint LeftShift = 0xA0, RightShift = 0xA1, LeftControl = 0xA2, RightControl = 0xA3, LeftAlt = 0xA4, RightAlt = 0xA5;
    const uint ModifierBits = Native.MOD_ALT | Native.MOD_CONTROL | Native.MOD_SHIFT | Native.MOD_WIN;

    /// <summary>
    /// The hook may report the generic Shift, Ctrl or Alt code; right Shift is told apart by its
    /// scan code (0x36), right Ctrl and right Alt by the extended-key flag (bit 0).
    /// </summary>
    public static uint PhysicalKey(uint virtualKey, uint scanCode, uint flags) => virtualKey switch
    {
        Native.CSharpWin32.VkShift => scanCode == 0x36 ? RightShift : LeftShift,
        Native.CSharpWin32.VkControl => (flags & 1) != 0 ? RightControl : LeftControl,
        Native.CSharpWin32.VkMenu => (flags & 1) != 0 ? RightAlt : LeftAlt,
        _ => virtualKey
    };

    public static bool IsSingleModifier(HotkeyChord chord) => chord.Modifiers == 0 && chord.VirtualKey is >= LeftShift and <= RightAlt;

    /// <summary>
    /// Null for a usable chord, else a message for the settings page. A bare key or Shift alone
    /// with a key would swallow ordinary typing, and a modifier key as the chord's key never
    /// arrives as a RegisterHotKey key.
    /// </summary>
    public static string? Error(HotkeyChord? chord)
    {
        if (chord is null) return "请选择快捷键。";
        if (IsSingleModifier(chord)) return null;
        if ((chord.Modifiers & ~ModifierBits) != 0) return "快捷键含有无法识别的修饰键。";
        if (chord.VirtualKey is <= 0x06 or >= 0xFF) return "请在修饰键之外再按一个普通键。";
        if (chord.VirtualKey is Native.CSharpWin32.VkShift or Native.CSharpWin32.VkControl or Native.CSharpWin32.VkMenu or Native.CSharpWin32.VkLwin or Native.CSharpWin32.VkRwin || chord.VirtualKey is >= LeftShift and <= RightAlt)
            return chord.Modifiers == 0 ? "只有左/右 Ctrl、Alt、Shift 可以单独使用。" : "修饰键不能作为快捷键的主键。";
        if ((chord.Modifiers & (Native.MOD_ALT | Native.MOD_CONTROL | Native.MOD_WIN)) == 0) return "普通键需要与 Ctrl、Alt 或 Win 组合使用。";
        return null;
    }

    /// <summary>
    /// The display name of a key bound alone; null for keys that cannot be bound alone.
    /// </summary>
    public static string? KeyName(uint virtualKey) => virtualKey switch
    {
        LeftShift => "左 Shift", RightShift => "右 Shift",
        LeftControl => "左 Ctrl", RightControl => "右 Ctrl",
        LeftAlt => "左 Alt", RightAlt => "右 Alt",
        _ => null
    };
}
