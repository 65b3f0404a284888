using FreeVoice.Platform;

namespace FreeVoice.Windows;

/// <summary>
/// One finished shortcut capture: a usable chord, an error to show, or a cancel (Esc).
/// </summary>
public sealed record HotkeyCaptureResult(HotkeyChord? Chord, string? Error, bool Canceled);
