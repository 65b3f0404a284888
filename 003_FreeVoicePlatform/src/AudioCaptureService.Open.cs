using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace FreeVoice.Platform;

public sealed partial class AudioCaptureService
{
    /// <summary>
    /// Binds one device. Once the capture is stored in the field, a failure further on is undone by
    /// CloseCapture, which StartAsync and RecoverAsync call on every failed open.
    /// </summary>
    private void OpenCapture()
    {
        var snapshot = EnumerateDevices();
        // WatchSignal chooses a recovery device from this list without touching COM.
        lock (audioLock) inputDeviceSnapshot = snapshot;
        var choice = ChooseFromSnapshot(snapshot);
        var chosen = choice.Device ?? throw new InvalidOperationException(choice.Reason == InputDeviceChoiceReason.ExplicitMissing ? "Selected microphone unavailable" : "No microphone available");
        // StartAsync reports this exact message as microphone-muted.
        if (chosen.InputMetadata?.IsMuted == true) throw new InvalidOperationException("Microphone is muted");
        MMDevice device;
        using (var enumeration = new MMDeviceEnumerator()) device = enumeration.GetDevice(chosen.Id);
        WasapiCapture next = LoopbackTestMode ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
        var wave = next.WaveFormat;
        next.DataAvailable += OnData; next.RecordingStopped += OnStopped;
        lock (audioLock)
        {
            capture = next; format = wave; boundEndpointId = chosen.Id; activeDeviceChoice = choice;
            SourceFormat = new AudioCaptureFormat(wave.Encoding.ToString(), (wave as WaveFormatExtensible)?.SubFormat.ToString(), wave.BitsPerSample, wave.Channels, wave.SampleRate, wave.BlockAlign);
            // A new generation makes callbacks, level frames and recoveries of the previous binding
            // fail their generation checks.
            bindingGeneration++;
            segmentSamples = 0; segmentPeak = 0; segmentClock.Restart(); signal.Rearm();
            levelWindow.Reset(wave.SampleRate, bindingGeneration);
        }
        next.StartRecording();
        DeviceChanged?.Invoke(chosen);
    }
}
