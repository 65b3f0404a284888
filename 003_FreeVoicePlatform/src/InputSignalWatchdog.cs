/*
 * Decides once per arm whether capture yields signal. A positive peak makes it Healthy. It becomes
 * Fault after 2 s with no samples, or after 1.5 s of zero-peak audio once the samples reach 1.2 s,
 * for example 19,200 at 16 kHz. The result then holds until Rearm.
 */
namespace FreeVoice.Platform;

public sealed class InputSignalWatchdog
{
    public enum Decision { Waiting, Healthy, Fault }
    public const double NoSignalAfter = 1.5;
    public const double ZeroAudioRequired = 1.2;
    public const double NoSamplesAfter = 2;
    public Decision State { get; private set; } = Decision.Waiting;
    public void Rearm() => State = Decision.Waiting;

    public Decision Observe(double elapsed, long samples, float peak, double sampleRate = 16_000)
    {
        if (State != Decision.Waiting) return State;
        if (peak > 0) State = Decision.Healthy;
        else if (samples == 0) { if (elapsed >= NoSamplesAfter) State = Decision.Fault; }
        else if (elapsed >= NoSignalAfter && samples / sampleRate >= ZeroAudioRequired) State = Decision.Fault;
        return State;
    }
}
