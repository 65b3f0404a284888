using FreeVoice.Platform;

namespace FreeVoice.Windows;

/// <summary>
/// The home page's guide line. The design text (node 142:404) describes push-to-talk with Ctrl + Space;
/// the current chord and, in toggle mode, the toggle gesture are put in its place.
/// </summary>
public static class HomeInputGuide
{
    const string DesignChord = "Ctrl + Space";
    public static string Text(string template, HotkeyMode mode, string chordText)
    {
        var text = template.Replace(DesignChord, chordText);
        return mode == HotkeyMode.Toggle ? text.Replace("按住", "按一下").Replace("松开", "再按一次") : text;
    }
}
