using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace FreeVoice.Windows;

/// <summary>
/// Plays a calibration take or a saved template on the default output device. One sound at a
/// time: a new one stops the previous. The copy of the samples is zeroed when playback ends.
/// </summary>
public sealed class LocalAudioPlayer : IDisposable
{
    WasapiOut? output;
    WaveStream? stream;
    byte[]? copy;
    public event Action<object?>? Evidence;

    public void Play(float[] samples16k)
    {
        var bytes = new byte[samples16k.Length * sizeof(float)];
        Buffer.BlockCopy(samples16k, 0, bytes, 0, bytes.Length);
        Start(new RawSourceWaveStream(bytes, 0, bytes.Length, WaveFormat.CreateIeeeFloatWaveFormat(16000, 1)), bytes, "samples");
    }

    public void PlayFile(string wavPath) => Start(new WaveFileReader(wavPath), null, Path.GetFileName(wavPath));

    void Start(WaveStream source, byte[]? bytes, string name)
    {
        Stop();
        var device = new WasapiOut(AudioClientShareMode.Shared, 100);
        try { device.Init(source); }
        catch { device.Dispose(); source.Dispose(); if (bytes is not null) Array.Clear(bytes); throw; }
        (output, stream, copy) = (device, source, bytes);
        // Raised on the UI thread that started playback; a stop of an older device is ignored.
        device.PlaybackStopped += (_, e) =>
        {
            Evidence?.Invoke(new { Kind = "playback-stopped", Source = name, Error = e.Exception?.Message });
            if (ReferenceEquals(output, device)) Stop();
        };
        device.Play();
        Evidence?.Invoke(new { Kind = "playback-started", Source = name, Seconds = source.TotalTime.TotalSeconds, Rate = source.WaveFormat.SampleRate });
    }

    public void Stop()
    {
        var (device, source, bytes) = (output, stream, copy);
        (output, stream, copy) = (null, null, null);
        device?.Stop(); device?.Dispose(); source?.Dispose();
        if (bytes is not null) Array.Clear(bytes);
    }

    public void Dispose() => Stop();
}
