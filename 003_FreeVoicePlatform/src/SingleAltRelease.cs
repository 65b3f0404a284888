namespace FreeVoice.Platform;

readonly record struct AltReleaseInput(uint Key, bool Up, bool Extended);

static class SingleAltRelease
{
    /// <summary>
    /// An unassigned virtual key: pressing it between Alt down and up keeps Windows from treating
    /// the release as a lone Alt tap, which would open the foreground window's menu bar.
    /// </summary>
    internal const uint MaskKey = 0xE8;

    internal readonly record struct Outcome(SingleModifierAction Action, bool SuppressOriginal);

    /// <summary>
    /// Only a clean release of a bound Alt is masked. During a settings capture the release must
    /// reach the capture window unchanged, or the mask key would be recorded as part of the chord.
    /// </summary>
    internal static bool ShouldMask(uint key, bool cleanRelease, bool captureMode) => key is 0xA4 or 0xA5 && cleanRelease && !captureMode;

    /// <summary>
    /// send returns how many events were injected. The original Alt-up is swallowed only when the
    /// whole replacement went out, so Alt can never be left down.
    /// </summary>
    internal static Outcome Apply(uint key, bool mask, SingleModifierAction action, Func<AltReleaseInput[], int> send)
    {
        if (!mask) return new(action, false);
        AltReleaseInput[] events = [new(MaskKey, false, false), new(MaskKey, true, false), new(key, true, key == 0xA5)];
        return new(action, send(events) == events.Length);
    }
}
