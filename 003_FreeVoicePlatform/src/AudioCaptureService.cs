/*
 * Captures audio from a WASAPI capture endpoint, or from a render endpoint in loopback test mode,
 * downmixes every packet to mono floats and returns the recording as 16 kHz mono samples when
 * stopped. The lifecycle semaphore serializes starting, stopping, recovery and clearing, while
 * audioLock guards the sample buffers and the per-binding state that capture callbacks, the
 * watchdog timer and endpoint notifications all touch. Stops and recoveries that run later on the
 * thread pool carry a binding or session generation number and do nothing once that number no
 * longer matches. Recovery converts the audio captured so far to 16 kHz before reopening, so one
 * recording can span several devices.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.IO;
using System.Runtime.InteropServices;
namespace FreeVoice.Platform;

public sealed partial class AudioCaptureService : IDisposable, IMMNotificationClient
{
    /// <summary>
    /// Kept for the service's lifetime only to receive endpoint notifications; registered in the
    /// constructor and unregistered in Dispose.
    /// </summary>
    private readonly MMDeviceEnumerator notificationEnumerator = new();
    /// <summary>
    /// Allows one holder at a time; every start, stop, recovery and clear awaits it, so these
    /// operations never overlap.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly object audioLock = new();
    /// <summary>
    /// Mono samples at the current format's rate; DrainTo16k moves them into finalized, which holds
    /// only 16 kHz output.
    /// </summary>
    private readonly List<float> samples = [];
    private readonly List<float> finalized = [];
    /// <summary>
    /// Cached device list that WatchSignal chooses from; the notification callbacks remove ids from
    /// it and refresh its default flags.
    /// </summary>
    private IReadOnlyList<AudioDevice> inputDeviceSnapshot = [];
    private volatile WasapiCapture? capture;
    private readonly InputSignalWatchdog signal = new();
    private readonly AudioLevelWindow levelWindow = new();
    private System.Diagnostics.Stopwatch segmentClock = new();
    /// <summary>
    /// Endpoints on which the watchdog found no signal; handed to InputDevicePolicy.Choose, and an
    /// id leaves the set as soon as one of its packets has a nonzero peak.
    /// </summary>
    private readonly HashSet<string> knownSilentIds = new();
    private InputDevicePreference inputPreference = InputDevicePreference.FromSelectedDeviceId(null);
    private string? boundEndpointId;
    private Timer? watchdog;
    private CancellationTokenRegistration cancellation;
    private long segmentSamples;
    /// <summary>
    /// Compared by deferred stop and recovery work so that it is skipped once the binding it
    /// targeted has been replaced.
    /// </summary>
    private long bindingGeneration;
    /// <summary>
    /// Incremented once per StartAsync; a cancellation registered for an earlier session sees a
    /// different value and does nothing.
    /// </summary>
    private long sessionGeneration;
    private float segmentPeak;
    private WaveFormat? format;
    private volatile bool recording, disposed;
    private bool stopping;
    /// <summary>
    /// Set to 1 on the first watchdog fault so the fault is handled once; StartAsync resets it.
    /// </summary>
    private int signalFailure;
    private InputDeviceChoice? activeDeviceChoice;
    public InputDeviceChoice? LastInputRecovery { get; private set; }
    public string? SelectedDeviceId { get => InputPreference.SelectedDeviceId; set => InputPreference = InputDevicePreference.FromSelectedDeviceId(value); }
    public InputDevicePreference InputPreference { get { lock (audioLock) return inputPreference; } set { ArgumentNullException.ThrowIfNull(value); _ = value.SelectedDeviceId; lock (audioLock) inputPreference = value; } }
    /// <summary>
    /// While recording this returns the choice made for the open capture; otherwise it enumerates
    /// devices again and resolves a fresh choice.
    /// </summary>
    public InputDeviceChoice CurrentDeviceChoice { get { lock (audioLock) if (recording && activeDeviceChoice is not null) return activeDeviceChoice; return ResolveChoice(); } }
    public bool LoopbackTestMode { get; set; }
    public bool IsRecording => recording;
    public AudioCaptureFormat? SourceFormat { get; private set; }
    public event Action<AudioPacketMetadata>? PacketObserved;
    public event Action<float>? LevelChanged;
    public event Action<AudioLevelFrame>? LevelFrameChanged;
    public event Action<AudioDevice?>? DeviceChanged;
    public event Action<AudioFailure>? Failure;

    /// <summary>
    /// Each read builds a new enumerator and queries every active endpoint.
    /// </summary>
    public IReadOnlyList<AudioDevice> Devices => EnumerateDevices();
    public AudioCaptureService()
    {
        notificationEnumerator.RegisterEndpointNotificationCallback(this);
    }
    /// <summary>
    /// Lists active endpoints of the current flow and sets IsDefault on the device the selection
    /// policy would pick. Loopback test mode lists render endpoints and leaves the communications
    /// default unset.
    /// </summary>
    public IReadOnlyList<AudioDevice> EnumerateDevices()
    {
        using var enumeration = new MMDeviceEnumerator();
        var flow = LoopbackTestMode ? DataFlow.Render : DataFlow.Capture;
        var systemId = DefaultId(enumeration, flow, Role.Multimedia);
        var communicationsId = LoopbackTestMode ? null : DefaultId(enumeration, flow, Role.Communications);
        var available = enumeration.EnumerateAudioEndPoints(flow, DeviceState.Active).Select(d =>
        {
            // The MMDevice is disposed once its id, name and metadata have been copied into the
            // record.
            using var device = d;
            var id = device.ID;
            return new AudioDevice(id, device.FriendlyName, false)
            {
                IsSystemDefault = id == systemId,
                IsCommunicationsDefault = id == communicationsId,
                InputMetadata = LoopbackTestMode ? null : EndpointInputMetadataReader.Read(device, enumeration)
            };
        }).ToArray();
        InputDevicePreference preference; HashSet<string> silent;
        lock (audioLock) { preference = inputPreference; silent = new(knownSilentIds); }
        // In loopback test mode, automatic selection is replaced by the system default.
        if (LoopbackTestMode && preference.Mode == InputDeviceSelectionMode.Automatic) preference = new(InputDeviceSelectionMode.SystemDefault, null);
        var defaultId = InputDevicePolicy.Choose(preference, available, systemId, communicationsId, silent).Device?.Id;
        return available.Select(d => d with { IsDefault = d.Id == defaultId }).ToArray();
    }
    static string? DefaultId(MMDeviceEnumerator enumeration, DataFlow flow, Role role)
    {
        // Returns null when no default endpoint exists for the role or the lookup throws.
        try { using var endpoint = enumeration.GetDefaultAudioEndpoint(flow, role); return endpoint.ID; }
        catch { return null; }
    }
    private InputDeviceChoice ResolveChoice() => ChooseFromSnapshot(EnumerateDevices());

    /// <summary>
    /// Takes the default ids from the device flags instead of querying the system, so the cached
    /// snapshot can be used as it stands.
    /// </summary>
    private InputDeviceChoice ChooseFromSnapshot(IReadOnlyList<AudioDevice> available)
    {
        InputDevicePreference preference;
        HashSet<string> silent;
        lock (audioLock)
        {
            preference = inputPreference;
            silent = new(knownSilentIds);
        }
        if (LoopbackTestMode && preference.Mode == InputDeviceSelectionMode.Automatic)
            preference = new(InputDeviceSelectionMode.SystemDefault, null);
        return InputDevicePolicy.Choose(preference, available, available.FirstOrDefault(d => d.IsSystemDefault)?.Id, available.FirstOrDefault(d => d.IsCommunicationsDefault)?.Id, silent);
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        await lifecycle.WaitAsync(ct).ConfigureAwait(false);
        bool active = recording;
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (active) throw new InvalidOperationException("Capture already active");
            long session;
            lock (audioLock)
            {
                sessionGeneration++;
                // Buffers and the level window are reset before the capture opens, so no packet
                // from the new capture lands in old audio.
                ClearList(samples); ClearList(finalized); levelWindow.Reset(0, bindingGeneration);
            }
            stopping = false; signalFailure = 0; LastInputRecovery = null;
            OpenCapture(); recording = true;
            // The first check runs after 200 ms, then every 100 ms.
            watchdog = new(_ => WatchSignal(), null, 200, 100);
            lock (audioLock) session = sessionGeneration;
            // Uses Task.Run so the stop, which waits on the semaphore, does not run on the thread
            // that cancels the token. The session number is captured here so a late cancellation
            // cannot stop a later session.
            cancellation = ct.Register(() => _ = Task.Run(() => StopSessionAsync(session)));
        }
        // A call while a capture is active leaves that capture running.
        catch (Exception ex) when (!active)
        {
            CloseCapture(); recording = false;
            // Maps the failure to a code: an access exception or that HResult gives
            // permission-denied, the exact message "Microphone is muted" gives microphone-muted,
            // and anything else gives capture-unavailable. The exception is then rethrown.
            Failure?.Invoke(new AudioFailure(ex is UnauthorizedAccessException || ex.HResult == unchecked((int)0x80070005) ? "permission-denied" : ex.Message == "Microphone is muted" ? "microphone-muted" : "capture-unavailable", ex.Message));
            throw;
        }
        finally
        {
            lifecycle.Release();
        }
    }
    /// <summary>
    /// Drops packets from a capture that is no longer current, which happens when events arrive
    /// after a rebind. The buffer is zeroed afterwards even if reading throws.
    /// </summary>
    private void OnData(object? sender, WaveInEventArgs e)
    {
        if (sender is not WasapiCapture sourceCapture) return;
        try
        {
            if (!recording || sourceCapture != capture || format is null)
                return;
            ReadPacket(sourceCapture, e);
        }
        finally { Array.Clear(e.Buffer); }
    }
    /// <summary>
    /// PacketObserved fires for every packet, empty ones included. Only then is the byte count
    /// checked for whole frames, and a partial frame raises InvalidDataException.
    /// </summary>
    private void ReadPacket(WasapiCapture sourceCapture, WaveInEventArgs e)
    {
        var sourceFormat = sourceCapture.WaveFormat;
        PacketObserved?.Invoke(new AudioPacketMetadata(e.BytesRecorded, e.Buffer.Length, SourceFormat ?? new AudioCaptureFormat(sourceFormat.Encoding.ToString(), null, sourceFormat.BitsPerSample, sourceFormat.Channels, sourceFormat.SampleRate, sourceFormat.BlockAlign)));
        if (e.BytesRecorded == 0) return;
        if (e.BytesRecorded < 0 || e.BytesRecorded > e.Buffer.Length || sourceFormat.BlockAlign <= 0 || e.BytesRecorded % sourceFormat.BlockAlign != 0)
            throw new InvalidDataException("WASAPI packet is not a complete audio frame");
        using var packet = new RawSourceWaveStream(e.Buffer, 0, e.BytesRecorded, sourceFormat);
        var provider = packet.ToSampleProvider();
        // Example: 16-bit stereo with 960 bytes gives 2 bytes per sample, a 480-float buffer and
        // 240 frames. The Max guards formats below 8 bits.
        var bytesPerSample = Math.Max(1, sourceFormat.BitsPerSample / 8);
        var buffer = new float[e.BytesRecorded / bytesPerSample];
        try
        {
            var read = provider.Read(buffer, 0, buffer.Length);
            var channels = sourceFormat.Channels;
            double sum = 0; float peak = 0;
            List<AudioLevelFrame>? levels = null;
            lock (audioLock)
            {
                // Checked again under the lock because a stop or rebind may have happened since
                // OnData checked.
                if (!recording || sourceCapture != capture) return;
                // Each frame is averaged across its channels. Non-finite samples add nothing but
                // still count in the divisor, so the stereo frame (0.4, NaN) becomes 0.2. A
                // trailing partial frame is skipped.
                for (var i = 0; i + channels <= read; i += channels)
                {
                    float value = 0;
                    for (var c = 0; c < channels; c++)
                    {
                        var sample = buffer[i + c];
                        if (!float.IsFinite(sample)) continue;
                        value += sample;
                        peak = Math.Max(peak, Math.Abs(sample));
                    }
                    value /= channels;
                    if (!float.IsFinite(value)) value = 0;
                    samples.Add(value);
                    sum += value * value;
                    var frame = levelWindow.Push(value, sourceFormat.SampleRate, bindingGeneration);
                    if (frame is not null && LevelFrameChanged is not null) (levels ??= []).Add(frame);
                }
                // Counts frames rather than floats; the watchdog reads this together with
                // segmentPeak.
                segmentSamples += read / channels;
                segmentPeak = Math.Max(segmentPeak, peak);
                if (peak > 0 && boundEndpointId is not null) knownSilentIds.Remove(boundEndpointId);
            }
            if (levels is not null)
                foreach (var frame in levels)
                {
                    // Frames are delivered outside the lock; delivery stops as soon as recording
                    // ends, the binding changes or the capture is swapped.
                    lock (audioLock) { if (!recording || bindingGeneration != frame.BindingGeneration || sourceCapture != capture) break; }
                    LevelFrameChanged?.Invoke(frame);
                }
            // RMS over the frames in this packet, clamped to 0–1; a packet whose frames are all
            // 0.5 reports 0.5. The Max avoids dividing by zero when fewer floats than channels
            // were read.
            LevelChanged?.Invoke((float)Math.Clamp(Math.Sqrt(sum / Math.Max(1, read / channels)), 0, 1));
        }
        finally { Array.Clear(buffer); }
    }
    /// <summary>
    /// Runs on the timer thread. On a watchdog fault it marks the bound endpoint as silent, picks a
    /// recovery device from the cached snapshot in automatic mode and reports no-signal. The
    /// finally then stops this binding without discarding the audio, even if a Failure handler
    /// throws.
    /// </summary>
    private void WatchSignal()
    {
        long generation;
        lock (audioLock)
        {
            if (!recording || signalFailure != 0) return;
            // Without a known format, 16000 is passed as the sample rate.
            if (signal.Observe(segmentClock.Elapsed.TotalSeconds, segmentSamples, segmentPeak, format?.SampleRate ?? 16000) != InputSignalWatchdog.Decision.Fault) return;
            signalFailure = 1; generation = bindingGeneration;
            if (!LoopbackTestMode && boundEndpointId is not null) knownSilentIds.Add(boundEndpointId);
        }
        try
        {
            InputDeviceChoice? recovery = null;
            if (InputPreference.Mode == InputDeviceSelectionMode.Automatic && !LoopbackTestMode)
            {
                IReadOnlyList<AudioDevice> snapshot;
                lock (audioLock) snapshot = inputDeviceSnapshot;
                recovery = ChooseFromSnapshot(snapshot);
            }
            LastInputRecovery = recovery;
            Failure?.Invoke(new AudioFailure("no-signal", recovery?.Device is { } next ? $"Microphone has no signal; next attempt uses {next.Name}. Please say the sentence again" : "Microphone has no signal; choose another microphone and say the sentence again") { DiagnosticDetail = activeDeviceChoice?.Reason.ToString(), RecoveryDevice = recovery?.Device });
        }
        finally { _ = StopBindingAsync(generation, false); }
    }
    /// <summary>
    /// Reacts only to stops that carry an exception, from the current capture, while recording and
    /// not stopping. It reports device-lost and then recovers on the thread pool, checking again
    /// because the binding may have changed before the task runs.
    /// </summary>
    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is null) return;
        long generation; WasapiCapture? source;
        lock (audioLock)
        {
            if (!recording || stopping || sender is not WasapiCapture sourceCapture || sourceCapture != capture) return;
            generation = bindingGeneration; source = sourceCapture;
        }
        _ = Task.Run(async () =>
        {
            lock (audioLock) if (!recording || bindingGeneration != generation || capture != source) return;
            try { Failure?.Invoke(new AudioFailure("device-lost", e.Exception.Message) { DiagnosticDetail = e.Exception.ToString() }); }
            finally { await RecoverAsync(generation, source).ConfigureAwait(false); }
        });
    }
    /// <summary>
    /// Captures the binding generation and capture now, so the queued recovery is dropped if
    /// something else rebinds first.
    /// </summary>
    private void RequestRecovery()
    {
        long generation;
        WasapiCapture? source;
        lock (audioLock) { if (!recording) return; generation = bindingGeneration; source = capture; }
        _ = Task.Run(() => RecoverAsync(generation, source));
    }
    /// <summary>
    /// Closes the capture and drains its audio at the old rate before reopening, then tries
    /// OpenCapture three times, 250 ms apart. If every attempt fails, recording ends and
    /// device-unavailable is reported.
    /// </summary>
    private async Task RecoverAsync(long expectedGeneration, WasapiCapture? expectedSource)
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (audioLock) if (!recording || disposed || bindingGeneration != expectedGeneration || capture != expectedSource) return;
            CloseCapture(); DrainTo16k();
            for (var retry = 0; retry < 3; retry++)
            {
                try { OpenCapture(); return; }
                catch { CloseCapture(); await Task.Delay(250).ConfigureAwait(false); }
            }
            recording = false; watchdog?.Dispose(); watchdog = null;
            Failure?.Invoke(new AudioFailure("device-unavailable", "Selected microphone unavailable; choose an active device"));
        }
        finally { lifecycle.Release(); }
    }
    /// <summary>
    /// With a 16 kHz format the pending samples are moved as they are. Otherwise they pass through
    /// the WDL resampler in 4096-float reads, so 4800 samples at 48 kHz become about 1600, and the
    /// format is then recorded as 16 kHz mono.
    /// </summary>
    private void DrainTo16k()
    {
        lock (audioLock)
        {
            if (format is null) return;
            if (format.SampleRate == 16000) { finalized.AddRange(samples); ClearList(samples); return; }
            var input = samples.ToArray(); ClearList(samples);
            var provider = new WdlResamplingSampleProvider(new ArraySamples(input, format.SampleRate), 16000);
            var buffer = new float[4096];
            try { int n; while ((n = provider.Read(buffer, 0, buffer.Length)) > 0) finalized.AddRange(buffer.Take(n)); }
            finally { Array.Clear(input); Array.Clear(buffer); }
            format = WaveFormat.CreateIeeeFloatWaveFormat(16000, 1);
        }
    }
    private void StopCore()
    {
        // stopping is set before CloseCapture so that OnStopped ignores the RecordingStopped
        // raised by StopRecording. Clearing recording makes OnData drop any further packets.
        stopping = true; recording = false; watchdog?.Dispose(); watchdog = null; cancellation.Unregister();
        CloseCapture(); DrainTo16k();
        lock (audioLock) levelWindow.Reset(0, bindingGeneration);
    }
    /// <summary>
    /// Returns a copy; finalized stays filled, so a second call returns the same audio until it is
    /// cleared or the next start.
    /// </summary>
    public async Task<float[]> StopAsync(CancellationToken ct = default)
    {
        await lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try { StopCore(); lock (audioLock) return finalized.ToArray(); }
        finally { lifecycle.Release(); }
    }
    /// <summary>
    /// Skipped when the binding has changed since the request was made; clearAudio also discards
    /// what was captured.
    /// </summary>
    private async Task StopBindingAsync(long expectedGeneration, bool clearAudio)
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (audioLock) if (bindingGeneration != expectedGeneration) return;
            StopCore();
            if (clearAudio) lock (audioLock) { ClearList(samples); ClearList(finalized); }
        }
        finally { lifecycle.Release(); }
    }
    /// <summary>
    /// A cancelled session discards its audio instead of keeping it for StopAsync.
    /// </summary>
    private async Task StopSessionAsync(long expectedSession)
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (audioLock) if (sessionGeneration != expectedSession) return;
            StopCore();
            lock (audioLock) { ClearList(samples); ClearList(finalized); }
        }
        finally { lifecycle.Release(); }
    }
    public async Task ClearCapturedAudioAsync(CancellationToken ct = default)
    {
        await lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Refused while recording, because packets would refill the buffers.
            if (recording) throw new InvalidOperationException("Cannot clear an active capture");
            lock (audioLock) { ClearList(samples); ClearList(finalized); levelWindow.Reset(0, bindingGeneration); }
        }
        finally { lifecycle.Release(); }
    }
    /// <summary>
    /// Overwrites the stored samples before resetting the count, so the audio does not remain in
    /// the list's backing array.
    /// </summary>
    private static void ClearList(List<float> values) { CollectionsMarshal.AsSpan(values).Clear(); values.Clear(); }
    private void CloseCapture()
    {
        // The field is cleared first, so callbacks still arriving from the old capture fail the
        // identity checks.
        var old = capture; capture = null; lock (audioLock) levelWindow.Reset(0, bindingGeneration);
        if (old is not null)
        {
            // Handlers are removed before StopRecording, and the capture is disposed even if
            // stopping throws.
            old.DataAvailable -= OnData; old.RecordingStopped -= OnStopped;
            try { old.StopRecording(); } finally { old.Dispose(); }
        }
        lock (audioLock) { boundEndpointId = null; activeDeviceChoice = null; }
    }
    public void Dispose()
    {
        // disposed is set first so that StartAsync and a pending RecoverAsync give up. The stop
        // result is zeroed because it is an unreturned copy of the audio.
        if (disposed) return;
        disposed = true;
        Array.Clear(StopAsync().GetAwaiter().GetResult());
        ClearCapturedAudioAsync().GetAwaiter().GetResult();
        notificationEnumerator.UnregisterEndpointNotificationCallback(this);
        notificationEnumerator.Dispose();
    }
    /// <summary>
    /// Feeds a plain array to the resampler; Read returns 0 once the array is used up, which ends
    /// the DrainTo16k loop.
    /// </summary>
    private sealed class ArraySamples : ISampleProvider
    {
        private readonly float[] values; private int position;
        public ArraySamples(float[] values, int rate) { this.values = values; WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(rate, 1); }
        public WaveFormat WaveFormat { get; }
        public int Read(float[] buffer, int offset, int count)
        {
            var copy = Math.Min(count, values.Length - position);
            Array.Copy(values, position, buffer, offset, copy);
            position += copy; return copy;
        }
    }
    public void OnDeviceStateChanged(string id, DeviceState state)
    { bool binding; lock (audioLock) { binding = recording && id == boundEndpointId && state != DeviceState.Active; if (state != DeviceState.Active) inputDeviceSnapshot = inputDeviceSnapshot.Where(d => d.Id != id).ToArray(); } if (binding) RequestRecovery(); DeviceChanged?.Invoke(null); }
    public void OnDeviceAdded(string id) => DeviceChanged?.Invoke(null);
    public void OnDeviceRemoved(string id)
    { bool binding; lock (audioLock) { binding = recording && id == boundEndpointId; inputDeviceSnapshot = inputDeviceSnapshot.Where(d => d.Id != id).ToArray(); } if (binding) RequestRecovery(); DeviceChanged?.Invoke(null); }
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, string id)
    {
        // Only notifications for the flow in use update the default flags in the snapshot.
        if (flow == (LoopbackTestMode ? DataFlow.Render : DataFlow.Capture)) lock (audioLock) { if (role == Role.Multimedia) inputDeviceSnapshot = inputDeviceSnapshot.Select(d => d with { IsSystemDefault = d.Id == id }).ToArray(); if (role == Role.Communications) inputDeviceSnapshot = inputDeviceSnapshot.Select(d => d with { IsCommunicationsDefault = d.Id == id }).ToArray(); }
        bool relevant = role is Role.Multimedia or Role.Communications && InputDevicePolicy.FollowsDefaultRole(InputPreference, role == Role.Communications);
        // Rebinds only when the preference follows the role that changed; in loopback test mode
        // only the multimedia role counts.
        if (recording && relevant && flow == (LoopbackTestMode ? DataFlow.Render : DataFlow.Capture) && (!LoopbackTestMode || role == Role.Multimedia)) RequestRecovery();
        DeviceChanged?.Invoke(null);
    }
    /// <summary>
    /// Property changes only notify listeners and never affect the active capture.
    /// </summary>
    public void OnPropertyValueChanged(string id, PropertyKey key) => DeviceChanged?.Invoke(null);
}
