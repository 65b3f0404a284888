namespace FreeVoice.Platform;

interface ISingleModifierBinding : IDisposable
{
    bool IsHeld { get; }
    void Reset(HotkeyMode mode, bool capture = false);
}

/// <summary>
/// error is a Win32 code (0 on success), copied into HotkeyService.LastError.
/// </summary>
delegate ISingleModifierBinding? SingleModifierFactory(uint key, HotkeyMode mode, Action<SingleModifierAction> action, out int error);

enum SingleModifierAction { None, Start, Stop, Cancel, Toggle, InputUnavailable }

/// <summary>
/// State of one bound left/right modifier key. Every event is fed in by the hook thread under its
/// lock; the returned action is published outside it.
/// </summary>
sealed class SingleModifierGesture
{
    /// <summary>
    /// Push-to-talk starts only after the key has been held alone this long, so the first half of
    /// an ordinary shortcut such as Ctrl+C never opens a recording.
    /// </summary>
    internal const double HoldToStart = 0.25;
    /// <summary>
    /// A toggle tap must be released within this time; a longer lone hold is not a tap.
    /// </summary>
    internal const double TapLimit = 0.5;
    HotkeyMode mode;
    double pressedAt;
    bool spoiled, started, unavailableReported;
    public bool Held { get; private set; }
    public bool WaitingForRelease { get; private set; }
    /// <summary>
    /// True while a release now would end an unspoiled gesture.
    /// </summary>
    public bool CleanRelease => Held && !spoiled;

    /// <summary>
    /// waitForRelease makes a key that is already down count only after it has been released once.
    /// </summary>
    public void Reset(HotkeyMode mode, bool waitForRelease)
    {
        this.mode = mode; Held = spoiled = started = unavailableReported = false; WaitingForRelease = waitForRelease;
    }

    public SingleModifierAction Press(double nowSeconds, bool otherHeld)
    {
        // Auto-repeat sends further key-downs while held; only the first one starts a gesture.
        if (WaitingForRelease || Held) return SingleModifierAction.None;
        Held = true; pressedAt = nowSeconds; started = false;
        // A key that is already down turns the press into part of a shortcut.
        spoiled = otherHeld;
        return SingleModifierAction.None;
    }

    public SingleModifierAction Release()
    {
        unavailableReported = false;
        if (WaitingForRelease) { WaitingForRelease = false; return SingleModifierAction.None; }
        if (!Held) return SingleModifierAction.None;
        var clean = !spoiled; var wasStarted = started;
        Held = spoiled = started = false;
        if (mode == HotkeyMode.PushToTalk) return wasStarted ? SingleModifierAction.Stop : SingleModifierAction.None;
        return clean ? SingleModifierAction.Toggle : SingleModifierAction.None;
    }

    /// <summary>
    /// Another key or a mouse click during the hold spoils it; a push-to-talk recording it already
    /// started is cancelled rather than stopped.
    /// </summary>
    public SingleModifierAction OtherPressed()
    {
        if (!Held || spoiled) return SingleModifierAction.None;
        spoiled = true;
        if (!started) return SingleModifierAction.None;
        started = false; return SingleModifierAction.Cancel;
    }

    /// <summary>
    /// keyDown is the physical state of the watched key and otherHeld whether any other key or
    /// button is down, both read from GetAsyncKeyState.
    /// </summary>
    public SingleModifierAction Poll(double nowSeconds, bool keyDown, bool otherHeld)
    {
        if (WaitingForRelease)
        {
            if (!keyDown) { WaitingForRelease = false; unavailableReported = false; }
            return SingleModifierAction.None;
        }
        if (!Held)
        {
            if (!keyDown) { unavailableReported = false; return SingleModifierAction.None; }
            // Down without a press the hook saw: the foreground window hides its input from the
            // hook. Reported once per physical press.
            if (unavailableReported) return SingleModifierAction.None;
            unavailableReported = true; return SingleModifierAction.InputUnavailable;
        }
        // The hook missed the key-up, for example while a secure desktop had the input.
        if (!keyDown) return Release();
        if (otherHeld) return OtherPressed();
        if (spoiled) return SingleModifierAction.None;
        var heldFor = nowSeconds - pressedAt;
        if (mode == HotkeyMode.PushToTalk)
        {
            if (started || heldFor < HoldToStart) return SingleModifierAction.None;
            started = true; return SingleModifierAction.Start;
        }
        if (heldFor > TapLimit) spoiled = true;
        return SingleModifierAction.None;
    }

    public void Cancel() => Reset(mode, false);
}
