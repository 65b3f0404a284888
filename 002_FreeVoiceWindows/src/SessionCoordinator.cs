using FreeVoice.Engine;
using FreeVoice.Platform;

namespace FreeVoice.Windows;

/// <summary>
/// One capture at a time: record, then for Input recognise with the glossary, deliver into the
/// window that had focus at the start and keep the utterance for learning. Changed, Captured,
/// ClearObserver, ObserveCorrection and Completed go through post to the UI thread. Transition,
/// Evidence, Delivered and CaptureLearningAnchor run in line, so the capsule is hidden and the
/// caret recorded before the text goes in.
/// </summary>
public sealed class SessionCoordinator
{
    const string MissingModel = "尚未安装本地识别模型，请下载或选择已有模型目录。";
    const string NotReady = "识别尚未准备完成，请检查准备状态。";
    readonly IAudioCaptureGateway audio;
    readonly TextInsertionService insertion;
    readonly RecentUtteranceStore recent;
    readonly Func<AppSettings> settings;
    readonly Func<GlossaryEntry[]> glossary;
    readonly Action<Action> post;
    readonly object sync = new();
    CancellationTokenSource capture = new();
    TaskCompletionSource<bool> stop = new();
    Task work = Task.CompletedTask;
    AudioFailure? lastFailure, abortCause;
    string? abortMessage;
    // The phase a capture returns to, with the preparation error it carries: Ready, or Recovery
    // with the model's code. Until preparation ends the session waits in Recovery without one.
    InputPhase idle = InputPhase.Recovery;
    string? idleError, idleCode;

    public SessionCoordinator(IAudioCaptureGateway audio, TextInsertionService insertion, RecentUtteranceStore recent, Func<AppSettings> settings, Func<GlossaryEntry[]> glossary, Action<Action> post)
    {
        (this.audio, this.insertion, this.recent, this.settings, this.glossary, this.post) = (audio, insertion, recent, settings, glossary, post);
        audio.Failure += AudioFailed;
    }

    public event Action<string>? Transition;
    public event Action<object?>? Evidence;
    public event Action? Changed, Delivered, ClearObserver;
    public event Action<SessionResult>? Completed;
    public event Action<float[]>? Captured;
    public event Action<InputTarget, string, Guid>? ObserveCorrection;
    public event Func<InputTarget, string, CancellationToken, Task>? CaptureLearningAnchor;

    public InputPhase Phase { get; private set; } = InputPhase.Recovery;
    public bool Busy => Phase is not (InputPhase.Ready or InputPhase.Recovery);
    public bool RecognitionInFlight { get; private set; }
    public string? Error { get; private set; }
    public string? FailureCode { get; private set; }
    public string? AudioFailureMessage { get; private set; }
    public RecognitionEngine? Engine { get; private set; }

    /// <summary>
    /// Replaces any earlier engine. An engine that prepared on the fallback still counts as ready;
    /// only a model that neither path can load puts the session into Recovery.
    /// </summary>
    public async Task PrepareAsync(string modelDirectory, string profilePath)
    {
        ReleaseEngine();
        var engine = new RecognitionEngine(modelDirectory, profilePath);
        try
        {
            // Preparation loads the model synchronously, so it is kept off the UI thread.
            await Task.Run(() => engine.PrepareAsync());
            Engine = engine;
            Evidence?.Invoke(new { Kind = "prepared", engine.IsFallback, engine.FallbackReason });
            Idle(InputPhase.Ready, null, null);
        }
        catch (Exception e)
        {
            engine.Dispose();
            Evidence?.Invoke(new { Kind = "prepare-failed", Error = e.GetType().Name, e.Message });
            Idle(InputPhase.Recovery, e is FileNotFoundException ? MissingModel : "本地模型无法加载，请重新下载或选择已有模型目录。", e is FileNotFoundException ? "model-missing" : "model-invalid");
        }
    }

    public void ModelMissing() { ReleaseEngine(); Idle(InputPhase.Recovery, MissingModel, "model-missing"); }

    /// <summary>
    /// Only Ready starts a capture; a microphone test may also start in Recovery. A refused start
    /// keeps its phase with Error set. The returned task ends once recording runs or the start
    /// has failed, so the caller can read Phase and Error.
    /// </summary>
    public Task StartAsync(CapturePurpose purpose)
    {
        lock (sync)
        {
            if (Busy) return Task.CompletedTask;
            if (Phase != InputPhase.Ready && !(purpose == CapturePurpose.MicrophoneTest && Phase == InputPhase.Recovery))
            {
                Error ??= NotReady;
                post(() => Changed?.Invoke());
                return Task.CompletedTask;
            }
        }
        var target = purpose == CapturePurpose.Input ? insertion.Capture() : null;
        if (target?.IsSensitive == true)
        {
            Error = "已停止：当前为密码或系统认证界面。";
            post(() => Changed?.Invoke());
            return Task.CompletedTask;
        }
        CancellationToken token;
        lock (sync)
        {
            if (Busy) return Task.CompletedTask;
            // The previous capture's token also ended the correction observer it anchored.
            capture.Cancel();
            capture = new();
            token = capture.Token;
            stop = new(TaskCreationOptions.RunContinuationsAsynchronously);
            lastFailure = abortCause = null; abortMessage = null;
            Error = null; FailureCode = idleCode; AudioFailureMessage = null;
        }
        post(() => ClearObserver?.Invoke());
        Set(InputPhase.Starting);
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The capture runs off the UI thread, so Delivered's synchronous hide queues behind the
        // Changed already posted for Delivering instead of being undone by it before delivery.
        work = Task.Run(() => RunAsync(purpose, target, token, started));
        return started.Task;
    }

    /// <summary>
    /// A stop while the microphone is still opening is kept and applied as soon as it records.
    /// The returned task ends when the whole capture, with recognition and delivery, is done.
    /// </summary>
    public Task StopAsync()
    {
        lock (sync)
        {
            if (Phase is InputPhase.Starting or InputPhase.Recording) stop.TrySetResult(true);
            return work;
        }
    }

    /// <summary>
    /// Goes through Canceling back to the idle phase with message as Error. Nothing captured so
    /// far is kept.
    /// </summary>
    public void Cancel(string? message = null) => Abort(message, null);

    /// <summary>
    /// Waits for the capture in flight to end before the engine and the audio are released.
    /// </summary>
    public async Task ShutdownAsync()
    {
        Cancel();
        await work;
        capture.Cancel();
        audio.Failure -= AudioFailed;
        ReleaseEngine();
        audio.Dispose();
    }

    async Task RunAsync(CapturePurpose purpose, InputTarget? target, CancellationToken token, TaskCompletionSource started)
    {
        float[] samples = [];
        bool recording = false;
        try
        {
            audio.SelectedDeviceId = settings().DeviceId;
            await audio.StartAsync(token);
            recording = true;
            Advance(InputPhase.Recording);
            started.TrySetResult();
            if (!await stop.Task) throw new OperationCanceledException(token);
            samples = await audio.StopAsync();
            recording = false;
            if (purpose != CapturePurpose.Input)
            {
                // A test or calibration take goes to the window as it is; nothing is recognised.
                var taken = samples; samples = [];
                Rest(null, null, null);
                post(() => Captured?.Invoke(taken));
                return;
            }
            if (samples.Length == 0) { var silent = AudioErrors.Message("no-samples"); Rest(silent, "no-samples", silent); return; }
            await RecognizeAndDeliverAsync(samples, target!, token);
        }
        catch (Exception e)
        {
            if (recording) try { Array.Clear(await audio.StopAsync()); } catch (Exception) { }
            try { await audio.ClearCapturedAudioAsync(); } catch (Exception) { }
            if (Phase == InputPhase.Canceling)
                Rest(abortMessage, abortCause?.Code, abortCause is null ? null : abortMessage);
            else if (Phase == InputPhase.Starting)
            {
                // The gateway reports why the microphone did not open before StartAsync throws.
                var failure = lastFailure ?? new AudioFailure("capture-unavailable", e.Message);
                var message = AudioErrors.Message(failure);
                Evidence?.Invoke(new { Kind = "capture-start-failed", failure.Code, Error = e.GetType().Name });
                Rest(message, failure.Code, message);
            }
            else if (Phase == InputPhase.Recognizing)
            {
                Evidence?.Invoke(new { Kind = "recognition-failed", Error = e.GetType().Name, e.Message });
                lock (sync) { idle = InputPhase.Recovery; idleError = "本地识别失败，请检查模型后重试。"; idleCode = "recognition-failed"; }
                Rest(null, null, null);
            }
            else Rest("本次输入未完成，识别内容未能送出；请重新说一遍。", null, null);
        }
        finally
        {
            Array.Clear(samples);
            started.TrySetResult();
        }
    }

    async Task RecognizeAndDeliverAsync(float[] samples, InputTarget target, CancellationToken token)
    {
        Advance(InputPhase.Recognizing);
        // Hotwords are the enabled entries; the personal ones, learned from corrections, are also
        // matched by sound.
        var entries = glossary().Where(e => e.Enabled).ToArray();
        RecognitionResult recognition;
        RecognitionInFlight = true;
        try { recognition = await Engine!.RecognizeAsync(samples, 16000, [.. entries.Select(e => e.Canonical)], [.. entries.Where(e => e.Category == "personal").Select(e => e.Canonical)], token); }
        finally { RecognitionInFlight = false; }
        var text = LocalTextCorrection.Apply(recognition.Text, entries);
        Evidence?.Invoke(new { Kind = "recognized", recognition.UsedFallback, recognition.FallbackReason, Samples = samples.Length, Characters = text.Length });
        if (string.IsNullOrWhiteSpace(text))
        {
            Rest(null, null, null);
            post(() => Completed?.Invoke(new(text, recognition, null, null)));
            return;
        }
        Advance(InputPhase.Delivering);
        Delivered?.Invoke();
        if (CaptureLearningAnchor is { } anchor) await anchor(target, text, token);
        var delivery = await insertion.DeliverAsync(target, text, token);
        Evidence?.Invoke(new { Kind = "delivered", delivery.Delivered, delivery.Copied, delivery.Reason });
        var id = recent.Record(samples, text, recognition.Text);
        Rest(null, null, null);
        post(() => ObserveCorrection?.Invoke(target, text, id));
        post(() => Completed?.Invoke(new(text, recognition, delivery, id)));
    }

    /// <summary>
    /// A failure while recording ends the capture like a cancel, with the failure's message. A lost
    /// device is not final: the gateway reopens one and reports again only if that fails.
    /// </summary>
    void AudioFailed(AudioFailure failure)
    {
        lock (sync) lastFailure = failure;
        if (Phase == InputPhase.Recording && failure.Code != "device-lost") Abort(AudioErrors.Message(failure), failure);
    }

    void Abort(string? message, AudioFailure? cause)
    {
        CancellationTokenSource current;
        lock (sync)
        {
            if (Phase is InputPhase.Ready or InputPhase.Recovery or InputPhase.Canceling) return;
            abortMessage = message; abortCause = cause;
            Set(InputPhase.Canceling);
            current = capture;
            stop.TrySetResult(false);
        }
        current.Cancel();
    }

    /// <summary>
    /// Moves on unless a cancel got there first.
    /// </summary>
    void Advance(InputPhase next)
    {
        lock (sync)
        {
            if (Phase == InputPhase.Canceling) throw new OperationCanceledException();
            Set(next);
        }
    }

    void Set(InputPhase next)
    {
        string transition;
        lock (sync) { transition = $"{Phase}->{next}"; Phase = next; }
        Transition?.Invoke(transition);
        post(() => Changed?.Invoke());
    }

    /// <summary>
    /// Back to the idle phase. Without an error of its own the idle phase's preparation error shows.
    /// </summary>
    void Rest(string? error, string? code, string? audioMessage)
    {
        lock (sync) { Error = error ?? idleError; FailureCode = code ?? idleCode; AudioFailureMessage = audioMessage; }
        Set(idle);
    }

    void Idle(InputPhase phase, string? error, string? code)
    {
        lock (sync) { idle = phase; idleError = error; idleCode = code; if (Busy) return; }
        Rest(null, null, null);
    }

    void ReleaseEngine() { var old = Engine; Engine = null; old?.Dispose(); }
}
