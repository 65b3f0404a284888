/*
 * Runs the app's main window: the constructor builds the stores and services, wires their events,
 * and opens the first page, and the Loaded handler then registers the hotkey, prepares the model
 * and starts the 100 ms clock. Each page is drawn by Navigate, which replaces the DesignSurface
 * and calls one Render method that binds design nodes to runtime text, edits and actions. Shared
 * fields carry state across pages: page, status, word, the three calibration recordings, and the
 * undo snapshots for the glossary and the pronunciation profile. Status shows a short-lived toast
 * guarded by feedbackGeneration. In test mode, evidence records and a command.json driver loop
 * expose internal state for automation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Windows.Forms;
using FreeVoice.Engine;
using FreeVoice.Platform;

namespace FreeVoice.Windows;

/// <summary>
/// A borderless, resizable window that hides to the tray instead of closing; only Exit, which sets
/// exiting, lets the process shut down.
/// </summary>
public sealed class MainWindow:Window{
 /// <summary>
 /// In test mode manualSaveAttempt counts SaveRecordings calls; lastManualSave keeps the latest
 /// evidence record written with save set, and CalibrationSnapshot reports it in the driver's
 /// result file.
 /// </summary>
 private long manualSaveAttempt; private object? lastManualSave;
 /// <summary>
 /// page names the current screen and decides what Tick, UpdateWaveform and SessionChanged redraw;
 /// status survives navigation and each Render shows it again; the feedback fields describe the
 /// toast now on screen; recordings holds at most three calibration clips, and retryIndex of -1
 /// means append rather than replace; the undo fields keep one prior snapshot each; calibrationWork
 /// keeps learning saves to one at a time; observerCleanup gathers disposed observers' completion
 /// tasks.
 /// </summary>
 private readonly LaunchOptions options; private readonly TestEvidence? testEvidence; private DesignSurface surface; private readonly NotifyIcon tray; private TrayMenuWindow? trayMenu; private readonly SettingsStore settingsStore; private readonly AudioCaptureService? audio; private readonly HotkeyService? hotkey; private readonly PronunciationStore profile; private readonly GlossaryStore glossary; private readonly TextInsertionService insertion=new(); private readonly RecentUtteranceStore recent=new(); private readonly SessionCoordinator? session; private readonly CapsuleWindow? capsule; private readonly ModelInstaller installer=new(); private readonly DispatcherTimer clock; private CorrectionObserver? observer; private Guid? observedUtterance; private Guid? observedTargetSession; private LearningPanel? learning; private CalibrationService? calibration; private LearningTransaction? undoLearning; private CalibrationTransaction? undoProfile; private GlossaryEntry[]? undoGlossary; private string? undoGlossaryAfter; private AppSettings settings=new(); private readonly List<float[]> recordings=[]; private readonly LocalAudioPlayer player=new(); private SessionResult? lastResult; private string page="home"; private string word="", search="", status=""; private readonly SessionNoticePolicy sessionNotice=new(); private string? modelNotice; private int retryIndex=-1; private readonly CalibrationInstructionNotice calibrationNotice=new(); private bool calibrationEntry, correctionExpired, settingsReadOnly, exiting, hotkeyReady, profileReadOnly, glossaryReadOnly, capturingChord; private HotkeyCaptureGesture? shortcutCapture; private HotkeyChord? capturedExistingChord; private DateTime started; private CapturePurpose purpose=CapturePurpose.Input; private string? startRefusalNotice; private string feedbackMessage=""; private long feedbackGeneration; private DesignSurface? feedbackSurface; private bool feedbackActive; private Task observerCleanup=Task.CompletedTask; private CancellationTokenSource shutdown=new(); private Task<string?> calibrationWork=Task.FromResult<string?>(null); private ForegroundRestore? trayRestore; private readonly AdaptiveLevelMapper pageMapper=new(); private string? shutdownEvidenceDirectory;
 /// <summary>
 /// Anonymous snapshot of calibration state that the driver writes into result.json after each
 /// command.
 /// </summary>
 object CalibrationSnapshot()=>new{Recordings=recordings.Count,ProfileReadOnly=profileReadOnly,Purpose=purpose.ToString(),ServiceRecordings=calibration?.RecordingCount,CalibrationReady=calibration is not null,CanCalibrate=session?.Engine?.CanCalibrate==true,LastSave=lastManualSave};
 /// <summary>
 /// Does nothing outside test mode. guardReason holds either ClearDraft's caller name or a failure
 /// code from ManualCalibrationFailure; when save is true the record also becomes lastManualSave.
 /// </summary>
 void CalibrationEvidence(string stage,string? guardReason=null,Exception? error=null,bool save=false){if(testEvidence is null)return;var record=new{Kind="manual-calibration",Stage=stage,Attempt=manualSaveAttempt,GuardReason=guardReason,Recordings=recordings.Count,ProfileReadOnly=profileReadOnly,Purpose=purpose.ToString(),ServiceRecordings=calibration?.RecordingCount,CalibrationReady=calibration is not null,CanCalibrate=session?.Engine?.CanCalibrate==true,Page=page,SessionPhase=session?.Phase.ToString(),ErrorType=error?.GetType().Name,HResult=error?.HResult};if(save)lastManualSave=record;testEvidence.Add(record);}
 /// <summary>
 /// Maps exception messages by exact string equality, so a message whose text changes in the stores
 /// falls through to the type checks: IOException or UnauthorizedAccessException gives
 /// storage-io-failure, AggregateException gives transaction-rollback-failure, and anything else
 /// gives other-failure.
 /// </summary>
 static string ManualCalibrationFailure(Exception error)=>error.Message switch{"重复发音样本"=>"duplicate-sample","达到发音模板上限"=>"template-limit","录音特征无效"=>"invalid-recording-features","录音样本无效"=>"invalid-samples","请完成三次录制"=>"three-recordings-required","发音模板无效或ID重复"=>"invalid-template-or-id","发音配置损坏" or "发音配置损坏，拒绝覆盖" or "发音配置无效，拒绝覆盖" or "发音配置结构无效，拒绝覆盖"=>"invalid-profile",_=>error is IOException or UnauthorizedAccessException?"storage-io-failure":error is AggregateException?"transaction-rollback-failure":"other-failure"};
 /// <summary>
 /// Test mode points the settings store at options.DataDirectory, and the profile and glossary
 /// files sit in the same directory. If settings fail to load, the defaults from new AppSettings()
 /// stay in use and settingsReadOnly blocks SaveSettings, hotkey registration and the editable
 /// settings page until RecoverSettings runs.
 /// </summary>
 public MainWindow(LaunchOptions options){this.options=options;testEvidence=options.TestMode?new TestEvidence():null;settingsStore=new(options.TestMode?options.DataDirectory:null);if(testEvidence is not null){player.Evidence+=testEvidence.Add;testEvidence.Add(new{Kind="test-diagnostics",ObserverDisabled=options.DisableObserverForDiagnosis,Note=options.DisableObserverForDiagnosis?"disabled for crash isolation":"enabled"});}profile=new PronunciationStore(Path.Combine(settingsStore.Directory,"pronunciation-profile.json"));glossary=new GlossaryStore(Path.Combine(settingsStore.Directory,"glossary.json"));try{settings=settingsStore.Load();}catch(Exception){settingsReadOnly=true;status="偏好文件损坏，已保留原文件；当前只读，请先恢复偏好。";}
  // WindowStyle.None with a zero-height caption means the app draws its own title bar (see
  // BindChrome); the 6-unit resize border keeps edge resizing.
  Title="Free Voice";Icon=TrayBrand.WindowIcon();Width=1120;Height=792;MinWidth=840;MinHeight=594;WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.CanResize;WindowStartupLocation=WindowStartupLocation.CenterScreen;Background=DesignSurface.Brush("#f7f8fc");WindowChrome.SetWindowChrome(this,new WindowChrome{CaptionHeight=0,ResizeBorderThickness=new(6),GlassFrameThickness=new(0),CornerRadius=new(0),UseAeroCaptionButtons=false});
  // Design preview builds none of audio, hotkey, capsule or session, which is why later code
  // reaches them with null checks or null-conditional calls.
  if(!options.DesignPreview){audio=new(){LoopbackTestMode=options.TestMode&&options.Loopback,SelectedDeviceId=settings.DeviceId};hotkey=new();capsule=new();
   // The coordinator receives settings and the glossary as delegates, so it reads their current
   // values on each use rather than a copy from construction; its callbacks are posted to the
   // dispatcher at Send priority. The evidence hooks below attach only in test mode.
   session=new(new AudioCaptureGateway(audio),insertion,recent,()=>settings,()=>InferenceGlossary(),action=>Dispatcher.BeginInvoke(action,DispatcherPriority.Send));if(testEvidence is not null){session.Transition+=transition=>testEvidence.Add(new{Kind="session",Transition=transition});session.Evidence+=testEvidence.Add;capsule.Evidence+=testEvidence.Add;audio.Failure+=failure=>testEvidence.Add(new{Kind="audio-failure",failure.Code,Detail=failure.DiagnosticDetail??failure.Message,RecoveryDevice=failure.RecoveryDevice is {} binding?new{binding.Id,binding.Name}:null});audio.DeviceChanged+=binding=>testEvidence.Add(new{Kind="device-binding",Binding=binding});audio.PacketObserved+=packet=>testEvidence.Add(new{Kind="audio-packet",Packet=packet});}
   // A completed session stores lastResult and opens "copied" when delivery fell back to the
   // clipboard, otherwise "result"; Navigate renders both through RenderResult.
   session.Changed+=SessionChanged;session.Delivered+=HideCapsuleImmediately;session.Completed+=result=>{ClearPreviousAudioNotice();testEvidence?.Add(new{Kind="completed",Delivered=result.Delivery?.Delivered,Copied=result.Delivery?.Copied,Reason=result.Delivery?.Reason});lastResult=result;Navigate(result.Delivery?.Copied==true?"copied":"result");};
   // Calibration recordings are cleared here only for input captures, so a calibration draft
   // survives. Resetting observedUtterance and observedTargetSession makes any learning callback
   // still queued fail its id check in CaptureLearningAnchorAsync.
   session.Captured+=Captured;session.ClearObserver+=()=>{if(purpose==CapturePurpose.Input)ClearDraft();StopObserver();observedUtterance=null;observedTargetSession=null;learning?.Hide();};session.ObserveCorrection+=ObserveCorrection;session.CaptureLearningAnchor+=CaptureLearningAnchorAsync;
   // Level frames go straight to the capsule, while the waveform update is posted to the
   // dispatcher. A device change redraws only the home or settings page, and only before exit.
   audio.LevelFrameChanged+=frame=>{capsule.PushLevelFrame(frame);testEvidence?.Add(new{Kind="audio-level",frame.Rms,frame.DurationSeconds,frame.SampleCount,frame.SampleRate,frame.BindingGeneration});Dispatcher.BeginInvoke(()=>UpdateWaveform(frame.Rms,frame.DurationSeconds));};audio.DeviceChanged+=_=>Dispatcher.BeginInvoke(()=>{if(exiting)return;if(page=="home")RenderHome();else if(page=="settings")RenderSettings();});
   // In push-to-talk mode, pressing the chord starts an input capture tagged with the push-to-talk
   // source for evidence.
   hotkey.StartRequested+=()=>{HotkeyReceived("start");Start(CapturePurpose.Input,"hotkey-push-to-talk");};
   // Toggle mode uses one press to start and the next to stop, decided by session.Busy. While a
   // chord is being captured in settings, a chord the hotkey service reports is kept in
   // capturedExistingChord and takes precedence over the window's own key tracking in KeyReleased.
   hotkey.StopRequested+=()=>{HotkeyReceived("release");session.StopAsync();};hotkey.CancelRequested+=()=>{HotkeyReceived("cancel-combination");session.Cancel("已取消：快捷键用于组合操作，请重新说一遍。");};hotkey.InputUnavailable+=()=>{HotkeyReceived("single-key-input-unavailable");session.Cancel("当前窗口无法使用这个单键，本次已取消；请换用组合键或普通窗口。");Status("当前窗口无法使用这个单键，本次已取消；请换用组合键或普通窗口。");};hotkey.CaptureRequested+=chord=>{if(capturingChord)capturedExistingChord=chord;};hotkey.ToggleRequested+=()=>{HotkeyReceived("toggle");if(session.Busy)session.StopAsync();else Start(CapturePurpose.Input,"hotkey-toggle");};
   // The capsule's own buttons stop or cancel the running session directly.
   capsule.StopRequested+=()=>session.StopAsync();capsule.CancelRequested+=()=>session.Cancel();}
  // The tray uses a custom TrayMenuWindow on right-click, labelled with the current input state.
  // trayMenu is cleared on close only if it still refers to that same menu, so an older menu
  // closing cannot erase a newer one. The clock is created stopped and starts in LoadedApp.
  // Closing is cancelled unless exiting: a running mic test or calibration is cancelled and its
  // draft cleared, an input capture keeps running, and the window hides.
  tray=new(){Text="Free Voice",Icon=TrayBrand.Create(),Visible=!options.DesignPreview,ContextMenuStrip=new ContextMenuStrip()};tray.ContextMenuStrip.Items.Add("打开 Free Voice",null,(_,_)=>Restore());tray.ContextMenuStrip.Items.Add("纠正刚才这句",null,(_,_)=>{Restore();Navigate("correct-recent");});tray.ContextMenuStrip.Items.Add("词典与发音",null,(_,_)=>{Restore();Navigate("dictionary");});tray.ContextMenuStrip.Items.Add("偏好设置",null,(_,_)=>{Restore();Navigate("settings");});tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());tray.ContextMenuStrip.Items.Add("退出 Free Voice",null,(_,_)=>Exit());tray.ContextMenuStrip=null;tray.MouseUp+=(_,e)=>{if(e.Button==MouseButtons.Right){TrayMenuWindow menu=new("● "+InputState(),RestoreFromTray,()=>{RestoreFromTray();Navigate("settings");},()=>{RestoreFromTray();Navigate("dictionary");},()=>{RestoreFromTray();Navigate("mic-test");Start(CapturePurpose.MicrophoneTest);},Exit);trayMenu=menu;menu.Closed+=(_,_)=>{if(ReferenceEquals(trayMenu,menu))trayMenu=null;};menu.Show();}};tray.DoubleClick+=(_,_)=>Restore();installer.Changed+=()=>Dispatcher.BeginInvoke(()=>{if(page=="recovery")RenderRecovery();});clock=new(TimeSpan.FromMilliseconds(100),DispatcherPriority.Background,(_,_)=>Tick(),Dispatcher);clock.Stop();Closing+=(_,e)=>{if(!exiting){e.Cancel=true;EndShortcutCapture();if(purpose!=CapturePurpose.Input)if(session?.Busy==true){session.Cancel();ClearDraft();}Hide();}};
  // Losing activation ends shortcut capture, so a half-entered chord does not stay armed while
  // another window has focus.
  Loaded+=LoadedApp;PreviewKeyDown+=KeyPressed;PreviewKeyUp+=KeyReleased;Deactivated+=(_,_)=>EndShortcutCapture();
  // First page is the preview page in design preview, otherwise home once welcomed and welcome
  // before that; a preview window takes the surface size and lowers its minimums when the surface
  // is smaller than 840×594.
  Navigate(options.DesignPreview?options.PreviewPage:settings.Welcomed?"home":"welcome");if(options.DesignPreview){Width=surface.Width;Height=surface.Height;MinWidth=Math.Min(840,Width);MinHeight=Math.Min(594,Height);}
 }
 /// <summary>
 /// Hotkey registration needs the window handle, so it happens on Loaded; hotkeyReady stays false
 /// while settings are read-only. Waiting for ApplicationIdle lets layout settle before evidence is
 /// exported. The driver loop is started without being awaited.
 /// </summary>
 async void LoadedApp(object sender,RoutedEventArgs e){if(!options.DesignPreview){hotkeyReady=!settingsReadOnly&&hotkey!.Register(new WindowInteropHelper(this).Handle,settings.Mode,settings.Chord);testEvidence?.Add(new{Kind="hotkey-registration",Ready=hotkeyReady,hotkey.LastError,Mode=settings.Mode.ToString(),settings.Chord.Modifiers,settings.Chord.VirtualKey});await Prepare();clock.Start();}await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle);if(options.EvidenceDirectory is not null)ExportEvidence(options.EvidenceDirectory);if(options.ExitAfterMilliseconds is {} autoExit){await Task.Delay(autoExit);Exit();}if(options.TestMode&&options.DriverDirectory is not null)_=RunDriver(options.DriverDirectory);}
 async Task Prepare(){
  // installer.Resolve picks the model folder from the store and settings; Exists checks that the
  // folder holds a usable model.
  string folder=installer.Resolve(settingsStore,settings);
  // With no model, the session is put into its missing-model state and its error becomes both
  // status and modelNotice, so a later successful Prepare can tell that message apart from others
  // and clear it.
  if(!ModelInstaller.Exists(folder)){session!.ModelMissing();status=modelNotice=session.Error!;Navigate("recovery");return;}
  // status is cleared only while it still equals modelNotice, which leaves unrelated messages
  // alone. The calibration service exists only when an engine loaded; a profile that fails to load
  // for editing leaves the profile read-only instead of being overwritten.
  await session!.PrepareAsync(folder,profile.ProfilePath);if(session.Phase==InputPhase.Ready&&status==modelNotice)status="";if(session.Engine is not null){calibration=new(session.Engine,profile,glossary,recent);try{profile.LoadForEditing();profileReadOnly=false;}catch(Exception){profileReadOnly=true;status="发音配置损坏，已保留原文件；当前仅可查看，不能保存。";}}
  // ModelRecoveryFlow decides whether readiness should move the user to another page; otherwise
  // the current page is redrawn or, in recovery phase, the recovery page opens.
  if(session.Phase==InputPhase.Ready&&ModelRecoveryFlow.PageAfterReady(page,settings.Welcomed,hotkeyReady,settingsReadOnly) is {} resolved)Navigate(resolved);
  else if(page=="welcome")RenderWelcome();else if(session.Phase==InputPhase.Recovery)Navigate("recovery");else if(page=="home")RenderHome();
 }
 /// <summary>
 /// With the public dictionary off, the merged list is filtered to ids found in the user's glossary
 /// file. LoadForEditing can throw on a damaged file, which callers handle.
 /// </summary>
 GlossaryEntry[] ActiveGlossary(){var all=glossary.EntriesWithBuiltIns();var user=glossary.LoadForEditing().Select(e=>e.Id).ToHashSet();return settings.PublicDictionary?all:all.Where(e=>user.Contains(e.Id)).ToArray();}
 /// <summary>
 /// Used by the session during recognition: a damaged glossary marks it read-only and recognition
 /// continues with no entries instead of failing.
 /// </summary>
 GlossaryEntry[] InferenceGlossary(){try{return ActiveGlossary();}catch(Exception){glossaryReadOnly=true;return [];}}
 /// <summary>
 /// During an input capture (outside preview) every target except "recording" is refused, which
 /// keeps the user on the recording page. Leaving the current page during a mic test or calibration
 /// cancels it and discards the draft. A new DesignSurface is built on each call, so toasts and
 /// lists from the previous page go with the old surface; chrome and navigation are bound before
 /// the page-specific render.
 /// </summary>
 void Navigate(string target){if(exiting)return;if(!options.DesignPreview&&session?.Busy==true&&target!="recording"&&purpose==CapturePurpose.Input)return;if(session?.Busy==true&&purpose!=CapturePurpose.Input&&target!=page){session.Cancel();ClearDraft();}page=target;surface=new(target);Content=new Viewbox{Child=surface,Stretch=Stretch.Uniform};BindChrome();BindNavigation();if(options.DesignPreview)return;switch(target){case "home":RenderHome();break;case "welcome":RenderWelcome();break;case "dictionary" or "word-added":RenderDictionary();break;case "settings":RenderSettings();break;case "add-word":RenderAddWord();break;case "recording":RenderRecording();break;case "result" or "copied":RenderResult();break;case "mic-test":RenderMicTest();break;case "calibration":RenderCalibration();break;case "calibration-review":RenderReview();break;case "correct-recent":RenderCorrection();break;case "recovery":RenderRecovery();break;}}
 void BindNavigation(){
  // Navigation nodes are found by name prefix; the name's ending picks dictionary, settings or, by
  // default, home, and any calibration draft is dropped first.
  foreach(var node in surface.Contract.Nodes.Where(n=>n.Name.StartsWith("导航 →")))surface.Action(node.Id,()=>{ClearDraft();Navigate(node.Name.EndsWith("词典")?"dictionary":node.Name.EndsWith("偏好")?"settings":"home");});
 }
 /// <summary>
 /// Title-bar glyphs are TEXT nodes in the top 32 units, matched by their character. A transparent
 /// 960×32 border provides dragging; a double click on it toggles maximize instead of starting a
 /// drag.
 /// </summary>
 void BindChrome(){foreach(var node in surface.Contract.Nodes.Where(n=>n.Type=="TEXT"&&n.Y<32)){if(node.Text=="—")surface.Action(node.Id,()=>WindowState=WindowState.Minimized,"最小化");if(node.Text=="□")surface.Action(node.Id,()=>WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized,"最大化或还原");if(node.Text=="×")surface.Action(node.Id,CloseToTray,"关闭至托盘");}var drag=new Border{Background=Brushes.Transparent};surface.Add(drag,0,0,960,32,"window-drag","拖动窗口");drag.MouseLeftButtonDown+=(_,e)=>{if(e.ClickCount==2)WindowState=WindowState==WindowState.Maximized?WindowState.Normal:WindowState.Maximized;else DragMove();};}
 /// <summary>
 /// Test-only record of each hotkey event together with the current mode, chord, phase and
 /// registration state.
 /// </summary>
 void HotkeyReceived(string action)=>testEvidence?.Add(new{Kind="hotkey-received",Action=action,Mode=settings.Mode.ToString(),settings.Chord.Modifiers,settings.Chord.VirtualKey,Phase=session?.Phase.ToString(),HotkeyReady=hotkeyReady});
 /// <summary>
 /// A start is refused with no session, while busy, or outside Ready, except that a mic test may
 /// run in Recovery so the microphone can be checked while the model is missing. A refusal message
 /// goes to status, the tray tooltip and, if visible, a toast, and is remembered in
 /// startRefusalNotice so SessionChanged can remove it once the session reaches Ready or Starting.
 /// </summary>
 async void Start(CapturePurpose requested,string source="ui"){var phase=session?.Phase;var refusal=session is null?"session-unavailable":session.Busy?"session-busy":phase!=InputPhase.Ready&&!(requested==CapturePurpose.MicrophoneTest&&phase==InputPhase.Recovery)?"not-ready":null;testEvidence?.Add(new{Kind="input-start-request",Source=source,Purpose=requested.ToString(),Phase=phase?.ToString(),Refusal=refusal});if(refusal is not null){var refusalMessage=refusal=="session-busy"?InputState():"识别尚未准备完成，请检查准备状态。";testEvidence?.Add(new{Kind="input-start-refused",Source=source,Reason=refusal,Phase=phase?.ToString()});startRefusalNotice=refusalMessage;status=refusalMessage;tray.Text=TrayTooltip(refusalMessage);if(IsVisible)Status(refusalMessage);return;}purpose=requested;started=DateTime.UtcNow;await session!.StartAsync(requested);testEvidence?.Add(new{Kind="input-start-returned",Source=source,Phase=session.Phase.ToString(),session.FailureCode});if((session.Phase==InputPhase.Ready||session.Phase==InputPhase.Recovery)&&session.Error is not null)testEvidence?.Add(new{Kind="input-start-refused",Source=source,Reason=session.FailureCode??"protected-or-canceled",Phase=session.Phase.ToString()});}
 /// <summary>
 /// Hides the capsule synchronously at Send priority when called from another thread, and skips the
 /// call once dispatcher shutdown has begun.
 /// </summary>
 void HideCapsuleImmediately(){if(capsule is null)return;if(Dispatcher.CheckAccess())capsule.Hide();else if(!Dispatcher.HasShutdownStarted)Dispatcher.Invoke(capsule.Hide,DispatcherPriority.Send);}
 /// <summary>
 /// The refusal notice is removed only where status or the toast still shows that exact text;
 /// bumping feedbackGeneration stops the pending ClearFeedbackLater from acting on a toast already
 /// gone. Starting and Recording present the capsule and switch to the recording page for input
 /// captures; Recognizing and Delivering show the processing capsule; Ready and Recovery hide it,
 /// copy any error into status, and leave the recording page for home.
 /// </summary>
 void SessionChanged(){if(session is null||exiting)return;tray.Text=TrayTooltip(InputState());if(startRefusalNotice is {} refusalNotice&&(session.Phase is InputPhase.Ready or InputPhase.Starting)){if(status==refusalNotice)status="";if(feedbackMessage==refusalNotice){if(feedbackSurface?.Elements.TryGetValue("runtime-status",out var element)==true){feedbackSurface.Children.Remove(element);feedbackSurface.Elements.Remove("runtime-status");}feedbackGeneration++;feedbackActive=false;feedbackMessage="";}startRefusalNotice=null;}sessionNotice.Observe(session.FailureCode,session.Error,session.AudioFailureMessage??AudioErrors.Message(session.FailureCode??""));if(session.Phase==InputPhase.Starting)ClearPreviousAudioNotice();switch(session.Phase){case InputPhase.Starting or InputPhase.Recording:if(purpose==CapturePurpose.Input){capsule!.Present(settings.Mode,false,session.Phase==InputPhase.Starting,session.Phase==InputPhase.Recording);if(IsVisible)Navigate("recording");}break;case InputPhase.Recognizing or InputPhase.Delivering:if(purpose==CapturePurpose.Input)capsule!.Present(settings.Mode,true);break;case InputPhase.Canceling:capsule?.CancelElapsed();break;case InputPhase.Ready or InputPhase.Recovery:capsule!.Hide();if(page=="calibration")RenderCalibration();if(session.Error is not null)status=session.Error;if(page=="recording")Navigate("home");break;}if(page=="welcome")RenderWelcome();if(page=="home")RenderHome();if(page=="calibration")RenderCalibration();}
 /// <summary>
 /// Runs every 100 ms: a busy capture is cancelled first if the focused context is sensitive or
 /// Escape is held, before the elapsed time is drawn as mm:ss from started. correctionExpired makes
 /// the expiry message appear once per visit to the correction page. A visible observer is dropped
 /// as soon as focus is no longer safe for it.
 /// </summary>
 void Tick(){if(session?.Busy==true){if(insertion.CurrentContextSensitive){session.Cancel("已停止：当前为密码或系统认证界面。");ClearDraft();return;}else if(EscapeKey.Down){session.Cancel();ClearDraft();return;}else if(page=="recording")surface.Text("142:533",(DateTime.UtcNow-started).ToString("mm\\:ss"));}if(page=="correct-recent"&&!recent.HoldsSamples&&!correctionExpired){correctionExpired=true;surface.Text("156:575","最近原音已过期，请从词典重新录入发音。");if(surface.Elements.TryGetValue("156:583-action",out var retry))retry.IsEnabled=false;Status("最近原音已过期，请从词典重新录入发音。");}if(observer is not null&&!observer.HasSafeFocus){StopObserver();learning?.Hide();}if(learning?.IsVisible==true&&!recent.HoldsSamples)learning.MarkExpired();}
 /// <summary>
 /// The main button starts input only in Ready and otherwise opens recovery; its label follows the
 /// same check.
 /// </summary>
 void RenderHome(){surface.Text("142:483",lastResult is null?"":"刚刚");surface.RuntimeText("142:484",lastResult?.Text??"还没有识别内容。\n准备完成后，开始你的第一次语音输入。");surface.RuntimeText("142:402",InputState());surface.RuntimeText("142:404",HomeInputGuide.Text(surface.Contract.Nodes.Single(n=>n.Id=="142:404").Text??"",settings.Mode,ChordText()));surface.Text("I142:406;85:86",session?.Phase==InputPhase.Ready?"开始说话":"检查准备状态");surface.RuntimeText("142:494",DeviceName(),282);surface.Action("142:406",()=>{if(session?.Phase==InputPhase.Ready)Start(CapturePurpose.Input);else Navigate("recovery");});surface.Action("142:488",()=>Navigate("dictionary"));surface.Action("142:497",CopyResult);surface.Action("142:394",()=>Navigate("dictionary"));surface.Action("142:395",()=>Navigate("settings"));Status(status);}
 /// <summary>
 /// The three check marks are hidden, then shown only for the conditions that pass. Continue saves
 /// Welcomed only when model, hotkey and microphone are all ready; hotkeyReady is false while
 /// settings are read-only, so SaveSettings' read-only guard is not reached from here.
 /// </summary>
 void RenderWelcome(){surface.RuntimeText("142:979",audio?.Devices.Count>0?DeviceName():"没有可用麦克风，请连接输入设备",496);surface.RuntimeText("142:985",ChordText()+(hotkeyReady?" · 已注册":" · 被占用，请更换"),496);surface.RuntimeText("142:991",session?.Phase!=InputPhase.Ready?"正在检查模型 / 需要安装":session.Engine?.IsFallback==true?"基础识别可用 · 校准暂不可用":"已就绪 · 离线可用",496);foreach(var id in new[]{"142:980","142:986","142:992"})surface.HideTree(id);if(audio?.Devices.Count>0)Check("142:980");if(hotkeyReady)Check("142:986");if(session?.Phase==InputPhase.Ready)Check("142:992");surface.Action("142:973",()=>{if(session?.Phase==InputPhase.Ready&&hotkeyReady&&audio?.Devices.Count>0){SaveSettings(settings with{Welcomed=true});Navigate("home");}else Navigate("recovery");});surface.Action("142:975",()=>Navigate("settings"));surface.Action("142:981",()=>Navigate("settings"));surface.Action("142:987",()=>Navigate("recovery"));Status(status);}
 /// <summary>
 /// Shows a check mark only if the design node was materialized as an element.
 /// </summary>
 void Check(string id){if(surface.Elements.TryGetValue(id,out var element))element.Visibility=Visibility.Visible;}
 /// <summary>
 /// The timer text starts at 00:00 here and Tick advances it; the finishing hint differs between
 /// push-to-talk (release) and toggle (press again).
 /// </summary>
 void RenderRecording(){surface.RuntimeText("142:527",(options.TestMode&&options.Loopback?"测试模式 · WASAPI 回环 · ":"正在使用 ")+DeviceName());surface.Text("142:533","00:00");surface.Text("142:619",settings.Mode==HotkeyMode.PushToTalk?"说完，松开快捷键":"说完，再按一次快捷键");surface.RuntimeText("142:620",ChordText()+" 完成    ·    Esc 取消",900);surface.Action("142:621",()=>session!.StopAsync());surface.Action("142:622",()=>session!.Cancel());}
 /// <summary>
 /// Without a result there is nothing to show, so it returns home. The result node is found by its
 /// placeholder text and Single throws unless exactly one node matches. The delivery message has
 /// three cases: inserted, copied, or neither.
 /// </summary>
 void RenderResult(){if(lastResult is null){Navigate("home");return;}var result=surface.Contract.Nodes.Single(n=>n.Text?.StartsWith("这周的会议")==true);surface.RuntimeText(result.Id,lastResult.Text);surface.TextMatching("本地识别",lastResult.Recognition.UsedFallback?"基础识别":"本地识别");surface.TextMatching("在这里试说的内容已复制，切回需要的输入框，直接粘贴。",lastResult.Delivery?.Delivered==true?"文字已输入到原来的位置。":lastResult.Delivery?.Copied==true?"文字已复制，点击需要的输入框后粘贴。":"未能输入或复制，识别结果仍保留；请点“再复制一次”重试。");
  // Only INSTANCE nodes whose name contains the copy keyword receive the copy action, so text
  // nodes with the same name are left unbound.
  foreach(var node in surface.Contract.Nodes.Where(n=>n.Name.Contains("复制结果")||n.Name.Contains("复制")))if(node.Type=="INSTANCE")surface.Action(node.Id,CopyResult);
  // Correction, speak-again and dictionary buttons are found by name fragment, so any number of
  // matching nodes get the same action.
  foreach(var node in surface.Contract.Nodes.Where(n=>n.Name.Contains("纠正刚才")))surface.Action(node.Id,()=>Navigate("correct-recent"));
  foreach(var node in surface.Contract.Nodes.Where(n=>n.Name.Contains("再说一段")))surface.Action(node.Id,()=>Start(CapturePurpose.Input));
  foreach(var node in surface.Contract.Nodes.Where(n=>n.Name.Contains("结果 → 词典")))surface.Action(node.Id,()=>Navigate("dictionary"));
  foreach(var node in surface.Contract.Nodes.Where(n=>n.Text=="系统默认麦克风"))surface.Text(node.Id,DeviceName());
  // Fallback recognition replaces the status message with a note that calibration is unavailable.
  Status(lastResult.Recognition.UsedFallback?"已使用基础识别，发音校准暂不可用。":status);
 }
 /// <summary>
 /// With no device resolved, an empty saved DeviceId means no default microphone, while a non-empty
 /// one means the chosen device is disconnected.
 /// </summary>
 string DeviceName()=>audio?.CurrentDeviceChoice.Device?.Name??(string.IsNullOrEmpty(settings.DeviceId)?"没有可用的默认麦克风":"原麦克风未连接");
 /// <summary>
 /// Keeps the tooltip at 63 characters or fewer: longer text is cut to 62 characters plus an
 /// ellipsis, and one character earlier if the cut would split a surrogate pair. A 70-character
 /// text becomes its first 62 characters plus "…".
 /// </summary>
 static string TrayTooltip(string state){var text="Free Voice · "+state;if(text.Length<=63)return text;int end=62;if(char.IsHighSurrogate(text[end-1]))end--;return text[..end]+"…";}
 /// <summary>
 /// Busy phases get fixed labels; when idle, the label comes from availability inputs, and a
 /// recovered device name is passed only when no device is chosen explicitly.
 /// </summary>
 string InputState()=>session?.Phase switch{InputPhase.Starting=>"正在连接麦克风",InputPhase.Recording=>"正在录音",InputPhase.Recognizing or InputPhase.Delivering=>"识别中",InputPhase.Canceling=>"正在取消",_=>InputAvailabilityPresentation.State(settingsReadOnly,hotkeyReady,session?.Phase==InputPhase.Ready,session?.FailureCode,session?.Engine?.IsFallback==true,settings.DeviceId is null?audio?.LastInputRecovery?.Device?.Name:null)};
 /// <summary>
 /// Setting the clipboard can throw while another process holds it; both outcomes end in a status
 /// message rather than an exception.
 /// </summary>
 void CopyResult(){if(lastResult is null)return;try{System.Windows.Clipboard.SetText(lastResult.Text);status="文字已复制";}catch(Exception){status="剪贴板正在使用，请重试";}Status(status);}
 /// <summary>
 /// Throws while read-only. The file is saved before the in-memory settings change, so a failed
 /// save leaves settings as they were; the audio service then follows the new device id.
 /// </summary>
 void SaveSettings(AppSettings next){if(settingsReadOnly)throw new InvalidDataException("偏好只读，必须先恢复");settingsStore.Save(next);settings=next;if(audio is not null)audio.SelectedDeviceId=next.DeviceId;}
 /// <summary>
 /// A lone key with a policy name is shown as that name. Otherwise modifier bits are listed as Ctrl
 /// (2), Alt (1), Shift (4), Win (8), then the key, with 0x20 shown as Space; Modifiers 6 with 0x20
 /// gives "Ctrl + Shift + Space".
 /// </summary>
 string ChordText()=>settings.Chord.Modifiers==0&&HotkeyKeyPolicy.KeyName(settings.Chord.VirtualKey) is {Length:>0} only?only:string.Join(" + ",new[]{(settings.Chord.Modifiers&2)!=0?"Ctrl":null,(settings.Chord.Modifiers&1)!=0?"Alt":null,(settings.Chord.Modifiers&4)!=0?"Shift":null,(settings.Chord.Modifiers&8)!=0?"Win":null,settings.Chord.VirtualKey==0x20?"Space":KeyInterop.KeyFromVirtualKey((int)settings.Chord.VirtualKey).ToString()}.Where(x=>x is not null));
 /// <summary>
 /// Only acts while the calibration instruction is active, and clears status or the toast only
 /// where they still show text the notice owns, so newer messages are kept.
 /// </summary>
 void ClearCalibrationInstruction(){if(!calibrationNotice.Active)return;if(calibrationNotice.Owns(status))status="";if(calibrationNotice.Owns(feedbackMessage)){if(feedbackSurface?.Elements.TryGetValue("runtime-status",out var element)==true){feedbackSurface.Children.Remove(element);feedbackSurface.Elements.Remove("runtime-status");}feedbackGeneration++;feedbackActive=false;feedbackMessage="";}calibrationNotice.Complete();}
 /// <summary>
 /// Same pattern as above for messages about earlier audio failures; sessionNotice is cleared
 /// afterward either way.
 /// </summary>
 void ClearPreviousAudioNotice(){if(sessionNotice.IsPreviousAudioMessage(status))status="";if(sessionNotice.IsPreviousAudioMessage(feedbackMessage)){if(feedbackSurface?.Elements.TryGetValue("runtime-status",out var element)==true){feedbackSurface.Children.Remove(element);feedbackSurface.Elements.Remove("runtime-status");}feedbackGeneration++;feedbackActive=false;feedbackMessage="";}sessionNotice.Clear();}
 /// <summary>
 /// status is updated even when no toast appears. The same message already showing on the same
 /// surface is left as is, keeping its timer. An empty message only removes the toast; confirmation
 /// messages on the word-added page are suppressed because that page shows its own confirmation.
 /// The welcome page uses a smaller toast in a different position. Each toast gets a new generation
 /// number that ClearFeedbackLater checks.
 /// </summary>
 void Status(string message){if(exiting)return;status=message;if(feedbackActive&&ReferenceEquals(feedbackSurface,surface)&&feedbackMessage==message)return;if(surface.Elements.TryGetValue("runtime-status",out var old))surface.Children.Remove(old);if(message.Length==0||(page=="word-added"&&message.StartsWith("已记住",StringComparison.Ordinal)))return;bool notice=page=="welcome";var toast=new Border{Background=DesignSurface.Brush("#142247"),CornerRadius=new(12),IsHitTestVisible=false,Child=new FigmaText{Text=message,WrapToBounds=true,Family="Noto Sans SC",FontSize=13,LineHeight=22,Foreground=Brushes.White,Margin=new(16,11,16,11)}};surface.Add(toast,notice?40:560,notice?116:128,notice?312:496,66,"runtime-status",message);feedbackSurface=surface;feedbackMessage=message;feedbackActive=true;var version=++feedbackGeneration;ClearFeedbackLater(surface,toast,version);}
 /// <summary>
 /// Removes the toast after 4.5 s only if no newer toast has been shown since; it removes it from
 /// the surface captured when the toast was created, even if navigation has since replaced that
 /// surface.
 /// </summary>
 async Task ClearFeedbackLater(DesignSurface owner,FrameworkElement toast,long version){await Task.Delay(4500);if(version==feedbackGeneration&&!exiting){owner.Children.Remove(toast);feedbackActive=false;}}
 /// <summary>
 /// Closing during a mic test or calibration cancels it and goes to the dictionary; an input
 /// capture keeps running while hidden.
 /// </summary>
 void CloseToTray(){if(purpose!=CapturePurpose.Input)if(session?.Busy==true){session.Cancel();ClearDraft();Navigate("dictionary");}Hide();}
 public void Restore(){Show();WindowState=WindowState.Normal;Activate();}
 /// <summary>
 /// The ForegroundRestore is created once and reused; its predicate reports whether an input
 /// capture is running.
 /// </summary>
 void RestoreFromTray(){Restore();(trayRestore??=new(this,()=>purpose==CapturePurpose.Input&&session?.Busy==true,testEvidence is null?null:testEvidence.Add)).Begin();}
 /// <summary>
 /// exiting makes this idempotent and turns off Navigate, Status and the session handlers. The
 /// shutdown token is cancelled first so learning preparation stops, then capture, clock, observer
 /// and windows are stopped. Pending calibration work, observer cleanup and session shutdown are
 /// awaited with their errors swallowed so teardown continues; shutdown evidence is saved only when
 /// a driver command set its directory.
 /// </summary>
 public async void Exit(){if(exiting)return;exiting=true;shutdown.Cancel();session?.Cancel();clock.Stop();StopObserver();learning?.Close();hotkey?.Dispose();capsule?.Hide();installer.Dispose();ClearDraft();try{await calibrationWork;}catch(Exception){}try{await observerCleanup;}catch(Exception){}try{if(session is not null)await session.ShutdownAsync();}catch(Exception){}shutdown.Dispose();player.Dispose();capsule?.Close();tray.Dispose();if(shutdownEvidenceDirectory is {} dir){testEvidence?.Add(new{Kind="shutdown-complete",RecognitionInFlight=session?.RecognitionInFlight,Phase=session?.Phase.ToString()});testEvidence?.Save(dir);}System.Windows.Application.Current.Shutdown();}
 /// <summary>
 /// Each buffer is zeroed before the list is cleared, so the discarded audio samples do not stay in
 /// the arrays; retryIndex returns to -1 so the next take is appended. The caller's name is logged
 /// as the evidence guard reason.
 /// </summary>
 void ClearDraft([CallerMemberName] string caller=""){CalibrationEvidence("draft-clearing",caller);player.Stop();calibration?.CancelRecordings();foreach(var recording in recordings)Array.Clear(recording);recordings.Clear();retryIndex=-1;CalibrationEvidence("draft-cleared",caller);}
 /// <summary>
 /// Escape always ends shortcut capture, cancels any session and drops the draft, and from
 /// calibration-related pages returns to the dictionary. Other keys matter only while capturing:
 /// Alt combinations arrive as Key.System, so SystemKey is used, and modifiers already held are fed
 /// in too so one pressed before the main key is counted.
 /// </summary>
 void KeyPressed(object sender,System.Windows.Input.KeyEventArgs e){if(e.Key==Key.Escape){EndShortcutCapture();session?.Cancel();ClearDraft();if(page is "add-word" or "calibration" or "calibration-review" or "correct-recent")Navigate("dictionary");e.Handled=true;return;}if(!capturingChord)return;var key=e.Key==Key.System?e.SystemKey:e.Key;shortcutCapture?.Down(CaptureKey(key));foreach(var modifier in new[]{Key.LeftCtrl,Key.RightCtrl,Key.LeftAlt,Key.RightAlt,Key.LeftShift,Key.RightShift,Key.LWin,Key.RWin})if(Keyboard.IsKeyDown(modifier))shortcutCapture?.Down(CaptureKey(modifier));e.Handled=true;}
 /// <summary>
 /// Left and right modifiers get their side-specific virtual-key codes from this table; every other
 /// key goes through KeyInterop.
 /// </summary>
 static uint CaptureKey(Key key)=>key switch{Key.LeftCtrl=>0xa2,Key.RightCtrl=>0xa3,Key.LeftAlt=>0xa4,Key.RightAlt=>0xa5,Key.LeftShift=>0xa0,Key.RightShift=>0xa1,_=>(uint)KeyInterop.VirtualKeyFromKey(key)};
 /// <summary>
 /// Puts the hotkey service into capture mode so the current chord is reported rather than acted on
 /// while the user enters a new one.
 /// </summary>
 void BeginShortcutCapture(){shortcutCapture=new();capturedExistingChord=null;capturingChord=true;hotkey?.SetCaptureMode(true);Status("按单键或组合键，松开确认；Esc 取消。可用左/右 Ctrl、Alt、Shift。");}
 /// <summary>
 /// Safe to call when no capture is running; it returns early.
 /// </summary>
 void EndShortcutCapture(){if(!capturingChord)return;capturingChord=false;shortcutCapture=null;capturedExistingChord=null;hotkey?.SetCaptureMode(false);}
 /// <summary>
 /// A chord reported by the hotkey service wins over the gesture; the gesture returns null until
 /// the release completes a chord. An error or empty result restarts capture with a fresh gesture.
 /// HotkeySettingsTransaction registers and saves together; on failure, ready reflects whether the
 /// hotkey is still registered, and an exception keeps the original chord.
 /// </summary>
 void KeyReleased(object sender,System.Windows.Input.KeyEventArgs e){if(!capturingChord)return;var result=capturedExistingChord is {} existing?new HotkeyCaptureResult(existing,null,false):shortcutCapture?.Up(CaptureKey(e.Key==Key.System?e.SystemKey:e.Key));if(result is null)return;e.Handled=true;if(result.Canceled){EndShortcutCapture();return;}if(result.Error is not null||result.Chord is null){Status(result.Error??"请选择快捷键。");shortcutCapture=new();capturedExistingChord=null;return;}try{if(HotkeySettingsTransaction.Apply(hotkey,settings,settings with{Chord=result.Chord},next=>SaveSettings(next),out var failure,out var ready)){hotkeyReady=true;EndShortcutCapture();Navigate("settings");return;}hotkeyReady=ready;Status(failure??"此快捷键不可用，请重新设置。");}catch(Exception){Status("此快捷键不可用，原快捷键保留。");}shortcutCapture=new();capturedExistingChord=null;}
 /// <summary>
 /// Renders the surface twice, once at the monitor's DPI scale and once at 1.0, writes the layout
 /// bounds as JSON, and in test mode writes field evidence for each nested DesignSurface into a
 /// folder named from its NodeId with ':' replaced by '-', so "144:403" becomes "scope-144-403".
 /// </summary>
 public void ExportEvidence(string directory){testEvidence?.Save(directory);Directory.CreateDirectory(directory);surface.UpdateLayout();var dpi=VisualTreeHelper.GetDpi(this);void Write(string name,double scale){var bitmap=new RenderTargetBitmap((int)Math.Round(surface.ActualWidth*scale),(int)Math.Round(surface.ActualHeight*scale),96*scale,96*scale,PixelFormats.Pbgra32);bitmap.Render(surface);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var stream=File.Create(Path.Combine(directory,name));encoder.Save(stream);}Write("runtime-"+page+".png",dpi.DpiScaleX);Write("runtime-"+page+"-dip.png",1d);File.WriteAllText(Path.Combine(directory,"actual-bounds.json"),JsonSerializer.Serialize(new{surface.Contract.FileKey,surface.Contract.NodeId,DesignPreview=options.DesignPreview,ChromeDpi=new{Horizontal=dpi.DpiScaleX*96,Vertical=dpi.DpiScaleY*96},WindowDip=new{Width=ActualWidth,Height=ActualHeight},ContentDip=new{Width=((FrameworkElement)Content).ActualWidth,Height=((FrameworkElement)Content).ActualHeight},Fields=surface.ExportBounds()},new JsonSerializerOptions{WriteIndented=true}));if(options.TestMode){RuntimeFieldEvidence.Write(this,surface,directory,true);foreach(var child in surface.Children.OfType<DesignSurface>())RuntimeFieldEvidence.Write(this,child,Path.Combine(directory,"scope-"+child.Contract.NodeId.Replace(':','-')),true);}}
 /// <summary>
 /// Polls command.json every 50 ms until exit; the file is deleted before the command runs, so each
 /// command runs at most once. start-with-wav plays the file only after recording has actually
 /// begun. edit, select and invoke cast the element to a fixed control type, so a wrong id or type
 /// throws and is reported as a failed result. The capsule series defaults to 60 frames at 50 ms.
 /// </summary>
 async Task RunDriver(string directory){Directory.CreateDirectory(directory);var commandPath=Path.Combine(directory,"command.json");while(!exiting){try{if(File.Exists(commandPath)){using var doc=JsonDocument.Parse(File.ReadAllText(commandPath));var root=doc.RootElement;var action=root.GetProperty("action").GetString()!;File.Delete(commandPath);switch(action){case "snapshot":break;case "navigate":Navigate(root.GetProperty("page").GetString()!);break;case "start":Start(root.TryGetProperty("purpose",out var p)?Enum.Parse<CapturePurpose>(p.GetString()!):CapturePurpose.Input);break;case "start-with-wav":purpose=CapturePurpose.Input;started=DateTime.UtcNow;await session!.StartAsync(CapturePurpose.Input);if(session.Phase==InputPhase.Recording)player.PlayFile(root.GetProperty("file").GetString()!);else throw new InvalidOperationException(session.Error??"录音未能开始");break;case "stop":session!.StopAsync();break;case "stop-with-capsule-evidence":await StopWithCapsuleEvidence(root.GetProperty("directory").GetString()!);break;case "cancel":session!.Cancel();ClearDraft();break;case "hide":Hide();break;case "show":Restore();break;case "move":Left=root.GetProperty("left").GetDouble();Top=root.GetProperty("top").GetDouble();break;case "play-wav":player.PlayFile(root.GetProperty("file").GetString()!);break;case "edit":((System.Windows.Controls.TextBox)surface.Elements[root.GetProperty("id").GetString()!]).Text=root.GetProperty("value").GetString()!;break;case "select":((System.Windows.Controls.ComboBox)surface.Elements[root.GetProperty("id").GetString()!]).SelectedIndex=root.GetProperty("index").GetInt32();break;case "invoke":((System.Windows.Controls.Button)surface.Elements[root.GetProperty("id").GetString()!]).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));break;case "desktop":DesktopEvidence.Capture(new WindowInteropHelper(this).Handle,root.GetProperty("directory").GetString()!);break;case "capture-capsule-series":await CaptureCapsuleSeries(root.GetProperty("directory").GetString()!,root.TryGetProperty("frames",out var frameCount)?frameCount.GetInt32():60,root.TryGetProperty("intervalMs",out var interval)?interval.GetInt32():50);break;case "desktop-capsule":if(capsule?.IsVisible!=true)throw new InvalidOperationException("真实录音胶囊尚未显示。");DesktopEvidence.Capture(new WindowInteropHelper(capsule).Handle,root.GetProperty("directory").GetString()!);capsule.ExportFields(root.GetProperty("directory").GetString()!,options.TestMode);break;
 case "fields-capsule":capsule!.ExportFields(root.GetProperty("directory").GetString()!,options.TestMode);break;
 // Fails unless the learning panel is on screen, so the screenshot cannot capture a hidden or
 // missing panel.
 case "desktop-learning":if(learning?.IsVisible!=true)throw new InvalidOperationException("真实改词学习提示尚未显示，本次不能取得提示截图。");DesktopEvidence.Capture(new WindowInteropHelper(learning).Handle,root.GetProperty("directory").GetString()!);learning.ExportFields(root.GetProperty("directory").GetString()!,options.TestMode);break;
 case "fields":RuntimeFieldEvidence.Write(this,surface,root.GetProperty("directory").GetString()!,options.TestMode);break;
 case "fields-learning":if(learning is null)throw new InvalidOperationException("真实学习提示不存在。");learning.ExportFields(root.GetProperty("directory").GetString()!,options.TestMode);break;
 // Field export needs a tray menu window to exist; the desktop variant below also needs it to be
 // visible.
 case "fields-tray":if(trayMenu is null)throw new InvalidOperationException("真实托盘菜单不存在。");trayMenu.ExportFields(root.GetProperty("directory").GetString()!,options.TestMode);break;
 case "desktop-tray":if(trayMenu?.IsVisible!=true)throw new InvalidOperationException("真实托盘菜单尚未显示。");DesktopEvidence.Capture(new WindowInteropHelper(trayMenu).Handle,root.GetProperty("directory").GetString()!);trayMenu.ExportFields(root.GetProperty("directory").GetString()!,options.TestMode);break;
 case "screenshot":ExportEvidence(root.GetProperty("directory").GetString()!);break;
 // Stops the session without awaiting it, then polls for up to 3 s until recognition is in flight,
 // plus a 20 ms margin; if recognition never started the test fails rather than exiting. Setting
 // shutdownEvidenceDirectory makes Exit save its shutdown record there.
 case "exit-during-recognition":session!.StopAsync();var deadline=DateTime.UtcNow.AddSeconds(3);while(!session.RecognitionInFlight&&session.Busy&&DateTime.UtcNow<deadline)await Task.Delay(1);await Task.Delay(20);if(!session.RecognitionInFlight)throw new InvalidOperationException("未命中真实识别在途窗口，本次退出测试不能判通过。");shutdownEvidenceDirectory=root.GetProperty("directory").GetString()!;testEvidence!.Add(new{Kind="test-exit-request",Phase=session.Phase.ToString(),InFlight=true});Exit();break;
 // The directory property is optional; without it Exit saves no shutdown evidence.
 case "exit":if(root.TryGetProperty("directory",out var shutdownDirectory))shutdownEvidenceDirectory=shutdownDirectory.GetString();Exit();break;default:throw new InvalidOperationException("未知测试命令");}
 // Each completed command writes a success result with window, session and calibration state; any
 // exception writes a failure result instead and the loop keeps polling.
 File.WriteAllText(Path.Combine(directory,"result.json"),JsonSerializer.Serialize(new{Action=action,ProcessId=Environment.ProcessId,MainWindow=new WindowInteropHelper(this).Handle.ToInt64(),Foreground=WindowPlacement.Foreground.ToInt64(),Capsule=capsule?.IsVisible,Learning=learning?.IsVisible,LearningWindow=learning?.IsVisible==true?new WindowInteropHelper(learning).Handle.ToInt64():(long?)null,SessionPhase=session?.Phase.ToString(),FailureCode=session?.FailureCode,Error=session?.Error,Page=page,Snapshot=CalibrationSnapshot(),LastResult=lastResult?.Text,DeliveryDelivered=lastResult?.Delivery?.Delivered,DeliveryCopied=lastResult?.Delivery?.Copied,DesignPreview=options.DesignPreview,Success=true}));}}catch(Exception ex){File.WriteAllText(Path.Combine(directory,"result.json"),JsonSerializer.Serialize(new{Error=ex.Message,Failed=true}));}await Task.Delay(50);}}
 /// <summary>
 /// Allows only a live test-mode input recording with the capsule visible. Limits are 1–120 frames,
 /// 30–100 ms intervals and at most 6000 ms in total: 60×50 = 3000 passes, 120×60 = 7200 fails. The
 /// target directory must be new or empty. Every frame rechecks phase, visibility, capsule handle
 /// and foreground window, and flushes layout at Render priority before capturing. series.json is
 /// written in finally, with Accepted false if any check threw.
 /// </summary>
 async Task CaptureCapsuleSeries(string directory,int frameCount,int intervalMs){if(!options.TestMode||options.DesignPreview||purpose!=CapturePurpose.Input||session?.Phase!=InputPhase.Recording||capsule?.IsVisible!=true)throw new InvalidOperationException("连续桌面证据只允许真实test-mode输入录音。");if(frameCount is < 1 or > 120||intervalMs is < 30 or > 100||frameCount*intervalMs>6000)throw new InvalidOperationException("连续抓屏仅允许有限帧数和间隔，总时长最多6秒。");if(Directory.Exists(directory)&&Directory.EnumerateFileSystemEntries(directory).Any())throw new InvalidOperationException("连续证据需要新空目录，不能覆盖旧帧。");Directory.CreateDirectory(directory);var foreground=WindowPlacement.Foreground;var hwnd=new WindowInteropHelper(capsule!).Handle;var timeline=new List<object>();bool accepted=false;try{for(int i=0;i<frameCount;i++){if(session.Phase!=InputPhase.Recording||!capsule.IsVisible||new WindowInteropHelper(capsule).Handle!=hwnd||WindowPlacement.Foreground!=foreground)throw new InvalidOperationException("录音/胶囊身份/前台已变化，连续证据不能判通过。");var frameDirectory=Path.Combine(directory,i.ToString("D3"));await Dispatcher.InvokeAsync(capsule.UpdateLayout,DispatcherPriority.Render);DesktopEvidence.Capture(hwnd,frameDirectory);capsule.ExportFields(frameDirectory,options.TestMode);timeline.Add(new{Frame=i,Phase=session.Phase.ToString(),CapsuleMotion=capsule.MotionSnapshot(options.TestMode),Foreground=WindowPlacement.Foreground.ToInt64()});if(WindowPlacement.Foreground!=foreground)throw new InvalidOperationException("抓屏期间前台发生变化。");if(i+1<frameCount)await Task.Delay(intervalMs);}accepted=true;}finally{File.WriteAllText(Path.Combine(directory,"series.json"),JsonSerializer.Serialize(new{Real=true,Source="actual desktop CaptureBlt + actual live WPF fields; no injected volume or engine delay",Accepted=accepted,ProcessId=Environment.ProcessId,CapsuleWindow=hwnd.ToInt64(),RequiredForeground=foreground.ToInt64(),ActualForeground=WindowPlacement.Foreground.ToInt64(),FrameCount=frameCount,IntervalMs=intervalMs,Timeline=timeline}));}}
 async Task StopWithCapsuleEvidence(string directory){
  // Only a real test-mode input recording qualifies; anything else throws before a directory is
  // created.
  if(!options.TestMode||options.DesignPreview||purpose!=CapturePurpose.Input||session?.Phase!=InputPhase.Recording)throw new InvalidOperationException("仅真实 test-mode 输入录音可停止并捕获识别胶囊。");
  // Refuses a non-empty directory so earlier frames are never overwritten.
  if(Directory.Exists(directory)&&Directory.EnumerateFileSystemEntries(directory).Any())throw new InvalidOperationException("识别证据需要新的空目录，不能覆盖旧帧。");
  // The stop is started but not awaited so the Recognizing window can be observed while it lasts;
  // the wait below gives up after 3 s.
  Directory.CreateDirectory(directory);var requestedAt=DateTime.UtcNow;var stop=session.StopAsync();var deadline=requestedAt.AddSeconds(3);
  while(!Recognizing()&&!stop.IsCompleted&&session.Busy&&DateTime.UtcNow<deadline)await Task.Delay(1);
  // Flushes the capsule's layout at Render priority so the capture shows its current state.
  await Dispatcher.InvokeAsync(()=>capsule?.UpdateLayout(),DispatcherPriority.Render);
  // Phase, in-flight flag, foreground window and capsule handle are recorded at this point; the
  // handle is 0 when there is no capsule.
  var phase=session.Phase.ToString();var inflight=session.RecognitionInFlight;var requiredForeground=WindowPlacement.Foreground;var hwnd=capsule is null?0:new WindowInteropHelper(capsule).Handle.ToInt64();var captureStarted=DateTime.UtcNow;bool recognizingAtEnd=false;
  try{
   // Throws if the Recognizing window was missed; the finally block still writes a failure record.
   if(!Recognizing())throw new InvalidOperationException("未命中真实 Recognizing 在途窗口，本次截图失败。");
   capsule!.ExportFields(directory,options.TestMode);DesktopEvidence.Capture((nint)hwnd,directory);
   // Checks again after the capture, since recognition may have finished while fields and pixels
   // were being saved.
   recognizingAtEnd=Recognizing();
   if(!recognizingAtEnd)throw new InvalidOperationException("捕获期间识别窗口已结束，保留失败证据但不可判通过。");
  }finally{
   // The verdict depends only on whether Recognizing still held after the capture; the record is
   // written to the directory and to test evidence whether the capture succeeded or failed.
   var record=new{Schema="recognizing-capsule-capture",Verdict=recognizingAtEnd?"CAPTURED_REAL_UI_RECOGNITION_WINDOW":"FAIL_WINDOW_NOT_CAPTURED",ProcessId=Environment.ProcessId,CapsuleHandle=hwnd,RequestedAt=requestedAt,CaptureStartedAt=captureStarted,CaptureCompletedAt=DateTime.UtcNow,PhaseAtClick=phase,RecognitionInFlightAtClick=inflight,PhaseAtCaptureEnd=session.Phase.ToString(),RecognitionInFlightAtCaptureEnd=session.RecognitionInFlight,RequiredForeground=requiredForeground.ToInt64(),ActualForeground=WindowPlacement.Foreground.ToInt64(),MixedVerdict=false,ForegroundUnchanged=true};
   File.WriteAllText(Path.Combine(directory,"recognizing-capture.json"),JsonSerializer.Serialize(record));testEvidence?.Add(record);
  }
 }
 /// <summary>
 /// CapsuleEvidenceGate decides from test mode, preview, purpose, phase, in-flight flag and capsule
 /// visibility whether the Recognizing capsule can be captured.
 /// </summary>
 bool Recognizing()=>CapsuleEvidenceGate.CanCapture(options.TestMode,options.DesignPreview,purpose==CapturePurpose.Input,session!.Phase.ToString(),session.RecognitionInFlight,capsule?.IsVisible==true);
 /// <summary>
 /// StopObserver detaches the observer before disposing it, so callbacks comparing against the
 /// observer field already see null, and chains its Completion onto observerCleanup so later awaits
 /// cover every earlier observer.
 /// </summary>
 RecentMetadata? RecentInfo(){var value=recent.CurrentInfo;return value is null?null:new(value.Id,value.DeliveredText);}void StopObserver(){var previous=observer;observer=null;if(previous is not null){previous.Dispose();observerCleanup=Task.WhenAll(observerCleanup,previous.Completion);}}
 /// <summary>
 /// The previous observer is stopped and its cleanup awaited before a new one is created. The
 /// observer's callback runs on the dispatcher and is ignored after exit, when the target session
 /// or foreground window has changed, when no utterance has been recorded by ObserveCorrection, or
 /// when the focus context is sensitive.
 /// </summary>
 async Task CaptureLearningAnchorAsync(InputTarget target,string text,CancellationToken token){StopObserver();await observerCleanup;if(options.DisableObserverForDiagnosis||exiting||token.IsCancellationRequested)return;CorrectionObserver current=new(target,text,(heard,canonical)=>Dispatcher.BeginInvoke(()=>{if(exiting||observedTargetSession!=target.SessionId||WindowPlacement.Foreground!=target.Window)return;if(observedUtterance is {} id&&!insertion.CurrentContextSensitive)ShowLearning(heard,canonical,id);}),token);if(testEvidence is not null)current.Evidence+=testEvidence.Add;observer=current;
  // If another observer replaced this one during anchoring, or exit began, the result is ignored.
  // A failed anchor drops the observer and reports that corrections can't be observed, unless the
  // token was cancelled.
  bool anchored=false;try{anchored=await current.CaptureAnchorAsync();}catch(OperationCanceledException){}if(!ReferenceEquals(observer,current)||exiting)return;if(!anchored){StopObserver();if(!token.IsCancellationRequested)status="此应用无法安全观察改词，请使用“纠正刚才这句”或词典录入。";}
 }
 /// <summary>
 /// Records which utterance and target session the correction belongs to; observing starts only if
 /// an anchored observer exists, otherwise the manual routes are suggested.
 /// </summary>
 void ObserveCorrection(InputTarget target,string text,Guid id){observedUtterance=id;observedTargetSession=target.SessionId;if(observer is not null)_=StartObserverAsync(observer);else status="此应用无法安全观察改词，请使用“纠正刚才这句”或词典录入。";}
 /// <summary>
 /// Starts watching for edits after delivery. A result from an observer that has since been
 /// replaced, or that arrives during exit, is ignored; a failed start drops the observer and shows
 /// the fallback message.
 /// </summary>
 async Task StartObserverAsync(CorrectionObserver current){
  bool started=false;
  try{started=await current.StartAfterDeliveryAsync();}catch(OperationCanceledException){}
  if(!ReferenceEquals(observer,current)||exiting)return;
  if(!started){StopObserver();status="此应用无法安全观察改词，请使用“纠正刚才这句”或词典录入。";}
 }
 /// <summary>
 /// While a previous save is still running, its task is returned instead of starting a second, so a
 /// repeated click receives the first save's result.
 /// </summary>
 Task<string?> RememberRecent(string heard,string canonical,Guid id,string source="correction"){if(!calibrationWork.IsCompleted)return calibrationWork;calibrationWork=RememberRecentCore(heard,canonical,id,source);return calibrationWork;}
 /// <summary>
 /// Returns null on success and a message string on failure or cancellation. Preparation uses the
 /// shutdown token and is not committed if exit began meanwhile; the commit's transaction becomes
 /// undoLearning. The prepared clip is zeroed in finally whatever the outcome.
 /// </summary>
 async Task<string?> RememberRecentCore(string heard,string canonical,Guid id,string source){
  PreparedCalibration? prepared=null;
  try{prepared=await calibration!.PrepareRecentAsync(heard,canonical,id,source,shutdown.Token);if(exiting||shutdown.IsCancellationRequested)return "已取消，未保存发音。";undoLearning=calibration.Commit(prepared,true);status="已记住个人发音与词语，可在词典中管理。";return null;}
  catch(OperationCanceledException){return "已取消，未保存发音。";}
  catch(Exception){return "这次发音无法安全定位或保存，原文件已保留。可重试或从词典主动录入。";}
  finally{if(prepared is not null)Array.Clear(prepared.Clip);}
 }
 /// <summary>
 /// Shown only if the recent utterance is still the one observed, the engine can calibrate and the
 /// profile is writable; any previous panel is closed first. The three callbacks save the
 /// pronunciation from recent audio, save the word only, or open manual calibration.
 /// </summary>
 void ShowLearning(string heard,string canonical,Guid utteranceId){if(exiting||shutdown.IsCancellationRequested)return;var current=RecentInfo();if(current is null||current.Id!=utteranceId||session?.Engine?.CanCalibrate!=true||profileReadOnly)return;StopObserver();learning?.Close();learning=new(heard,canonical,()=>RememberRecent(heard,canonical,current.Id,"learning"),()=>{
  // Takes a glossary snapshot and the file fingerprint after the write so UndoGlossary can later
  // check that nothing else changed; null means the save succeeded.
  try{undoGlossary=glossary.LoadForEditing();glossary.UpsertPersonal(canonical);undoGlossaryAfter=GlossaryFingerprint();return null;}catch(Exception){return "词语保存失败，原词典已保留；请重试。";}},()=>{Restore();BeginCalibration(canonical);});learning.Show();}
 /// <summary>
 /// Hides the placeholder rows from the design in the 429–717 vertical band; real rows are drawn by
 /// DrawGlossaryRows.
 /// </summary>
 void RenderDictionary(){foreach(var node in surface.Contract.Nodes.Where(n=>n.Y is >=429 and <717)){if(surface.Elements.TryGetValue(node.Id,out var element))element.Visibility=Visibility.Hidden;}
  // A damaged glossary leaves entries empty, marks it read-only and turns the add button into a
  // recovery action below.
  GlossaryEntry[] entries=[];try{entries=ActiveGlossary();glossaryReadOnly=false;}catch(Exception){glossaryReadOnly=true;Status("词典文件损坏，已保留原文件；当前只读，无法保存。请在本地数据目录修复后重新检查。");}
  // The count includes only custom and personal entries, not the public ones.
  surface.Text(surface.Contract.Nodes.First(n=>n.Text?.StartsWith("个人词典  ")==true).Id,"个人词典  "+entries.Count(e=>e.Category is "custom" or "personal"));
  // Each keystroke updates search and redraws rows from the same entries array loaded above,
  // without reading the file again.
  var presentation=DictionaryPresentation.From(surface.Contract);var box=surface.Edit(presentation.Search.Id,search,"搜索词语",value=>{search=value;DrawGlossaryRows(entries);});surface.BindSearch(box,presentation);
  // When present, the calibration entry sets calibrationEntry so the add-word page continues into
  // calibration instead of saving a plain word, and issues the calibration instruction notice.
  DrawGlossaryRows(entries);var add=surface.Contract.Nodes.First(n=>n.Name.Contains("添加词语 →"));if(glossaryReadOnly)foreach(var restoreLabel in surface.Contract.Nodes.Where(n=>n.Parent==add.Id&&n.Type=="TEXT"))surface.Text(restoreLabel.Id,"备份并恢复词典");surface.Action(add.Id,()=>{if(glossaryReadOnly)RecoverGlossary();else{word="";Navigate("add-word");}});if(surface.Elements.ContainsKey("148:474"))surface.Action("148:474",()=>{word="";calibrationEntry=true;Navigate("add-word");Status(calibrationNotice.Issue());});
  // The public dictionary switch is the node with that name at Y 747; the page is rebuilt after a
  // successful save so the list follows the new filter.
  Toggle(surface.Contract.Nodes.First(n=>n.Name=="声场/开关"&&n.Y==747).Id,settings.PublicDictionary,enabled=>{try{SaveSettings(settings with{PublicDictionary=enabled});Navigate("dictionary");}catch(Exception){Status("偏好保存失败，原设置未改变。");}});
  // Words longer than 10 characters are cut to 9 plus an ellipsis; an 11-letter word shows its
  // first 9 letters and "…".
  if(page=="word-added"){surface.Text("142:1196","已记住 "+(word.Length>10?word[..9]+"…":word));surface.Action("142:1197",UndoGlossary);}
  Status(status);
 }
 /// <summary>
 /// SHA-256 of the glossary file in hex, or "empty" when the file does not exist; undo compares it
 /// with the value saved right after the last operation.
 /// </summary>
 string GlossaryFingerprint()=>File.Exists(glossary.FilePath)?Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(glossary.FilePath))):"empty";
 /// <summary>
 /// Removes the previous list first so redraws don't stack. On the word-added page the just-saved
 /// custom word is passed as the highlight predicate.
 /// </summary>
 void DrawGlossaryRows(GlossaryEntry[] entries){if(surface.Elements.TryGetValue("glossary-list",out var old))surface.Children.Remove(old);var list=DictionaryPresentation.From(surface.Contract);var visible=DictionaryRowOrder.Visible(entries,e=>e.Canonical,e=>e.Category is "custom" or "personal",search,page=="word-added"?(e=>e.Category=="custom"&&e.Canonical==word):null);
 // The row label is chosen by category; a failed toggle save puts the checkbox back to its
 // previous state.
 var stack=new StackPanel{Width=list.Width,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};for(int i=0;i<visible.Length;i++){var entry=visible[i];var statusText=entry.Category=="personal"?"修改后记住":entry.Category is "developer" or "general"?"公共词库":"手动添加";var view=new DictionaryRowView(list,entry.Canonical,statusText,entry.Enabled,!glossaryReadOnly,i,entry.Id,i<visible.Length-1);var row=view.Root;var toggle=view.Toggle;toggle.Click+=(_,_)=>{try{glossary.Upsert(entry with{Enabled=toggle.IsChecked==true});Navigate("dictionary");}catch(Exception){toggle.IsChecked=entry.Enabled;Status("词语保存失败，已保留原状态。");}};
  // Local helper that adds a menu item wired to the action and returns it so the caller can adjust
  // it.
  var menu=new ContextMenu();MenuItem Item(string name,Action action){var item=new MenuItem{Header=name};item.Click+=(_,_)=>action();menu.Items.Add(item);return item;}
  // Deleting a public entry (developer or general) only disables it, while custom and personal
  // entries are removed. Delete is disabled while the glossary is read-only; undo is offered on
  // every row.
  Item("录入个人发音",()=>BeginCalibration(entry.Canonical));Item("查看已保存发音",()=>{ClearDraft();word=entry.Canonical;Navigate("calibration-review");});Item("删除词语",()=>{try{undoGlossary=glossary.LoadForEditing();if(entry.Category is "developer" or "general")glossary.Upsert(entry with{Enabled=false});else glossary.Remove(entry.Id);undoGlossaryAfter=GlossaryFingerprint();Navigate("dictionary");Status("词语已删除。右键此列表选择撤销可恢复。");}catch(Exception){Status("删除失败，已保留原词语。");}}).IsEnabled=!glossaryReadOnly;Item("撤销最近词典操作",UndoGlossary);
  // The list-level menu offers undo only while a snapshot exists. The list is widened by the
  // horizontal offset between the word and search columns and fixed at 288 units high.
  view.More.Click+=(_,_)=>{menu.PlacementTarget=view.More;menu.IsOpen=true;};row.ContextMenu=menu;stack.Children.Add(row);}var rootMenu=new ContextMenu();var undoItem=new MenuItem{Header="撤销最近词典操作",IsEnabled=undoGlossary is not null};undoItem.Click+=(_,_)=>UndoGlossary();rootMenu.Items.Add(undoItem);var scroll=new ScrollViewer{Background=Brushes.Transparent,ContextMenu=rootMenu,Content=stack,HorizontalContentAlignment=System.Windows.HorizontalAlignment.Left,Padding=new(0),BorderThickness=new(0),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};surface.Add(scroll,list.X,list.Y,list.Width+(list.Word.X-list.Search.X),288,"glossary-list","词语列表");}
 /// <summary>
 /// One step of undo: the snapshot is written back only if the file's fingerprint still matches the
 /// one taken right after the operation, so outside edits are not overwritten.
 /// </summary>
 void UndoGlossary(){if(undoGlossary is null)return;try{if(undoGlossaryAfter!=GlossaryFingerprint()){Status("词库已发生变化，无法撤销这次操作。");return;}glossary.Save(undoGlossary);undoGlossary=null;Navigate("dictionary");Status("已撤销词典操作。");}catch(Exception){Status("撤销失败，已保留当前词库。");}}
 /// <summary>
 /// Replaces the design node with a real switch at the same bounds and tags it with the source node
 /// id for field evidence.
 /// </summary>
 void Toggle(string id,bool enabled,Action<bool> changed){var node=surface.Contract.Nodes.Single(n=>n.Id==id);surface.HideTree(id);var control=new System.Windows.Controls.CheckBox{Template=ControlStyles.SwitchTemplate(),IsChecked=enabled,VerticalContentAlignment=System.Windows.VerticalAlignment.Center};surface.Add(control,node.X,node.Y,node.W,node.H,id+"-toggle","启用");RuntimeFieldIdentity.SetSourceNodeId(control,id);control.Click+=(_,_)=>changed(control.IsChecked==true);}
 /// <summary>
 /// Loads the bundled font from the application package rather than relying on an installed one.
 /// </summary>
 static FontFamily BundledFont()=>new(new Uri("pack://application:,,,/"),"./Assets/Fonts/#Noto Sans SC");
 /// <summary>
 /// A node is kept when its parent was kept earlier in Nodes order, so descendants of 142:1081
 /// listed after their parent stay visible. calibrationEntry is used once and reset. Saving trims
 /// the word and requires 1–80 characters; an existing custom entry matching case-insensitively is
 /// reused, keeping its id.
 /// </summary>
 void RenderAddWord(){var keep=new HashSet<string>{"142:1081"};foreach(var node in surface.Contract.Nodes){if(keep.Contains(node.Parent))keep.Add(node.Id);if(node.Y is >=429 and <717&&!keep.Contains(node.Id)&&surface.Elements.TryGetValue(node.Id,out var element))element.Visibility=Visibility.Hidden;}try{surface.TextMatching("个人词典  6","个人词典  "+glossary.LoadForEditing().Length);}catch(Exception){surface.TextMatching("个人词典  6","词典只读");}var box=surface.Edit("142:1085",word,"正确写法",value=>word=value);var forCalibration=calibrationEntry;calibrationEntry=false;surface.Action("142:1087",()=>{word="";Navigate("dictionary");});surface.Action("142:1088",()=>{if(forCalibration)BeginCalibration(word);else{string value=word.Trim();if(value.Length is 0||value.Length>80){Status("请输入 1–80 字的正确写法。");return;}try{undoGlossary=glossary.LoadForEditing();var existing=undoGlossary.FirstOrDefault(e=>e.Category=="custom"&&e.Canonical.Equals(value,StringComparison.OrdinalIgnoreCase));glossary.Upsert((existing??new GlossaryEntry{Canonical=value}) with{Canonical=value,Category="custom",ExactMatchOnly=true,Enabled=true});undoGlossaryAfter=GlossaryFingerprint();var (savedWord,savedSearch)=DictionaryRowOrder.AfterSave(value,search);word=savedWord;search=savedSearch;Navigate("word-added");Status("已记住 "+value+"。词语菜单可撤销或录入个人发音。");}catch(Exception){Status("词语保存失败，已保留原词典。");}}});box.Focus();}
 /// <summary>
 /// In read-only mode the shortcut card only offers recovery. Changing mode updates the hotkey
 /// first, then saves; if the save throws, the hotkey goes back to the old mode and the outer catch
 /// reports it. A false return makes Combo restore the previous choice.
 /// </summary>
 void RenderSettings(){if(settingsReadOnly){Status("偏好文件损坏，当前只读；点击快捷键卡片可备份原文件并恢复默认偏好。");surface.Action("142:843",RecoverSettings);return;}surface.Text("I142:843;85:88",ChordText());surface.Action("142:843",BeginShortcutCapture);Combo("142:848",["按住说话","切换录音"],settings.Mode==HotkeyMode.PushToTalk?0:1,index=>{var mode=index==0?HotkeyMode.PushToTalk:HotkeyMode.Toggle;try{if(hotkey!.TryUpdate(settings.Chord,mode)){try{SaveSettings(settings with{Mode=mode});return true;}catch{hotkey.TryUpdate(settings.Chord,settings.Mode);throw;}}Status("录音或快捷键正在使用，稍后再切换。");}catch(Exception){Status("设置保存失败，原模式保留。");}return false;});var devices=audio!.Devices;var picker=new DevicePickerPolicy(devices.Select(d=>new DevicePickerOption(d.Name,d.Id,false)),settings.DeviceId);Combo("142:855",picker.Options.Select(d=>d.Label).ToArray(),picker.SelectedIndex,index=>{try{picker.Select(index,id=>SaveSettings(settings with{DeviceId=id}));return true;}catch(Exception){Status("设备设置保存失败，原设备保留。");return false;}});surface.Text("142:863","自动识别");surface.HideTree("142:864");surface.Action("142:865",()=>{Navigate("mic-test");Start(CapturePurpose.MicrophoneTest);});Status(status);}
 /// <summary>
 /// committed tracks the last accepted index. A rejected choice sets SelectedIndex back, and
 /// restoring stops that change from re-entering the handler; picking index 2 when changed returns
 /// false puts the control back at committed.
 /// </summary>
 void Combo(string id,string[] values,int selected,Func<int,bool> changed){var presentation=SettingsPickerPresentation.From(surface.Contract,id);var frame=presentation.Frame;surface.HideTree(id);var control=new SettingsPickerControl(presentation,values,selected);surface.Add(control,frame.X,frame.Y,frame.W,frame.H,id+"-combo",frame.Name);RuntimeFieldIdentity.SetSourceNodeId(control,id);int committed=selected;bool restoring=false;control.SelectionChanged+=(_,_)=>{if(restoring)return;int index=control.SelectedIndex;if(index==committed)return;if(index>=0&&index<values.Length&&changed(index))committed=index;else{restoring=true;try{control.SelectedIndex=committed;}finally{restoring=false;}}};}
 /// <summary>
 /// The single button stops a running test, or returns to settings when nothing is running.
 /// </summary>
 void RenderMicTest(){surface.RuntimeText("142:1362",DeviceName(),700);surface.Text("142:1364","正在检测");surface.Text("142:1449","对着麦克风说句话，信号随实际声音变化。");surface.Action("142:1450",()=>{if(session?.Busy==true)session.StopAsync();else Navigate("settings");});}
 /// <summary>
 /// Bars are the narrow rectangles (width under 15) in the 300–650 band. Each height is 2 + (H −
 /// 2)·value, centred on the design bar: H 40 and value 0.5 give 21, with top at Y + 9.5. On the
 /// mic-test page a value above 0.1 counts as sound received.
 /// </summary>
 void UpdateWaveform(float rms,double frameDuration){if(page is not("recording" or "mic-test" or "calibration"))return;double value=pageMapper.Map(rms,frameDuration);var bars=surface.Contract.Nodes.Where(n=>n.Type=="RECTANGLE"&&n.W<15&&n.Y is >=300 and <650).ToArray();for(int i=0;i<bars.Length;i++){if(surface.Elements.TryGetValue(bars[i].Id,out var element)){double height=2+Math.Max(0,bars[i].H-2)*value;element.Height=height;Canvas.SetTop(element,bars[i].Y+(bars[i].H-height)/2);}}if(page=="mic-test"){surface.Text("142:1364",value>.1?"收到声音":"正在检测");surface.Text("142:1449",value>.1?"收到实际输入信号，完成后可开始说话。":"请说句话，正在检测输入信号。");}}
 /// <summary>
 /// Requires a calibration-capable engine, a writable profile and a word PronunciationExample
 /// supports. The old instruction and draft are cleared and the level mapper reset before the first
 /// take starts.
 /// </summary>
 void BeginCalibration(string canonical){if(session?.Engine?.CanCalibrate!=true||profileReadOnly){Status(profileReadOnly?"发音配置损坏，当前只读。":"当前基础识别模式不支持声学校准，请检查本地模型与运行库。");return;}canonical=canonical.Trim();if(!PronunciationExample.Supported(canonical)){Status("发音校准支持 3–48 个英文字母的单词。");return;}ClearCalibrationInstruction();ClearDraft();word=canonical;Navigate("calibration");pageMapper.Reset();Start(CapturePurpose.Calibration);}
 /// <summary>
 /// The attempt number is retryIndex + 1 during a retry, otherwise the next slot after the
 /// recordings already kept.
 /// </summary>
 void RenderCalibration(){surface.RuntimeText("148:366",word,700);surface.Text("148:368",$"已录 {recordings.Count} / 3 次");surface.Text("148:453",session?.Busy==true?$"当前在录第 {(retryIndex>=0?retryIndex:recordings.Count)+1} 次，说完点「完成这次」。":"准备录下一次，点击「开始这次」。");surface.Text("I148:454;85:86",session?.Busy==true?"完成这次":"开始这次");surface.Action("148:454",()=>{if(session?.Busy==true)session.StopAsync();else Start(CapturePurpose.Calibration);});Status(status);}
 /// <summary>
 /// Mic-test samples are zeroed and dropped. For calibration, PrepareRecording validates the take
 /// and throws if it is rejected; its clip is zeroed, and the raw samples either replace the retry
 /// slot (zeroing the old one) or are appended. After the third take the review opens; otherwise
 /// the next take starts at once.
 /// </summary>
 void Captured(float[] samples){if(purpose==CapturePurpose.MicrophoneTest){Array.Clear(samples);Navigate("settings");Status("已收到麦克风信号，测试完成。");return;}try{Array.Clear(calibration!.PrepareRecording(samples,word,"manual").Clip);if(retryIndex>=0){Array.Clear(recordings[retryIndex]);recordings[retryIndex]=samples;retryIndex=-1;}else recordings.Add(samples);CalibrationEvidence("capture-accepted");if(recordings.Count==3)Navigate("calibration-review");else{Navigate("calibration");Start(CapturePurpose.Calibration);}}catch(Exception ex){CalibrationEvidence("capture-rejected",ManualCalibrationFailure(ex),ex);Array.Clear(samples);Status("录音未通过校准检查："+ex.Message+"。请重录。");}}
 /// <summary>
 /// Durations assume 16000 samples per second: 24000 samples show 1.5 s. Retry sets retryIndex so
 /// the next capture replaces that slot. With no draft recordings the saved templates are shown
 /// instead.
 /// </summary>
 void RenderReview(){surface.RuntimeText("156:803",word,700);if(recordings.Count>0){surface.RuntimeText("156:804",$"{recordings.Count} 条录音 · 尚未保存");for(int slot=0;slot<3;slot++){int index=slot;surface.Text(new[]{"156:805","156:810","156:815"}[slot],$"第 {slot+1} 次    {(slot<recordings.Count?recordings[slot].Length/16000.0:0):F1} 秒");surface.Action(new[]{"156:806","156:811","156:816"}[slot],()=>{if(index<recordings.Count)player.Play(recordings[index]);});surface.Action(new[]{"156:808","156:813","156:818"}[slot],()=>{retryIndex=index;Navigate("calibration");Start(CapturePurpose.Calibration);});}surface.Action("156:820",SaveRecordings);surface.Action("156:823",()=>{ClearDraft();Navigate("dictionary");});}else RenderSavedTemplates();Status(status);}
 /// <summary>
 /// Needs exactly three recordings and a writable profile. The service's pending takes are
 /// cancelled, the three drafts added again, then committed with the transaction kept for undo. A
 /// failure leaves the drafts in place for another try.
 /// </summary>
 void SaveRecordings(){if(testEvidence is not null)manualSaveAttempt++;CalibrationEvidence("save-attempted",save:true);if(recordings.Count!=3||profileReadOnly){CalibrationEvidence("save-rejected",profileReadOnly?"profile-read-only":"recording-count",save:true);return;}try{calibration!.CancelRecordings();CalibrationEvidence("save-preparing",save:true);foreach(var recording in recordings)calibration.AddRecording(recording,word);CalibrationEvidence("save-committing",save:true);undoLearning=calibration.CommitThreeRecordings(true);CalibrationEvidence("save-committed",save:true);ClearDraft();Navigate("dictionary");Status("已保存个人发音与词语。词语菜单可查看和管理。");}catch(Exception ex){CalibrationEvidence("save-failed",ManualCalibrationFailure(ex),ex,true);calibration?.CancelRecordings();Status("保存失败，录音仍保留供重试："+ex.Message);}}
 /// <summary>
 /// Templates for the word are matched case-insensitively; a successful load also clears the
 /// read-only flag.
 /// </summary>
 void RenderSavedTemplates(){PronunciationExample[] saved=[];try{saved=profile.LoadForEditing().Examples.Where(e=>e.Canonical.Equals(word,StringComparison.OrdinalIgnoreCase)).ToArray();profileReadOnly=false;}catch(Exception){profileReadOnly=true;Status("发音配置损坏，已保留原文件；当前只读。");}
  surface.RuntimeText("156:713",profileReadOnly?"发音配置暂时无法读取，原文件与录音仍保留。恢复前无法修改模板。":$"已保存 {saved.Length} 次发音。可以试听、停用或删除，下次识别自动生效。");
  surface.RuntimeText("156:804",SavedTemplatePresentation.SavedSummary(saved.Length));
  // Hides the draft slots and their play and retry buttons, which are not used for saved
  // templates.
  foreach(var hidden in new[]{"156:805","156:810","156:815","156:806","156:808","156:811","156:813","156:816","156:818"})surface.HideTree(hidden);
  // Each template gets enable or disable, delete, and undo; undo prefers the profile snapshot,
  // then the learning transaction, and each is cleared once used. The list shows three rows before
  // scrolling, and the main button switches to profile recovery while read-only.
  var presentation=SavedTemplatePresentation.From(surface.Contract);var stack=new StackPanel{Width=presentation.Width,HorizontalAlignment=System.Windows.HorizontalAlignment.Left};for(int index=0;index<saved.Length;index++){var example=saved[index];var row=new SavedTemplateRowView(presentation,$"第 {index+1} 次    {(example.Enabled?"已启用":"已停用")} · {example.Duration.GetValueOrDefault():F1} 秒",example.AudioFile is not null,!profileReadOnly,index,example.Id);row.Listen.Click+=(_,_)=>{try{player.PlayFile(profile.AudioPath(example));}catch(Exception){Status("试听原音不可用，模板仍保留。");}};var manage=row.Manage;var menu=new ContextMenu();foreach(var action in new[]{example.Enabled?"停用":"启用","删除","撤销最近操作"}){var item=new MenuItem{Header=action};menu.Items.Add(item);item.Click+=(_,_)=>{try{if(action=="撤销最近操作"){if(undoProfile is not null){profile.Revert(undoProfile);undoProfile=null;}else if(undoLearning is not null){calibration!.Revert(undoLearning);undoLearning=null;}}else undoProfile=action=="删除"?profile.Remove(example.Id):profile.SetEnabled(example.Id,!example.Enabled);Navigate("calibration-review");}catch(Exception){Status("词库已发生变化或保存失败，无法撤销这次操作；当前模板已保留。");}};}manage.Click+=(_,_)=>{menu.PlacementTarget=manage;menu.IsOpen=true;};stack.Children.Add(row.Root);}var rootMenu=new ContextMenu();var undoItem=new MenuItem{Header="撤销最近发音操作",IsEnabled=undoProfile is not null||undoLearning is not null};undoItem.Click+=(_,_)=>UndoPronunciation();rootMenu.Items.Add(undoItem);surface.Add(new ScrollViewer{Background=Brushes.Transparent,ContextMenu=rootMenu,Content=stack,HorizontalContentAlignment=System.Windows.HorizontalAlignment.Left,Padding=new(0),BorderThickness=new(0),VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled},presentation.X,presentation.Y,presentation.Width+24,presentation.RowHeight*3,"saved-templates","个人发音模板");surface.Text("I156:820;85:86",profileReadOnly?"备份并恢复配置":"再录入三次");surface.Action("156:820",()=>{if(profileReadOnly)RecoverProfile();else BeginCalibration(word);});surface.Action("156:823",()=>Navigate("dictionary"));}
 /// <summary>
 /// Same order as the row menu: a direct profile change is reverted before a learning commit, one
 /// step per call.
 /// </summary>
 void UndoPronunciation(){try{if(undoProfile is not null){profile.Revert(undoProfile);undoProfile=null;}else if(undoLearning is not null){calibration!.Revert(undoLearning);undoLearning=null;}Navigate("calibration-review");Status("已撤销最近发音操作。");}catch(Exception){Status("词库已发生变化或保存失败，无法撤销这次操作；当前模板已保留。");}}
 /// <summary>
 /// heard and canonical are locals captured by the edit callbacks and read by the save handler.
 /// Save is disabled when the recent audio, engine or profile isn't usable, and the handler checks
 /// again in case that changed.
 /// </summary>
 void RenderCorrection(){var utterance=RecentInfo();correctionExpired=utterance is null;surface.RuntimeText("156:575",utterance is null?"最近原音已过期或已被新录音替换。":utterance.DeliveredText);var heard="";var canonical="";surface.Edit("156:578","","听错的词",value=>heard=value);surface.Edit("156:580","","正确英文写法",value=>canonical=value);var save=surface.Action("156:583",async()=>{if(utterance is null||profileReadOnly||session?.Engine?.CanCalibrate!=true){Status("原音不可用或当前不能校准，请从词典重新录入发音。");return;}var failure=await RememberRecent(heard,canonical,utterance.Id,"correction");if(exiting)return;if(failure is not null){Status(failure);return;}Navigate("dictionary");Status("已记住这次发音。可在个人发音中试听、停用或删除。");});save.IsEnabled=utterance is not null&&!profileReadOnly&&session?.Engine?.CanCalibrate==true;surface.Action("156:586",()=>Navigate("result"));}
 /// <summary>
 /// Backs up and resets the settings file, reloads it, re-registers the hotkey and runs Prepare
 /// again without awaiting it.
 /// </summary>
 void RecoverSettings(){try{settingsStore.RecoverWithBackup();settings=settingsStore.Load();settingsReadOnly=false;hotkeyReady=hotkey!.Register(new WindowInteropHelper(this).Handle,settings.Mode,settings.Chord);Navigate("settings");Status("已恢复默认偏好，原文件备份保留在本机数据目录。");_=Prepare();}catch(Exception){Status("恢复失败，原偏好文件仍保留。请检查本机目录权限后重试。");}}
 /// <summary>
 /// The backup name adds a UTC timestamp to the millisecond and six hex characters of a new GUID;
 /// overwrite is false, so a name clash throws into the caller's catch before the original is
 /// replaced.
 /// </summary>
 static void BackupCorruptFile(string file){if(File.Exists(file))File.Copy(file,file+".invalid-"+DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")+"-"+Guid.NewGuid().ToString("N")[..6],false);}
 /// <summary>
 /// Backs up the damaged glossary and saves an empty one; the old undo snapshot no longer applies
 /// and is dropped.
 /// </summary>
 void RecoverGlossary(){try{BackupCorruptFile(glossary.FilePath);glossary.Save([]);glossaryReadOnly=false;undoGlossary=null;Navigate("dictionary");Status("已恢复空个人词典，原文件备份完整保留在本机。公共词库仍可使用。");}catch(Exception){Status("恢复失败，原词典仍保留；请检查本机目录权限后重试。");}}
 /// <summary>
 /// Resets the profile after a backup and drops both pronunciation undo handles, which refer to the
 /// old file.
 /// </summary>
 void RecoverProfile(){try{BackupCorruptFile(profile.ProfilePath);profile.Save(new());profileReadOnly=false;undoProfile=null;undoLearning=null;Navigate("calibration-review");Status("已恢复空发音配置，原文件备份与试听音频仍保留在本机。");}catch(Exception){Status("恢复失败，原发音配置与音频仍保留；请检查本机目录权限后重试。");}}
 /// <summary>
 /// Card choice: read-only settings → 144:390; missing model or a model or recognition failure code
 /// → 144:403; hotkey not ready → 144:390; permission denied → 144:377; otherwise 144:383. The home
 /// surface is rebuilt with its 130–730 band hidden and the card laid over it, without calling
 /// Navigate, so page stays "recovery".
 /// </summary>
 void RenderRecovery(){var name=settingsReadOnly?"144:390":!ModelInstaller.Exists(installer.Resolve(settingsStore,settings))||session?.FailureCode is "model-invalid" or "model-missing" or "recognition-failed"?"144:403":!hotkeyReady?"144:390":session?.FailureCode=="permission-denied"?"144:377":"144:383";var card=new DesignSurface("recovery",name);surface=new DesignSurface("home");foreach(var child in surface.Children.Cast<FrameworkElement>().Where(e=>Canvas.GetTop(e)is >=130 and <730).ToArray())child.Visibility=Visibility.Hidden;surface.Add(card,64,308,card.Width,card.Height,"recovery-card","恢复输入");Content=new Viewbox{Child=surface,Stretch=Stretch.Uniform};BindChrome();BindNavigation();
  // While a download runs the button pauses it. Downloads go to Models/SenseVoice under the data
  // directory; the card is redrawn before awaiting so progress shows, and on success the folder is
  // saved and Prepare runs. A failure is stored as modelNotice so a later successful Prepare
  // clears it.
  if(name=="144:403"){card.RuntimeText("144:405",installer.Progress is null?"准备本地识别":installer.Progress.Paused?"下载已暂停":installer.Progress.Display);card.RuntimeText("144:406",status.Length>0?status:"首次安装模型需要联网，完成后离线使用。也可选择已有模型目录。");string action=ModelRecoveryFlow.DownloadAction(installer.IsRunning);card.Text("144:408",action);card.Action("144:407",async()=>{if(installer.IsRunning){installer.Pause();return;}try{string target=Path.Combine(settingsStore.Directory,"Models","SenseVoice");if(status==modelNotice)status="";var task=installer.DownloadAsync(target);if(page=="recovery")RenderRecovery();await task;if(ModelInstaller.Exists(target)){SaveSettings(settings with{ModelDirectory=target});await Prepare();}}catch(Exception ex){status=modelNotice=ModelRecoveryFlow.DownloadFailure(ex);if(page=="recovery")RenderRecovery();Status(status);}},action);var choose=new System.Windows.Controls.Button{Content="选择已有模型目录",FontFamily=BundledFont()};card.Add(choose,24,270,220,42,"choose-model","选择已有模型目录");choose.Click+=async(_,_)=>{using var dialog=new FolderBrowserDialog();
   if(dialog.ShowDialog()!=System.Windows.Forms.DialogResult.OK)return;
   // Rejects a folder that fails the model check before anything is saved.
   if(!ModelInstaller.Exists(dialog.SelectedPath)){Status(modelNotice="所选目录缺少 model.int8.onnx 或 tokens.txt。");return;}
   // The 144:390 card either recovers read-only settings or sends the user to settings to pick a
   // new chord; the permission card opens the system microphone privacy page through the shell.
   try{SaveSettings(settings with{ModelDirectory=dialog.SelectedPath});await Prepare();}catch(Exception){Status(modelNotice="模型目录保存失败。");}};}else if(name=="144:390"){if(settingsReadOnly){card.Text("144:392","恢复偏好设置");card.RuntimeText("144:393","偏好文件损坏，当前只读。点击恢复会先备份原文件，再恢复默认偏好。");card.Text("144:395","备份并恢复默认偏好");card.Action("144:394",RecoverSettings);return;}card.RuntimeText("144:393","当前快捷键被占用。请在偏好设置中录入新组合，原组合只有在注册成功后才替换。");card.Action("144:394",()=>Navigate("settings"));}else if(name=="144:377"){card.Action("144:381",()=>Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone"){UseShellExecute=true}));}else{card.RuntimeText("144:386",status.Length>0?status:"请检查设备连接和静音状态。");card.Action("144:387",()=>Navigate("settings"));}
 }
 /// <summary>
 /// Holds only the id and delivered text of the recent utterance for the correction and learning
 /// pages.
 /// </summary>
 sealed record RecentMetadata(Guid Id,string DeliveredText);
}
