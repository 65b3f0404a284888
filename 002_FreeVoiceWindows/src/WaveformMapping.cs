/*
 * Turns microphone RMS readings into bar heights for a waveform. AdaptiveLevelMapper tracks a
 * noise floor and a speech peak in dB to map each reading into 0 to 1. WaveformLevelSink guards
 * one mapper and its latest value with a lock, so pushes and reads can come from different
 * threads. WaveformEnvelope smooths a target level over time and samples a half-second history to
 * fill each bar.
 */
namespace FreeVoice.Windows;

public sealed class AdaptiveLevelMapper
{
    private double? floor, peak;
    public double? NoiseFloorDb => floor;
    public double? SpeechPeakDb => peak;
    public void Reset() { floor = null; peak = null; }
    public double Map(double rms, double dt)
    {
        // Zero, negative or non-finite RMS counts as -120 dB; for example, rms 0.01 gives -40 dB.
        var db = rms <= 0 || !double.IsFinite(rms) ? -120 : Math.Max(20*Math.Log10(rms), -120);
        var baseline = floor ?? Math.Clamp(db, -70, -30);
        // The floor follows quickly (0.5 s) when the level is near or below it, and slowly (8 s)
        // when it is more than 4 dB above, so speech barely lifts it. It stays within -70 to -30
        // dB.
        var tau = db < baseline + 4 ? 0.5 : 8;
        baseline = Math.Clamp(baseline + (db-baseline) * Math.Min(1, Math.Max(dt,0) / tau), -70, -30);
        floor = baseline;
        var top = peak ?? baseline + 12;
        // The peak rises toward louder readings within about 0.12 s and otherwise decays 3 dB per
        // second. It never falls below the current reading or below the floor plus 12 dB.
        top = db > top ? top + (db-top) * Math.Min(1, dt/.12) : top - 3*dt;
        top = Math.Max(top, Math.Max(db, baseline + 12));
        peak = top;
        // The window runs from max(floor+5, peak-16) to peak+3, and the result is clamped and
        // raised to the power 0.6. For example, with an updated floor of -60, a peak of -30 and db
        // -35, the low edge is -46 and the span is 19, giving (11/19)^0.6 ≈ 0.72.
        return Math.Pow(Math.Clamp((db - Math.Max(baseline + 5, top - 16)) / (top + 3 - Math.Max(baseline + 5, top - 16)), 0, 1), .6);
    }
}

public sealed class WaveformLevelSink
{
    private readonly object sync = new();
    private readonly AdaptiveLevelMapper mapper = new();
    private double latest;
    public void Reset() { lock (sync) { mapper.Reset(); latest = 0; } }
    public void PushRms(double rms, double frameDuration) { lock (sync) latest = mapper.Map(rms, frameDuration); }
    public double Take() { lock (sync) return latest; }
    public (double? Floor, double? Peak) References() { lock(sync) return (mapper.NoiseFloorDb, mapper.SpeechPeakDb); }
}

public sealed class WaveformEnvelope(int count)
{
    public bool ReduceMotion { get; set; }
    public const double HistorySeconds = 0.5;
    private int barCount = count;
    private readonly double[] levels = new double[count];
    private readonly List<(double Time,double Value)> history = [new(0,0)];
    private double smooth, envelope, activity, time, silentSeconds;
    private bool previousReduceMotion;
    public void Reset() { smooth=envelope=activity=time=silentSeconds=0; Array.Clear(levels); history.Clear(); history.Add((0,0)); }
    public double[] Update(double target, double dt)
    {
        // Non-positive or non-finite steps leave the bars unchanged.
        if (!double.IsFinite(dt) || dt <= 0) return levels;
        if (!double.IsFinite(target)) target = 0;
        // Toggling ReduceMotion replaces the history with a flat line at the current envelope, so
        // the bars don't jump between modes.
        if (previousReduceMotion != ReduceMotion)
        {
            history.Clear(); history.Add((time-HistorySeconds, envelope)); history.Add((time, envelope));
            previousReduceMotion = ReduceMotion;
        }
        silentSeconds = target == 0 ? silentSeconds + dt : 0;
        smooth += (1-Math.Exp(-dt*30))*(Math.Clamp(target,0,1)-smooth);
        var tau = smooth > envelope ? .04 : .08;
        envelope += (1-Math.Exp(-dt/tau))*(smooth-envelope);
        var activityTarget = Math.Min(Math.Clamp(target,0,1)/.4, 1);
        var activityTau = activityTarget > activity ? .025 : .055;
        activity += (1-Math.Exp(-dt/activityTau))*(activityTarget-activity);
        time += dt;
        // After 0.18 s of exactly zero target, everything drops to rest. A single step over 0.2 s
        // also discards the stale history.
        if (silentSeconds >= .18) { smooth=envelope=activity=0; history.Clear(); }
        if (dt > .2) history.Clear();
        history.Add((time, envelope));
        while (history.Count > 2 && history[1].Time < time-HistorySeconds-.1) history.RemoveAt(0);
        // Bar i samples (barCount-1-i) steps back across the 0.5 s window, so the rightmost bar is
        // newest; for example, 6 bars sample every 0.1 s. Each bar is scaled by activity, which
        // reaches 1 at a target of 0.4.
        for (var i = 0; i < barCount; i++) levels[i] = (ReduceMotion ? envelope : Sample(time-(barCount - 1 - i) * HistorySeconds/Math.Max(1,barCount-1)))*activity;
        return levels;
    }
    /// <summary>
    /// Interpolates linearly between history points. Times before the oldest point give 0, and
    /// times after the newest give its value.
    /// </summary>
    private double Sample(double wanted)
    {
        if (history.Count == 0 || wanted < history[0].Time) return 0;
        for (var i = 1; i < history.Count; i++)
        {
            var left = history[i - 1];
            var right = history[i];
            if (wanted <= right.Time) return left.Value + (wanted-left.Time)/(right.Time-left.Time)*(right.Value-left.Value);
        }
        return history[^1].Value;
    }
}
