using FreeVoice.Platform;

namespace FreeVoice.Windows;

public static class HotkeySettingsTransaction
{
    /// <summary>
    /// The new binding is registered before anything is saved, so settings never name a chord that
    /// is not bound. When saving fails the old chord and mode are registered again. ready tells
    /// whether a hotkey is registered afterwards.
    /// </summary>
    public static bool Apply(HotkeyService? hotkey, AppSettings current, AppSettings next, Action<AppSettings> save, out string? failure, out bool ready)
    {
        ready = hotkey?.IsRegistered == true;
        if (hotkey is null || !hotkey.TryUpdate(next.Chord, next.Mode))
        {
            // 1409 is ERROR_HOTKEY_ALREADY_REGISTERED: another program holds the chord.
            failure = hotkey?.LastError == 1409 ? "此快捷键已被其他程序占用，原快捷键保留。" : "此快捷键暂不可用，原快捷键保留。";
            return false;
        }
        try { save(next); }
        catch (Exception)
        {
            hotkey.TryUpdate(current.Chord, current.Mode);
            ready = hotkey.IsRegistered;
            failure = "偏好保存失败，原快捷键保留。";
            return false;
        }
        failure = null; ready = true;
        return true;
    }
}
