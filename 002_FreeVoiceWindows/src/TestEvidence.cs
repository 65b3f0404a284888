using System.Text.Json;
using System.Text.Json.Serialization;

namespace FreeVoice.Windows;

/// <summary>
/// Test-mode record of what the session, audio and windows did. Add is called from audio and
/// timer threads as well as the UI thread, so the list is locked.
/// </summary>
public sealed class TestEvidence
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    readonly List<object?> records = [];
    public void Add(object? record) { lock (records) records.Add(new { At = DateTimeOffset.UtcNow, Record = record }); }
    /// <summary>
    /// Writes every record so far; a later save overwrites the file with the longer list.
    /// </summary>
    public void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        object?[] snapshot;
        lock (records) snapshot = [.. records];
        File.WriteAllText(Path.Combine(directory, "test-evidence.json"), JsonSerializer.Serialize(snapshot, Json));
    }
}
