namespace FreeVoice.Engine;

/// <summary>In-memory undo record returned by exactly one calibration mutation.</summary>
public sealed record CalibrationTransaction(
    PronunciationProfile Before,
    Guid[] AddedIds,
    IReadOnlyDictionary<string, byte[]> RemovedAudio)
{
    /// <summary>
    /// SHA-256 of the profile as saved by the mutation; Revert compares it with the current file.
    /// </summary>
    public string? AfterFingerprint { get; init; }
}
