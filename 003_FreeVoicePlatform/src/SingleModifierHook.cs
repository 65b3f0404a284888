/*
 * Watches one key system-wide through low-level keyboard and mouse hooks on a dedicated background
 * thread, feeds presses, releases and other input into a gesture state machine, and publishes the
 * actions it returns. Create starts the thread and waits for it to take a per-session, per-key
 * mutex, install both hooks and start a 15 ms timer. The timer lets the gesture time holds and
 * notice other keys through polling. Hook callbacks, the timer and public members all touch
 * gesture and otherHeld only under gate. Dispose posts WM_QUIT and joins the thread, whose finally
 * block unhooks and releases everything.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace FreeVoice.Platform;

sealed class SingleModifierHook : ISingleModifierBinding
{
    readonly uint key;
    readonly Action<SingleModifierAction> publish;
    readonly Thread thread;
    /// <summary>
    /// Native hooks call these delegates, so they are held in fields to stay reachable while
    /// installed.
    /// </summary>
    readonly HookProc callback;
    readonly HookProc mouseCallback;
    /// <summary>
    /// Read without the lock by the hook thread and callbacks; Dispose sets it once.
    /// </summary>
    volatile bool disposed;
    bool captureMode;
    readonly SingleModifierGesture gesture = new();
    readonly object gate = new();
    readonly ManualResetEventSlim ready = new(false);
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// A random nonzero tag written into the extra info of injected events, so the keyboard hook
    /// can recognise them.
    /// </summary>
    readonly nuint ownInputTag = unchecked((nuint)Random.Shared.NextInt64(1, long.MaxValue));
    /// <summary>
    /// True while another key or button is believed down; hooks set it on any other press, and only
    /// the timer poll clears it.
    /// </summary>
    bool otherHeld;
    uint threadId;
    nint hook;
    nint mouseHook;
    nuint timer;
    /// <summary>
    /// Zero on success, otherwise a Win32 error code that Run sets before signalling ready.
    /// </summary>
    int error;

    SingleModifierHook(uint key, HotkeyMode mode, Action<SingleModifierAction> action)
    {
        this.key = key;
        publish = action;
        callback = Keyboard;
        mouseCallback = Mouse;
        gesture.Reset(mode, true);
        thread = new Thread(Run) { IsBackground = true, Name = "FreeVoice single shortcut" };
        thread.Start();
    }

    public static ISingleModifierBinding? Create(uint key, HotkeyMode mode, Action<SingleModifierAction> action, out int error)
    {
        var binding = new SingleModifierHook(key, mode, action);
        // If the thread neither succeeds nor fails within three seconds, the binding is torn down
        // and the Win32 timeout code 1460 is reported.
        if (!binding.ready.Wait(TimeSpan.FromSeconds(3))) { binding.Dispose(); error = 1460; return null; }
        // Run sets error before ready on every path, so this read sees the final outcome.
        error = binding.error;
        if (error == 0) return binding;
        binding.Dispose();
        return null;
    }

    /// <summary>
    /// Reports held if the gesture thinks so or if the key is physically down right now.
    /// </summary>
    public bool IsHeld { get { lock (gate) return gesture.Held || Down(key); } }

    // Start or leave a settings capture.
    public void Reset(HotkeyMode mode, bool capture = false)
    { lock (gate) { captureMode = capture; gesture.Reset(mode, true); otherHeld = true; } }

    /// <summary>
    /// Costs up to 252 GetAsyncKeyState calls per scan. The generic Shift/Control/Alt codes read as
    /// down whenever either side is, so a held side-specific key would otherwise count as another
    /// key.
    /// </summary>
    bool OtherDown()
    {
        // Mouse buttons, then every other key except the generic Shift/Control/Alt codes.
        foreach (uint candidate in new uint[] { 0x01, 0x02, 0x04, 0x05, 0x06 })
            if (Down(candidate)) return true;
        for (uint candidate = 0x08; candidate < 0xFF; candidate++)
            if (candidate != key && candidate is not (Native.CSharpWin32.VkShift or Native.CSharpWin32.VkControl or Native.CSharpWin32.VkMenu) && Down(candidate)) return true;
        return false;
    }

    [DllImport("user32", SetLastError = true)] static extern nint SetWindowsHookEx(int type, HookProc callback, nint module, uint thread);
    [DllImport("user32", SetLastError = true)] static extern uint SendInput(uint count, NativeInput[] inputs, int size);
    [DllImport("user32")] static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32")] static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32")] static extern short GetAsyncKeyState(int key);
    [DllImport("kernel32")] static extern uint GetCurrentThreadId();
    [DllImport("kernel32", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string? module);
    [DllImport("user32")] static extern int GetMessage(out MessageData message, nint hwnd, uint min, uint max);
    [DllImport("user32")] static extern bool TranslateMessage(ref MessageData message);
    [DllImport("user32")] static extern nint DispatchMessage(ref MessageData message);
    [DllImport("user32")] static extern bool PostThreadMessage(uint thread, uint message, nuint wParam, nint lParam);
    [DllImport("user32", SetLastError = true)] static extern nuint SetTimer(nint hwnd, nuint id, uint interval, nint callback);
    [DllImport("user32")] static extern bool KillTimer(nint hwnd, nuint id);

    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down at this moment.
    /// </summary>
    static bool Down(uint vk) => (GetAsyncKeyState((int)vk) & 0x8000) != 0;
    /// <summary>
    /// Callers invoke this outside the gate lock, so publish never runs while the lock is held.
    /// </summary>
    void Emit(SingleModifierAction action) { if (action != SingleModifierAction.None && !disposed) publish(action); }

    void Run()
    {
        Mutex? instance = null;
        bool owned = false;
        try
        {
            threadId = GetCurrentThreadId();
            // The Local namespace plus the session id and hex key code let only one binding per
            // key exist in a session.
            instance = new Mutex(false, $@"Local\FreeVoice-SingleKey-{Process.GetCurrentProcess().SessionId}-{key:X2}");
            // WaitOne(0) does not block. An abandoned mutex is still acquired by this thread.
            try { owned = instance.WaitOne(0); }
            catch (AbandonedMutexException) { owned = true; } // The previous instance crashed.
            // 1409 reports that another binding already owns this key.
            if (!owned) { error = 1409; return; }
            // Keys already down when the hooks start still count as other input.
            lock (gate) otherHeld = OtherDown();
            // Type 13 is the global low-level keyboard hook. Its callbacks run on this thread, so
            // the loop below must keep pumping messages.
            hook = SetWindowsHookEx(13, callback, GetModuleHandle(null), 0);
            // Falls back to 6 when no last error is set, so a failure never reads as success.
            if (hook == 0) { error = Marshal.GetLastWin32Error(); if (error == 0) error = 6; return; }
            mouseHook = SetWindowsHookEx(14, mouseCallback, GetModuleHandle(null), 0);
            if (mouseHook == 0) { error = Marshal.GetLastWin32Error(); if (error == 0) error = 6; return; }
            // A thread timer with no window; the returned id is kept for KillTimer, and its
            // WM_TIMER messages arrive through GetMessage.
            timer = SetTimer(0, 1, 15, 0);
            if (timer == 0) { error = Marshal.GetLastWin32Error(); if (error == 0) error = 6; return; }
            ready.Set();
            while (!disposed)
            {
                var result = GetMessage(out var message, 0, 0, 0);
                // GetMessage returns 0 for WM_QUIT and -1 on error; both end the loop.
                if (result <= 0) break;
                if (message.Message == 0x0113) // WM_TIMER
                {
                    SingleModifierAction action;
                    lock (gate)
                    {
                        // When nothing is held, pending or marked other, the tick skips the costly
                        // key scan.
                        if (!gesture.Held && !gesture.WaitingForRelease && !otherHeld) continue;
                        otherHeld = OtherDown();
                        action = gesture.Poll(clock.Elapsed.TotalSeconds, Down(key), otherHeld);
                    }
                    Emit(action);
                    continue;
                }
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
        }
        catch (Exception) { error = 6; }
        finally
        {
            // Cleanup runs on the owning thread, which ReleaseMutex requires. The final ready.Set
            // unblocks Create on failure too.
            if (hook != 0) { UnhookWindowsHookEx(hook); hook = 0; }
            if (mouseHook != 0) { UnhookWindowsHookEx(mouseHook); mouseHook = 0; }
            if (timer != 0) KillTimer(0, timer);
            if (owned) instance?.ReleaseMutex();
            instance?.Dispose();
            ready.Set();
        }
    }

    nint Mouse(int code, nint message, nint data)
    {
        // Reacts only to button presses and wheel turns, not to moves or releases.
        if (code >= 0 && !disposed && message is 0x0201 or 0x0204 or 0x0207 or 0x020A or 0x020B or 0x020E)
        {
            SingleModifierAction action;
            lock (gate) { otherHeld = true; action = gesture.OtherPressed(); }
            Emit(action);
        }
        return CallNextHookEx(mouseHook, code, message, data);
    }

    nint Keyboard(int code, nint message, nint data)
    {
        // Handles key down, key up and their system (Alt) variants.
        if (code >= 0 && !disposed && message is 0x0100 or 0x0101 or 0x0104 or 0x0105)
        {
            var input = Marshal.PtrToStructure<KeyboardData>(data);
            // Our own generated input must not count as another key.
            if (IsOwnInput(input.Flags, input.Extra, ownInputTag)) return CallNextHookEx(hook, code, message, data);
            uint vk = HotkeyKeyPolicy.PhysicalKey(input.Key, input.Scan, input.Flags);
            bool down = message is 0x0100 or 0x0104;
            var action = SingleModifierAction.None;
            var maskAltRelease = false;
            lock (gate)
            {
                // Flag 2 marks input injected from lower integrity. It counts as other input, and
                // a release of the key still ends the gesture.
                if ((input.Flags & 2) != 0) // LLKHF_LOWER_IL_INJECTED
                {
                    otherHeld = true; action = gesture.OtherPressed();
                    if (vk == key && !down) { gesture.Release(); }
                }
                else if (vk == key)
                {
                    // Check state before this event mutates the gesture.
                    maskAltRelease = !down && SingleAltRelease.ShouldMask(key, gesture.CleanRelease, captureMode);
                    action = down ? gesture.Press(clock.Elapsed.TotalSeconds, otherHeld) : gesture.Release();
                }
                else if (down) { otherHeld = true; action = gesture.OtherPressed(); }
            }
            // Apply receives the mask decision, the action and SendAltRelease as a callback. It
            // returns the action to publish and whether to swallow this event.
            var release = SingleAltRelease.Apply(key, maskAltRelease, action, SendAltRelease);
            Emit(release.Action);
            // A nonzero return from a low-level hook stops the event from reaching other
            // applications.
            if (release.SuppressOriginal) return 1;
        }
        return CallNextHookEx(hook, code, message, data);
    }

    // Mark the events we generate so the hook can recognize them.
    int SendAltRelease(AltReleaseInput[] events)
    {
        // Type 1 is keyboard input. Flag 2 is key-up and flag 1 is extended key.
        var inputs = events.Select(event_ => new NativeInput { Type = 1, Data = new InputUnion { Keyboard = new KeyboardInput {
                Key = (ushort)event_.Key,
                Flags = (event_.Up ? 2u : 0) | (event_.Extended ? 1u : 0),
                Extra = ownInputTag
            } } }).ToArray();
        return unchecked((int)SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeInput>()));
    }

    /// <summary>
    /// 0x10 is the injected flag. Both it and a matching tag are required, so other programs'
    /// injected input still counts.
    /// </summary>
    internal static bool IsOwnInput(uint flags, nuint extra, nuint tag) => (flags & 0x10) != 0 && extra == tag;

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        lock (gate) gesture.Cancel();
        if (threadId != 0) PostThreadMessage(threadId, 0x0012, 0, 0);
        // Dispose may run inside a publish callback on the hook thread, which must not join
        // itself.
        if (!ReferenceEquals(Thread.CurrentThread, thread)) thread.Join(TimeSpan.FromSeconds(2));
        GC.KeepAlive(callback);
        GC.KeepAlive(mouseCallback);
    }

    delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)] struct KeyboardData { public uint Key, Scan, Flags, Time; public nuint Extra; }
    /// <summary>
    /// The union holds MouseInput too, so the struct matches the native INPUT size passed to
    /// SendInput.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct NativeInput { public uint Type; public InputUnion Data; }
    [StructLayout(LayoutKind.Explicit)] struct InputUnion { [FieldOffset(0)] public KeyboardInput Keyboard; [FieldOffset(0)] public MouseInput Mouse; }
    [StructLayout(LayoutKind.Sequential)] struct MouseInput { public int X, Y; public uint Data, Flags, Time; public nuint Extra; }
    [StructLayout(LayoutKind.Sequential)] struct KeyboardInput { public ushort Key, Scan; public uint Flags, Time; public nuint Extra; }
    [StructLayout(LayoutKind.Sequential)]
    struct MessageData { public nint Hwnd; public uint Message; public nuint WParam; public nint LParam; public uint Time; public int X, Y; public uint Private; }
}
