/*
 * Defines a stored pronunciation sample and a profile that holds a set of them. Each record has a
 * computed IsValid check that is left out of JSON.
 */
using System.Text.Json.Serialization;

namespace FreeVoice.Engine;

public sealed record PronunciationExample {
    public Guid Id { get; init; }
    public required string Canonical { get; init; }
    public required float[][] Features { get; init; }
    public bool Enabled { get; init; } = true;
    public string? AudioFile { get; init; }
    public double? Duration { get; init; }
    public string? Source { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public string? HeardForm { get; init; }

    /// <summary>
    /// An example is valid when its word passes Supported, and it has 8 to 160 feature rows of 13
    /// finite values. Each row must have a sum of squares within 0.01 of 1. Duration must be null
    /// or strictly between 0 and 30, and AudioFile must be null or equal to the Id in D format plus
    /// ".wav", ignoring case.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Supported(Canonical) &&
        Features is { Length: >= 8 and <= 160 } &&
        Features.All(static row => row is { Length: 13 } && row.All(float.IsFinite) && Math.Abs(row.Sum(static v => v * v) - 1f) < .01) &&
        Duration is null or > 0d and < 30d &&
        (AudioFile is null || AudioFile.Equals($"{Id:D}.wav", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// A word must be 3 to 48 ASCII letters: "cat" passes, while "ok" and "naïve" fail.
    /// </summary>
    public static bool Supported(string word) => word is { Length: >= 3 and <= 48 } && word.All(char.IsAsciiLetter);
}
public sealed record PronunciationProfile {
    public const int MaximumExamples = 64;
    public const int MaximumPerWord = 5;
    public int Version { get; init; } = 2;
    public PronunciationExample[] Examples { get; init; } = [];

    /// <summary>
    /// A profile is valid with version 1 or 2, at most 64 examples, each one valid, and no repeated
    /// Id.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => Version is 1 or 2 && Examples is not null && Examples.Length <= MaximumExamples && Examples.All(static e => e is not null && e.IsValid) && Examples.Select(static e => e.Id).Distinct().Count() == Examples.Length;
}
