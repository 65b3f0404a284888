/*
 * Binds one global hotkey chord to a WPF window and turns its presses into toggle, start, stop,
 * cancel and capture events. Ordinary chords use native hotkey registration, whose WM_HOTKEY
 * messages arrive through a hook on the window's HwndSource. A single-modifier chord goes to a
 * binding from the injected factory, and that binding's callbacks are marshalled onto the
 * dispatcher. A 15 ms dispatcher timer polls key state to detect release for push-to-talk and to
 * lift a block while keys of a newly bound chord are still down. Register must come first, and
 * calls belong on the window's dispatcher thread.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;

namespace FreeVoice.Platform;

public sealed record HotkeyChord(uint Modifiers, uint VirtualKey)
{
    /// <summary>
    /// Ctrl+Alt+Space.
    /// </summary>
    public static HotkeyChord Default { get; } = new(Native.MOD_ALT | Native.MOD_CONTROL, (uint)System.Windows.Input.KeyInterop.VirtualKeyFromKey(System.Windows.Input.Key.Space));
}

public sealed class HotkeyService:IDisposable
{
    /// <summary>
    /// Two ids alternate so a new chord is registered before the old one is released; if
    /// registration fails, the old binding stays intact.
    /// </summary>
    const int FirstId=18006,SecondId=18007;
    IntPtr hwnd;HwndSource? source;DispatcherTimer? release;bool held,nativeRegistered,singleStarted,nativeBlocked;
    volatile bool capturing;
    /// <summary>
    /// Incrementing either counter makes single-modifier callbacks that are already queued drop
    /// themselves.
    /// </summary>
    volatile int bindingVersion,inputEpoch;
    ISingleModifierBinding? single;
    readonly SingleModifierFactory singleFactory;
    HotkeyMode mode;
    public event Action? ToggleRequested,StartRequested,StopRequested,CancelRequested,InputUnavailable;
    public event Action<HotkeyChord>? CaptureRequested;
    public int LastError{get;private set;}
    public bool IsRegistered=>nativeRegistered||single is not null;
    public HotkeyService():this(SingleModifierHook.Create){}
    int activeId=FirstId;
    public HotkeyChord Chord{get;private set;}=HotkeyChord.Default;
    internal HotkeyService(SingleModifierFactory factory){singleFactory=factory;}
    public bool Register(IntPtr window,HotkeyMode requestedMode,HotkeyChord? chord=null)
    {
        var c=chord??HotkeyChord.Default;
        // Registering again with the same window only updates the binding; a different window is
        // refused and state is left unchanged.
        if(hwnd!=0){if(window==hwnd)return TryUpdate(c,requestedMode);LastError=170;return false;}
        var owner=HwndSource.FromHwnd(window)??throw new ArgumentException("WPF HWND required",nameof(window));
        owner.Dispatcher.VerifyAccess();
        // activeId starts at SecondId so the first TryUpdate picks FirstId.
        Validate(c);source=owner;source.AddHook(HandleMessage);hwnd=window;mode=requestedMode;activeId=SecondId;
        release=new(TimeSpan.FromMilliseconds(15),DispatcherPriority.Input,(_,_)=>CheckRelease(),source.Dispatcher);release.Stop();
        return TryUpdate(c,requestedMode);
    }
    public bool TryUpdate(HotkeyChord chord,HotkeyMode? requestedMode=null)
    {
        if(source is null||hwnd==0){LastError=6;return false;}
        source.Dispatcher.VerifyAccess();Validate(chord);
        if(requestedMode is not null&&!Enum.IsDefined(requestedMode.Value))throw new ArgumentOutOfRangeException(nameof(requestedMode));
        // A chord cannot be swapped while a press is in progress, except during capture, so a
        // started session is not orphaned.
        if(!capturing&&(held||(single?.IsHeld??false))){LastError=170;return false;}
        // Same chord already bound: only the mode changes, and the epoch bump discards callbacks
        // queued under the old mode.
        if(chord==Chord&&(nativeRegistered||single is not null)){mode=requestedMode??mode;single?.Reset(mode,false);inputEpoch++;LastError=0;return true;}
        var id=activeId==FirstId?SecondId:FirstId;ISingleModifierBinding? nextSingle=null;
        var nextMode=requestedMode??mode;
        if(HotkeyKeyPolicy.IsSingleModifier(chord))
        {
            // The version passed is bindingVersion+1, which matches only after the increment
            // below, so this binding's callbacks count only once it is installed.
            nextSingle=CreateSingle(chord,nextMode,source!,bindingVersion+1);if(nextSingle is null)return false;
        }
        else if(!Native.RegisterHotKey(hwnd,id,Native.MOD_NOREPEAT|chord.Modifiers,chord.VirtualKey)){LastError=Marshal.GetLastWin32Error();return false;}
        inputEpoch++;
        bindingVersion++;
        // The old binding is disposed or unregistered only after the new one succeeded.
        single?.Dispose();
        single=nextSingle;
        if(nativeRegistered)Native.UnregisterHotKey(hwnd,activeId);
        nativeRegistered=nextSingle is null;
        activeId=id;Chord=chord;mode=nextMode;LastError=0;
        // If keys of the new chord are already down, presses are ignored until all of them are
        // released.
        nativeBlocked=nativeRegistered&&AnyBoundKeyDown();
        if(nativeBlocked)release?.Start();
        return true;
    }
    ISingleModifierBinding? CreateSingle(HotkeyChord chord,HotkeyMode requestedMode,HwndSource owner,int version)
    {
        var result=singleFactory(chord.VirtualKey,requestedMode,action=>
        {
            // The epoch is captured when the action is raised, so a reset or mode change before
            // the dispatcher runs it drops the action.
            var epoch=inputEpoch;
            owner.Dispatcher.BeginInvoke(DispatcherPriority.Input,new Action(()=>
            {
                if(!ReferenceEquals(source,owner)||bindingVersion!=version||inputEpoch!=epoch||capturing)return;
                switch(action)
                {
                    case SingleModifierAction.Start:singleStarted=true;StartRequested?.Invoke();break;
                    case SingleModifierAction.Stop:singleStarted=false;StopRequested?.Invoke();break;
                    case SingleModifierAction.Cancel:singleStarted=false;CancelRequested?.Invoke();break;
                    case SingleModifierAction.Toggle:ToggleRequested?.Invoke();break;
                    case SingleModifierAction.InputUnavailable:singleStarted=false;LastError=5;InputUnavailable?.Invoke();break;
                }
            }));
        },out var error);
        LastError=error;return result;
    }
    public void SetCaptureMode(bool value)
    {
        source?.Dispatcher.VerifyAccess();capturing=value;inputEpoch++;release?.Stop();
        // Any started press is cleared, and CancelRequested fires only after the state is reset.
        var wasHeld=held||singleStarted;held=singleStarted=false;single?.Reset(mode,value);
        nativeBlocked=nativeRegistered&&AnyBoundKeyDown();
        if(!value&&nativeBlocked)release?.Start();
        if(wasHeld)CancelRequested?.Invoke();
    }
    static void Validate(HotkeyChord chord)
    {
        var error=HotkeyKeyPolicy.Error(chord);
        if(error is not null)throw new ArgumentOutOfRangeException(nameof(chord),error);
    }
    IntPtr HandleMessage(IntPtr h,int msg,IntPtr w,IntPtr l,ref bool handled)
    {
        // For WM_HOTKEY, the low word holds the modifiers and the high word holds the virtual key.
        var lp=unchecked((uint)l.ToInt64());
        if(msg!=Native.WM_HOTKEY||h!=hwnd||(int)w!=activeId||lp>>16!=Chord.VirtualKey||(lp&0xFFFF&~Native.MOD_NOREPEAT)!=Chord.Modifiers)return 0;
        // A matching message is marked handled even when the native binding is no longer active.
        handled=true;if(!nativeRegistered)return 0;
        if(capturing){CaptureRequested?.Invoke(Chord);return 0;}
        if(nativeBlocked)return 0;
        if(mode==HotkeyMode.Toggle){ToggleRequested?.Invoke();return 0;}
        // Push-to-talk: the first press starts, repeats are ignored while held, and the timer
        // later detects release.
        if(held)return 0;held=true;release?.Start();StartRequested?.Invoke();return 0;
    }
    bool ChordDown()
    {
        if(!Native.IsDown((int)Chord.VirtualKey))return false;
        // The Win modifier is satisfied by either Windows key.
        return ((Chord.Modifiers&Native.MOD_ALT)==0||Native.IsDown(Native.CSharpWin32.VkMenu))
            &&((Chord.Modifiers&Native.MOD_CONTROL)==0||Native.IsDown(Native.CSharpWin32.VkControl))
            &&((Chord.Modifiers&Native.MOD_SHIFT)==0||Native.IsDown(Native.CSharpWin32.VkShift))
            &&((Chord.Modifiers&Native.MOD_WIN)==0||Native.IsDown(Native.CSharpWin32.VkLwin)||Native.IsDown(Native.CSharpWin32.VkRwin));
    }
    /// <summary>
    /// Unlike ChordDown, this is true when any single part of the chord is down.
    /// </summary>
    bool AnyBoundKeyDown()
    {
        if(Native.IsDown((int)Chord.VirtualKey))return true;
        if((Chord.Modifiers&Native.MOD_ALT)!=0&&Native.IsDown(Native.CSharpWin32.VkMenu))return true;
        if((Chord.Modifiers&Native.MOD_CONTROL)!=0&&Native.IsDown(Native.CSharpWin32.VkControl))return true;
        if((Chord.Modifiers&Native.MOD_SHIFT)!=0&&Native.IsDown(Native.CSharpWin32.VkShift))return true;
        return (Chord.Modifiers&Native.MOD_WIN)!=0&&(Native.IsDown(Native.CSharpWin32.VkLwin)||Native.IsDown(Native.CSharpWin32.VkRwin));
    }
    public void Unregister()
    {
        source?.Dispatcher.VerifyAccess();
        release?.Stop();release=null;inputEpoch++;bindingVersion++;single?.Dispose();single=null;
        if(hwnd!=0&&nativeRegistered)Native.UnregisterHotKey(hwnd,activeId);
        nativeRegistered=false;
        source?.RemoveHook(HandleMessage);source=null;hwnd=0;
        var wasHeld=held||singleStarted;held=singleStarted=capturing=nativeBlocked=false;
        // A held press is cancelled only in push-to-talk; toggle mode has no press to end.
        if(wasHeld&&mode==HotkeyMode.PushToTalk)CancelRequested?.Invoke();
    }
    public void Dispose()=>Unregister();
    void CheckRelease()
    {
        if(nativeBlocked)
        {
            // The block lifts only once every bound key is up; the next WM_HOTKEY then starts
            // normally.
            if(!AnyBoundKeyDown())
            {
                nativeBlocked=false;
                release?.Stop();
            }
            return;
        }
        // Releasing any part of the chord ends the hold, and StopRequested is raised only in
        // push-to-talk.
        if(!held||ChordDown())return;held=false;release?.Stop();if(mode==HotkeyMode.PushToTalk)StopRequested?.Invoke();
    }
}
