using FreeVoice.Platform;

namespace FreeVoice.Windows;

/// <summary>
/// The session's view of the microphone, so it can be driven without WASAPI. StopAsync returns
/// the captured audio as 16 kHz mono samples.
/// </summary>
public interface IAudioCaptureGateway : IDisposable
{
    string? SelectedDeviceId { get; set; }
    IReadOnlyList<AudioDevice> Devices { get; }
    event Action<AudioFailure>? Failure;
    Task StartAsync(CancellationToken ct = default);
    Task<float[]> StopAsync(CancellationToken ct = default);
    Task ClearCapturedAudioAsync(CancellationToken ct = default);
}
