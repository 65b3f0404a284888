namespace FreeVoice.Platform;

/// <summary>
/// A reference type, so a queued frame can be re-checked against the binding generation before it
/// is raised.
/// </summary>
public sealed record AudioLevelFrame(float Rms, double DurationSeconds, int SampleCount, int SampleRate, long BindingGeneration);

/// <summary>
/// Gathers mono values into windows of about 1/30 s, the capsule's animation rate, so each posted
/// frame carries one animation step. Callers hold the capture's audio lock.
/// </summary>
sealed class AudioLevelWindow
{
    internal const double WindowSeconds = 1 / 30.0;
    int sampleRate, count;
    long generation;
    double sum;

    public void Reset(int sampleRate, long bindingGeneration) { this.sampleRate = sampleRate; generation = bindingGeneration; count = 0; sum = 0; }

    /// <summary>
    /// Null until a window fills. A new rate or binding generation discards the partial window, so
    /// one frame never mixes two devices.
    /// </summary>
    public AudioLevelFrame? Push(float value, int sampleRate, long bindingGeneration)
    {
        if (sampleRate != this.sampleRate || bindingGeneration != generation) Reset(sampleRate, bindingGeneration);
        sum += (double)value * value; count++;
        if (count < Math.Max(1, (int)Math.Round(sampleRate * WindowSeconds))) return null;
        var frame = new AudioLevelFrame((float)Math.Clamp(Math.Sqrt(sum / count), 0, 1), (double)count / sampleRate, count, sampleRate, bindingGeneration);
        count = 0; sum = 0;
        return frame;
    }
}
