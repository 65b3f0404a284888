using FreeVoice.Platform;

namespace FreeVoice.Platform.Tests;

public class HotkeyTests
{
    /// <summary>
    /// Feeds a script into one gesture as SingleModifierHook would: "press:t" the key down with
    /// nothing else held, "busy:t" the key down while another key is held, "up" its release,
    /// "other" another key or click, "poll:t" a timer tick with the key down, "lost:t" a tick
    /// with the key already up, "clean" records CleanRelease. Returns the actions that are not None.
    /// </summary>
    static string Run(HotkeyMode mode, bool waitForRelease, string script)
    {
        var gesture = new SingleModifierGesture(); gesture.Reset(mode, waitForRelease);
        var seen = new List<string>();
        foreach (var step in script.Split(' '))
        {
            var parts = step.Split(':'); var t = parts.Length > 1 ? double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 0;
            if (parts[0] == "clean") { seen.Add(gesture.CleanRelease ? "clean" : "spoiled"); continue; }
            var action = parts[0] switch
            {
                "press" => gesture.Press(t, false), "busy" => gesture.Press(t, true), "up" => gesture.Release(),
                "other" => gesture.OtherPressed(), "poll" => gesture.Poll(t, true, false), "lost" => gesture.Poll(t, false, false),
                "pollother" => gesture.Poll(t, true, true), _ => throw new ArgumentException(step)
            };
            if (action != SingleModifierAction.None) seen.Add(action.ToString());
        }
        return string.Join(" ", seen);
    }

    [Theory]
    [InlineData(HotkeyMode.Toggle, false, "press:0 poll:0.1 clean up", "clean Toggle")]
    [InlineData(HotkeyMode.Toggle, false, "press:0 press:0.05 up press:1 up", "Toggle Toggle")]
    [InlineData(HotkeyMode.Toggle, false, "press:0 other clean up", "spoiled")]
    [InlineData(HotkeyMode.Toggle, false, "busy:0 up", "")]
    [InlineData(HotkeyMode.Toggle, false, "press:0 poll:0.6 up", "")]
    [InlineData(HotkeyMode.PushToTalk, false, "press:0 poll:0.1 poll:0.3 poll:0.5 clean up", "Start clean Stop")]
    [InlineData(HotkeyMode.PushToTalk, false, "press:0 poll:0.3 other up", "Start Cancel")]
    [InlineData(HotkeyMode.PushToTalk, false, "press:0 poll:0.3 pollother:0.4 up", "Start Cancel")]
    [InlineData(HotkeyMode.PushToTalk, false, "press:0 other poll:0.5 up", "")]
    [InlineData(HotkeyMode.PushToTalk, false, "press:0 poll:0.1 up", "")]
    // A lost key-up still ends the hold, so the recording stops instead of sticking.
    [InlineData(HotkeyMode.PushToTalk, false, "press:0 poll:0.3 lost:0.4 press:1 poll:1.3", "Start Stop Start")]
    // Key already down at start: its first release only ends the wait.
    [InlineData(HotkeyMode.Toggle, true, "press:0 up press:1 up", "Toggle")]
    [InlineData(HotkeyMode.PushToTalk, true, "poll:0.5 lost:0.6 press:1 poll:1.3", "Start")]
    // Down but never seen by the hook: reported once per physical press.
    [InlineData(HotkeyMode.Toggle, false, "poll:0 poll:0.1 lost:0.2 poll:0.3", "InputUnavailable InputUnavailable")]
    public void SingleKeyGesture(HotkeyMode mode, bool waitForRelease, string script, string expected) => Assert.Equal(expected, Run(mode, waitForRelease, script));

    [Theory]
    [InlineData(0xA4u, true, false, true)]
    [InlineData(0xA4u, false, false, false)]
    [InlineData(0xA4u, true, true, false)]
    [InlineData(0xA2u, true, false, false)]
    public void MasksOnlyCleanAltRelease(uint key, bool clean, bool capture, bool mask) => Assert.Equal(mask, SingleAltRelease.ShouldMask(key, clean, capture));

    [Theory]
    [InlineData(0xA5u, true, 3, true)]
    [InlineData(0xA4u, true, 2, false)]
    [InlineData(0xA4u, false, 0, false)]
    public void AltReleaseReplacement(uint key, bool mask, int sent, bool suppress)
    {
        AltReleaseInput[]? events = null;
        var outcome = SingleAltRelease.Apply(key, mask, SingleModifierAction.Toggle, e => { events = e; return sent; });
        Assert.Equal((SingleModifierAction.Toggle, suppress), (outcome.Action, outcome.SuppressOriginal));
        if (!mask) { Assert.Null(events); return; }
        // A neutral key down/up, then the Alt-up itself, extended for right Alt.
        Assert.Equal(new AltReleaseInput[] { new(SingleAltRelease.MaskKey, false, false), new(SingleAltRelease.MaskKey, true, false), new(key, true, key == 0xA5) }, events!);
    }

    [Theory]
    [InlineData(0x10u, 0x2Au, 0u, 0xA0u)]
    [InlineData(0x10u, 0x36u, 0u, 0xA1u)]
    [InlineData(0x11u, 0x1Du, 0u, 0xA2u)]
    [InlineData(0x11u, 0x1Du, 1u, 0xA3u)]
    [InlineData(0x12u, 0x38u, 0u, 0xA4u)]
    [InlineData(0x12u, 0x38u, 1u, 0xA5u)]
    [InlineData(0xA3u, 0x1Du, 1u, 0xA3u)]
    public void SideSpecificKeys(uint virtualKey, uint scan, uint flags, uint expected) => Assert.Equal(expected, HotkeyKeyPolicy.PhysicalKey(virtualKey, scan, flags));

    [Theory]
    [InlineData(3u, 0x20u, true, false)]
    [InlineData(8u, 0x20u, true, false)]
    [InlineData(0u, 0xA5u, true, true)]
    [InlineData(0u, 0x11u, false, false)]
    [InlineData(2u, 0xA4u, false, false)]
    [InlineData(4u, 0x41u, false, false)]
    [InlineData(0x4002u, 0x20u, false, false)]
    [InlineData(2u, 0x01u, false, false)]
    public void ValidatesChords(uint modifiers, uint key, bool usable, bool single)
    {
        var chord = new HotkeyChord(modifiers, key);
        Assert.Equal((usable, single), (HotkeyKeyPolicy.Error(chord) is null, HotkeyKeyPolicy.IsSingleModifier(chord)));
    }
}
