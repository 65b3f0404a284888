namespace FreeVoice.Engine;

/// <summary>
/// The transcript produced for one utterance, with enough timing and provenance
/// information to diagnose quality problems without re-running the engine.
/// </summary>
/// <param name="Text">The text actually used for injection (after fallback decisions).</param>
/// <param name="GreedyText">The plain greedy-search hypothesis, for comparison.</param>
/// <param name="GainedHotwords">
/// Words that appear in <paramref name="Text"/> but not in <paramref name="GreedyText"/> —
/// the hotword boost drew them in.
/// </param>
/// <param name="CalibratedWords">
/// Words rewritten by hotword-pronunciation calibration — greedy search heard the trusted
/// form and the token class was rewritten to the canonical term's own pronunciation.
/// </param>
public sealed record RecognitionResult(
    string Text,
    string GreedyText,
    IReadOnlyList<string> GainedHotwords,
    IReadOnlyList<string> CalibratedWords,
    double FeatureMs,
    double ModelMs,
    double SearchMs,
    bool UsedFallback)
{
    /// <summary>
    /// The final text shown to callers; defaults to <see cref="Text"/>.
    /// </summary>
    public string FinalText { get; init; } = Text;

    /// <summary>
    /// Wall-clock milliseconds spent locating and rewriting calibration targets —
    /// reported separately from the speech phases so utterances that never said
    /// anything hotword-shaped still show an honest number (0).
    /// </summary>
    public double CalibrationMs { get; init; }

    /// <summary>
    /// Set when the transcript was rejected (or an upstream request failed) and the
    /// engine degraded.
    /// </summary>
    public string? FallbackReason { get; init; }
}

/// <summary>
/// One captured pronunciation of a hotword's own spelling, ready to be stored as a
/// calibration target: the log-mel features, the raw PCM it was extracted from
/// (kept so retraining can re-derive features without re-recording), and what the
/// model heard that time.
/// </summary>
public sealed record LocatedPronunciation(
    float[][] Features,
    float[] Clip,
    string HeardForm);
