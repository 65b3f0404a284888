/*
 * Tests for the glossary and pronunciation stores, alias correction and the recent-utterance
 * store. Each store test writes to its own temporary directory, which is deleted on Dispose. The
 * checks cover built-in ids and user overrides, personal-word merging, and corrupt or oversized
 * files that are refused without being rewritten. They also cover alias priority, template limits,
 * undo transactions that carry audio, and the utterance store's TTL, replacement and clearing.
 */
using System.Text;
using System.Text.Json;

namespace FreeVoice.Engine.Tests;

public sealed class GlossaryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets a fresh, empty directory.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("fv-glossary-").FullName;
    public void Dispose() => Directory.Delete(dir, true);
    GlossaryStore Store() => new(Path.Combine(dir, "glossary.json"));

    [Fact]
    public void BuiltInsHaveFixedIdsAndTheirAliasesCorrect()
    {
        GlossaryEntry[] entries = Store().EntriesWithBuiltIns();
        Assert.Equal(GlossaryStore.BuiltIns, entries);
        using Stream resource = typeof(GlossaryStore).Assembly.GetManifestResourceStream("FreeVoice.Engine.builtins.json")!;
        // A second decode yields the same Ids only when the resource spells them out.
        Assert.Equal(entries.Select(e => e.Id), JsonSerializer.Deserialize<GlossaryEntry[]>(resource, PronunciationStore.Json)!.Select(e => e.Id));
        // Built-in ids must be unique, since user entries replace built-ins by id.
        Assert.Equal(entries.Length, entries.Select(e => e.Id).Distinct().Count());
        Assert.All(entries, e => Assert.Contains(e.Category, new[] { "developer", "general" }));
        Assert.Contains(entries, e => e.Aliases.Length > 0);
        // Every alias, corrected against the full built-in set, must come back as its own entry's
        // canonical text, so no other entry's alias outranks it.
        foreach (GlossaryEntry entry in entries)
            foreach (string alias in entry.Aliases)
                Assert.Equal(entry.Canonical, LocalTextCorrection.Apply(alias, entries));
    }

    [Fact]
    public void UserEntryOverridesTheBuiltInWithItsId()
    {
        GlossaryStore store = Store();
        GlossaryEntry builtIn = GlossaryStore.BuiltIns.First(e => e.Aliases.Length > 0);
        // The `with` copy keeps the built-in's Id, so the stored user entry takes its place in the
        // merged list rather than adding one.
        store.Upsert(builtIn with { Enabled = false });
        GlossaryEntry[] entries = store.EntriesWithBuiltIns();
        Assert.Equal(GlossaryStore.BuiltIns.Length, entries.Length);
        Assert.False(Assert.Single(entries, e => e.Id == builtIn.Id).Enabled);
        // Once disabled, the alias gets only the post-processor's normalization and no glossary
        // correction.
        Assert.Equal(TextPostProcessor.Process(builtIn.Aliases[0]), LocalTextCorrection.Apply(builtIn.Aliases[0], entries));
    }

    [Fact]
    public void PersonalEntriesMergeCaseInsensitivelyAndLoseTheirAliases()
    {
        GlossaryStore store = Store();
        // Saving a personal entry with aliases and ExactMatchOnly set must not keep either when
        // the file is read back.
        store.Save([new GlossaryEntry { Canonical = "Vim", Category = "personal", Aliases = ["wim"], ExactMatchOnly = true }]);
        GlossaryEntry loaded = Assert.Single(store.LoadForEditing());
        Assert.Empty(loaded.Aliases);
        Assert.False(loaded.ExactMatchOnly);
        // The padded, lower-case word matches "Vim" case-insensitively: the entry keeps its Id,
        // takes the new spelling "vim" and counts one use.
        store.UpsertPersonal(" vim ");
        GlossaryEntry merged = Assert.Single(store.LoadForEditing());
        Assert.Equal(("vim", 1, loaded.Id), (merged.Canonical, merged.UsageCount, merged.Id));
        store.UpsertPersonal("kafka");
        // Personal words come back in the order they were added.
        Assert.Equal(["vim", "kafka"], store.PersonalWords());
    }

    // A file that cannot be read is never replaced, so a save cannot erase the user's dictionary.
    [Theory]
    [InlineData("[")]
    [InlineData("[{\"canonical\":\"Kafka\",\"aliases\":[null]}]")]
    [InlineData(null)]
    public void CorruptGlossaryIsRefusedAndKept(string? content)
    {
        GlossaryStore store = Store();
        // The null case writes "[]" plus 2,000,000 spaces, which parses as an empty array yet must
        // still be refused because of its size.
        File.WriteAllText(store.FilePath, content ?? "[]" + new string(' ', 2_000_000));
        byte[] before = File.ReadAllBytes(store.FilePath);
        Assert.ThrowsAny<Exception>(() => store.Upsert(new GlossaryEntry { Canonical = "Kafka" }));
        Assert.ThrowsAny<Exception>(() => store.UpsertPersonal("Kafka"));
        Assert.Equal(before, File.ReadAllBytes(store.FilePath));
    }
}

public sealed class LocalTextCorrectionTests
{
    /// <summary>
    /// One day apart, so UpdatedAt alone can decide between otherwise equal custom entries.
    /// </summary>
    static readonly DateTimeOffset Old = DateTimeOffset.UnixEpoch, New = Old.AddDays(1);

    /// <summary>
    /// Builds a single-alias entry; `newer` picks the later timestamp.
    /// </summary>
    static GlossaryEntry E(string canonical, string alias, string category = "general", bool newer = false, bool enabled = true) =>
        new() { Canonical = canonical, Aliases = [alias], Category = category, UpdatedAt = newer ? New : Old, Enabled = enabled };

    /// <summary>
    /// Built to collide. "js" belongs to two custom entries that differ only in age, and "script"
    /// is both an alias and the tail of "type script". "rust" begins "rust lang", and "go" and
    /// "vim" belong to entries that must never apply.
    /// </summary>
    static readonly GlossaryEntry[] Entries =
    [
        E("JS", "js", "custom"), E("JavaScript", "js", "custom", newer: true), E("Node.js", "node js"),
        E("TypeScript", "type script"), E("SCRIPT", "script"),
        E("Rust", "rust", "custom"), E("Rust-lang", "rust lang"),
        E("Vim", "vim", "personal"), E("Go", "go", enabled: false),
    ];

    [Theory]
    [InlineData("js", "JavaScript")]                                  // equal custom aliases: the newer entry wins
    [InlineData("node js", "node JavaScript")]                        // custom beats a longer alias of another category
    [InlineData("type script, script", "TypeScript, SCRIPT")]        // the longest alias wins an overlap
    [InlineData("Rust lang", "Rust-lang")]                            // a match already spelled right blocks nothing
    [InlineData("vim go rusty 用rust写", "vim go rusty 用 Rust 写")]  // personal and disabled entries never apply; ASCII word bounds; normalized text
    public void AppliesTheHighestPriorityAlias(string raw, string expected) =>
        Assert.Equal(expected, LocalTextCorrection.Apply(raw, Entries));
}

public sealed class PronunciationStoreTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("fv-profile-").FullName;
    public void Dispose() => Directory.Delete(dir, true);
    PronunciationStore Store() => new(Path.Combine(dir, "profile.json"));

    /// <summary>Eight frames on one axis: samples on different axes are far apart, on the same axis duplicates.</summary>
    static PronunciationExample Sample(string word, int axis) => new()
    {
        Canonical = word,
        Features = Enumerable.Range(0, 8).Select(_ => { var row = new float[13]; row[axis] = 1; return row; }).ToArray(),
    };

    /// <summary>
    /// Word(0) is "worda"; with 16 words the indexes run up to 15, giving "wordp".
    /// </summary>
    static string Word(int index) => "word" + (char)('a' + index);

    /// <summary>
    /// (1, 5) fills one word with five samples on axes 0 to 4. (16, 4) stores 64 samples, four per
    /// word.
    /// </summary>
    [Theory]
    [InlineData(1, 5)]   // a sixth sample of one word, in other casing
    [InlineData(16, 4)]  // a 65th sample overall, though its word holds only four
    public void AddRefusesBeyondTheLimits(int words, int perWord)
    {
        PronunciationStore store = Store();
        // Every sample is added without audio, and the batch is written once.
        store.AddBatch([.. Enumerable.Range(0, words * perWord).Select(i => (Sample(Word(i / perWord), i % perWord), (float[]?)null))]);
        byte[] before = File.ReadAllBytes(store.ProfilePath);
        // Upper case checks that limits count words case-insensitively; axis perWord keeps the new
        // sample distinct from the stored ones, so only a limit can refuse it.
        var error = Assert.Throws<InvalidDataException>(() => store.Add(Sample(Word(0).ToUpperInvariant(), perWord)));
        Assert.Equal("达到发音模板上限", error.Message);
        Assert.Equal(before, File.ReadAllBytes(store.ProfilePath));
    }

    [Fact]
    public void DuplicateSampleOfTheSameWordIsRefused()
    {
        PronunciationStore store = Store();
        store.Add(Sample("kafka", 0));
        // Same axis and the word in other casing, so it counts as a duplicate of the stored
        // sample.
        Assert.Equal("重复发音样本", Assert.Throws<InvalidDataException>(() => store.Add(Sample("Kafka", 0))).Message);
        // Identical features under a different word are accepted: duplicates are judged within one
        // word.
        store.Add(Sample("redis", 0));
        Assert.Equal(["kafka", "redis"], store.LoadForEditing().Examples.Select(e => e.Canonical));
    }

    [Fact]
    public void RemoveAndRevertCarryTheAudio()
    {
        PronunciationStore store = Store();
        // 8000 samples, which the Duration check below reads as 0.5 s, i.e. 16 kHz.
        float[] clip = [.. Enumerable.Range(0, 8000).Select(i => MathF.Sin(i * .1f) * .3f)];
        CalibrationTransaction added = store.Add(Sample("kafka", 0), clip);
        PronunciationExample example = Assert.Single(store.LoadForEditing().Examples);
        string audio = store.AudioPath(example);
        byte[] wav = File.ReadAllBytes(audio);
        Assert.Equal(AudioData.Wav(clip), wav);
        Assert.Equal(0.5, example.Duration);

        // Transactions undo newest first.
        CalibrationTransaction later = store.Add(Sample("kafka", 1));
        Assert.Throws<InvalidOperationException>(() => store.Revert(added));  // a later save blocks the older undo
        store.Revert(later);

        CalibrationTransaction removed = store.Remove(example.Id);
        Assert.False(File.Exists(audio));
        Assert.Empty(store.LoadForEditing().Examples);
        store.Revert(removed);
        Assert.Equal(wav, File.ReadAllBytes(audio));
        // Record equality compares arrays by reference, so the restored example's Features are
        // swapped for the original's before comparing the rest.
        Assert.Equal(example, Assert.Single(store.LoadForEditing().Examples) with { Features = example.Features });

        // With both later transactions undone, the first Add is newest again, so its undo deletes
        // the example and its WAV.
        store.Revert(added);
        Assert.False(File.Exists(audio));
        Assert.Empty(store.LoadForEditing().Examples);
    }

    // Editing refuses the file and leaves it alone; recognition reads it as an empty profile.
    [Theory]
    [InlineData("{")]
    [InlineData("{\"examples\":[{\"canonical\":\"kafka\",\"features\":[[1]]}]}")]
    [InlineData("{\"version\":3}")]
    [InlineData(null)]
    public void CorruptProfileIsRefusedAndKept(string? content)
    {
        PronunciationStore store = Store();
        // The null case is "{}" padded past 2,000,000 bytes, refused for size alone.
        File.WriteAllText(store.ProfilePath, content ?? "{}" + new string(' ', 2_000_000));
        byte[] before = File.ReadAllBytes(store.ProfilePath);
        Assert.ThrowsAny<Exception>(() => store.LoadForEditing());
        Assert.ThrowsAny<Exception>(() => store.Add(Sample("kafka", 0)));
        Assert.Equal(before, File.ReadAllBytes(store.ProfilePath));
        // Load, the recognition path, swallows the same failure and returns an empty profile.
        Assert.Empty(store.Load().Examples);
    }
}

public sealed class RecentUtteranceTests
{
    /// <summary>
    /// Returns the refusal message, which names why the id can no longer be looked up.
    /// </summary>
    static string Refusal(Action lookup) => Assert.Throws<InvalidOperationException>(lookup).Message;

    [Fact]
    public void UtteranceExpiresAtItsTtl()
    {
        DateTimeOffset clock = DateTimeOffset.UnixEpoch;
        // The injected clock lets the test step time by single ticks.
        using var store = new RecentUtteranceStore(TimeSpan.FromMinutes(1), () => clock);
        Guid id = store.Record([0.5f], "你好");
        // One tick before the TTL the samples are still served; at exactly the TTL they are gone.
        clock += TimeSpan.FromMinutes(1) - TimeSpan.FromTicks(1);
        Assert.Equal([0.5f], store.Lookup(id).Samples);
        clock += TimeSpan.FromTicks(1);
        // Expiry shows through HoldsSamples even before any lookup is made.
        Assert.False(store.HoldsSamples);
        Assert.Equal("expired", Refusal(() => store.Lookup(id)));
    }

    [Fact]
    public void RecordingReplacesThePreviousUtterance()
    {
        using var store = new RecentUtteranceStore();
        Guid first = store.Record([0.5f], "a");
        float[] held = store.Lookup(first).Samples;
        Guid second = store.Record([0.25f], "b");
        Assert.Equal([0.5f], held);  // a handed-out copy survives the zeroing of the replaced buffer
        Assert.Equal("replaced", Refusal(() => store.Lookup(first)));
        // Lookup with no id returns the current utterance.
        Assert.Equal((second, 0.25f), (store.Lookup().Id, store.Lookup().Samples.Single()));
        store.Clear();
        Assert.Equal("cleared", Refusal(() => store.Lookup(second)));
        Assert.Equal("none", Refusal(() => store.Lookup()));
        Guid last = Guid.Empty;
        for (int i = 0; i < 9; i++) { last = store.Record([0.5f], "c"); store.Clear(); }
        Assert.Equal("cleared", Refusal(() => store.Lookup(last)));  // past eight retired ids the oldest is dropped, not the newest
    }
}
