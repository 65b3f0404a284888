/*
 * Keeps a JSON pronunciation profile plus one WAV clip per example in a sibling folder, reading
 * strictly for edits and leniently for runtime use. AddBatch, SetEnabled and Remove each load the
 * profile with LoadForEditing and build a new immutable copy. Where a mutation touches audio, it
 * changes the clips first, then saves the profile, and undoes the clip changes it completed if any
 * step throws. Each returns a CalibrationTransaction holding the prior profile, the added ids, the
 * removed clip bytes and a SHA-256 fingerprint of what was saved. Revert goes ahead only while the
 * stored profile still matches that fingerprint.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FreeVoice.Engine;

/// <summary>Persists custom pronunciations and never throws bad data into recognition.</summary>
public sealed class PronunciationStore
{
    /// <summary>
    /// The path is made absolute once, so a later change of working directory does not move the
    /// profile or its audio folder.
    /// </summary>
    public PronunciationStore(string profilePath) { ProfilePath = Path.GetFullPath(profilePath); }

    public string ProfilePath { get; }

    /// <summary>
    /// Clips sit next to the profile: a profile at /data/p.json keeps audio in
    /// /data/pronunciation-audio.
    /// </summary>
    public string AudioDirectory =>
        Path.Combine(Path.GetDirectoryName(ProfilePath)!, "pronunciation-audio");

    public string AudioPath(PronunciationExample e)
    {
        // Only an example with a file name that also passes IsValid gets a path; Remove and Revert
        // check AudioFile for null first, so a throw there can only come from IsValid.
        if (e.AudioFile == null || !e.IsValid)
            throw new InvalidDataException("没有试听录音");
        return Path.Combine(AudioDirectory, e.AudioFile);
    }

    /// <summary>Derives a stable id for a legacy example stored without one; a different salt
    /// yields a fallback id when the first candidate is already taken.</summary>
    private static Guid LegacyId(PronunciationExample e, int salt)
    {
        using var h = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // The input is a fixed tag, the canonical text, the salt, and then every feature value in
        // row order, so equal legacy entries hash alike.
        h.AppendData(System.Text.Encoding.UTF8.GetBytes(
            $"freevoice-pronunciation-v1|{e.Canonical}|{salt}|"));
        foreach (var row in e.Features)
            foreach (var v in row)
            {
                var bytes = BitConverter.GetBytes(v);
                // BitConverter uses host byte order; reversing on big-endian hosts gives every
                // machine the same hash input.
                if (!BitConverter.IsLittleEndian) Array.Reverse(bytes);
                h.AppendData(bytes);
            }
        // The first 16 digest bytes get the version nibble set to 4 and the top variant bits to
        // 10, the layout of a version-4 UUID.
        var b = h.GetHashAndReset()[..16];
        b[6] = (byte)((b[6] & 0x0F) | 0x40);
        b[8] = (byte)((b[8] & 0x3F) | 0x80);
        // bigEndian keeps the bytes in the order written, so b[6] and b[8] land in the version and
        // variant positions.
        return new Guid(b, bigEndian: true);
    }

    /// <summary>Strictly distinguishes absent (new) from corrupt during a read–edit–write cycle.</summary>
    public PronunciationProfile LoadForEditing()
    {
        // A missing file counts as a new, empty profile rather than an error.
        if (!File.Exists(ProfilePath)) return new PronunciationProfile();
        // Files over 2,000,000 bytes are rejected before any bytes are read.
        if (new FileInfo(ProfilePath).Length > 2_000_000)
            throw new InvalidDataException("发音配置损坏，拒绝覆盖");
        var read = JsonSerializer.Deserialize<PronunciationProfile>(
            File.ReadAllBytes(ProfilePath), Json)
            ?? throw new InvalidDataException("发音配置损坏");
        // Structural checks run before ids are touched, because LegacyId reads Canonical and every
        // feature row.
        if (read.Examples == null || read.Examples.Any(e =>
            e == null || !PronunciationExample.Supported(e.Canonical) || e.Features == null ||
            e.Features.Any(static r => r == null)))
            throw new InvalidDataException("发音配置结构无效，拒绝覆盖");
        var seen = new HashSet<Guid>();
        // Entries saved without an id get one derived from their content; ToArray runs the lambda
        // in order, so seen holds the ids of all earlier entries. Two identical legacy entries at
        // indexes 0 and 1 would both derive LegacyId(e, 0), so the second falls back to
        // LegacyId(e, 2).
        var examples = read.Examples.Select((e, i) =>
        {
            if (e.Id == Guid.Empty)
            {
                e = e with { Id = LegacyId(e, 0) };
                if (seen.Contains(e.Id)) e = e with { Id = LegacyId(e, i + 1) };
            }
            seen.Add(e.Id);
            return e;
        }).ToArray();
        var canonical = read with { Examples = examples };
        // Whole-profile validity is checked only after the ids are filled in.
        if (!canonical.IsValid) throw new InvalidDataException("发音配置无效，拒绝覆盖");
        return canonical;
    }

    /// <summary>Runtime use never crashes; editing callers can strictly read above and show an error.</summary>
    public PronunciationProfile Load()
    {
        // Only these four exception types become an empty profile; any other exception still
        // propagates.
        try { return LoadForEditing(); }
        catch (InvalidDataException) { return new PronunciationProfile(); }
        catch (IOException) { return new PronunciationProfile(); }
        catch (JsonException) { return new PronunciationProfile(); }
        catch (UnauthorizedAccessException) { return new PronunciationProfile(); }
    }

    /// <summary>Test seam fired before a filesystem side-effect, for deterministic interruption tests.</summary>
    internal Action<string, string>? BeforeFileOperation { get; set; }

    private void WriteAudio(string file, byte[] bytes)
    {
        BeforeFileOperation?.Invoke("write-audio", file);
        PrivateFiles.WriteAtomic(file, bytes);
    }

    private void DeleteAudio(string file)
    {
        BeforeFileOperation?.Invoke("delete-audio", file);
        File.Delete(file);
    }

    public void Save(PronunciationProfile profile)
    {
        // Version is forced to 2 before validation, so even tx.Before is written back as version
        // 2.
        profile = profile with { Version = 2 };
        if (!profile.IsValid) throw new InvalidDataException("发音模板无效");
        BeforeFileOperation?.Invoke("save-profile", ProfilePath);
        PrivateFiles.WriteAtomic(ProfilePath, JsonSerializer.SerializeToUtf8Bytes(profile, Json));
    }

    internal static string Fingerprint(PronunciationProfile profile)
    {
        // The hash covers the serialized JSON with the shared options, so two profiles match only
        // when their serialized bytes are identical.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(profile, Json)));
    }

    private static CalibrationTransaction Transaction(PronunciationProfile before,
        PronunciationProfile after, Guid[] added, IReadOnlyDictionary<string, byte[]> removed) =>
        new(before, added, removed) { AfterFingerprint = Fingerprint(after) };

    public CalibrationTransaction Add(PronunciationExample example, float[]? clip = null) =>
        AddBatch([(example, clip)]);

    public CalibrationTransaction AddBatch(
        IReadOnlyList<(PronunciationExample Example, float[]? Audio)> additions)
    {
        // Every addition is checked against the existing list and the earlier items of the batch
        // before anything is written, so one bad item aborts the whole batch with the disk
        // untouched.
        var before = LoadForEditing();
        var examples = before.Examples.ToList();
        var audioToWrite = new Dictionary<string, byte[]>();
        foreach (var (added, clip) in additions)
        {
        var example = added;
        example = example with
        {
            Id = example.Id == Guid.Empty ? Guid.NewGuid() : example.Id,
            CreatedAt = example.CreatedAt ?? DateTimeOffset.UtcNow
        };
        // Clips are treated as 16 kHz, so 32,000 samples give a Duration of 2.0 seconds; the file
        // is named after the id.
        if (clip is { Length: > 0 })
            example = example with
            {
                AudioFile = $"{example.Id:D}.wav",
                Duration = clip.Length / 16_000d
            };
        if (!example.IsValid || examples.Any(x => x.Id == example.Id))
            throw new InvalidDataException("发音模板无效或ID重复");
        // Both limits count words case-insensitively, using the list as it stands after earlier
        // batch items.
        if (examples.Count >= PronunciationProfile.MaximumExamples ||
            examples.Count(x => x.Canonical.Equals(example.Canonical, StringComparison.OrdinalIgnoreCase)) >= PronunciationProfile.MaximumPerWord)
            throw new InvalidDataException("达到发音模板上限");
        // A sample of the same word whose DTW distance to an existing one is below 0.01 is refused
        // as a duplicate.
        if (examples.Any(x => x.Canonical.Equals(example.Canonical, StringComparison.OrdinalIgnoreCase) &&
            AcousticDtw.Distance(x.Features, example.Features, double.PositiveInfinity) < 0.01))
            throw new InvalidDataException("重复发音样本");
        if (clip is { Length: > 0 })
        {
            if (clip.Any(static v => !float.IsFinite(v))) throw new InvalidDataException("录音样本无效");
            var target = AudioPath(example);
            // An existing clip file is never overwritten; encoding happens now, but writing waits
            // until validation is done.
            if (File.Exists(target)) throw new InvalidDataException("试听文件已存在，拒绝覆盖");
            audioToWrite[target] = AudioData.Wav(clip, 16000);
        }
            examples.Add(example);
        }
        var after = before with { Version = 2, Examples = examples.ToArray() };
        var written = new List<string>();
        try
        {
            // written records only the writes that finished, so rollback deletes just those files.
            // If rollback also fails, both errors are wrapped; otherwise the original error is
            // rethrown.
            foreach (var audio in audioToWrite) { WriteAudio(audio.Key, audio.Value); written.Add(audio.Key); }
            Save(after);
        }
        catch (Exception firstFailure)
        {
            try { foreach (var file in written) if (File.Exists(file)) DeleteAudio(file); }
            catch (Exception rollbackFailure)
            {
                throw new AggregateException("新增样本回滚失败", firstFailure, rollbackFailure);
            }
            throw;
        }
        // Added ids are the set difference between the ids after and before the batch.
        return Transaction(before, after, examples.Select(e => e.Id).Except(before.Examples.Select(e => e.Id)).ToArray(), new Dictionary<string, byte[]>());
    }

    public CalibrationTransaction SetEnabled(Guid id, bool enabled)
    {
        var before = LoadForEditing();
        if (!before.Examples.Any(e => e.Id == id)) throw new KeyNotFoundException("样本不存在");
        var after = before with
        {
            Version = 2,
            Examples = before.Examples.Select(e => e.Id == id ? e with { Enabled = enabled } : e).ToArray()
        };
        Save(after);
        return Transaction(before, after, Array.Empty<Guid>(), new Dictionary<string, byte[]>());
    }

    public CalibrationTransaction Remove(Guid id)
    {
        var before = LoadForEditing();
        // Single throws if the id is missing or duplicated, unlike the KeyNotFoundException in
        // SetEnabled.
        var target = before.Examples.Single(e => e.Id == id);
        var removed = new Dictionary<string, byte[]>();
        // Clip bytes are read before deletion, so a failed save can rewrite them and Revert can
        // restore them later.
        if (target.AudioFile != null && File.Exists(AudioPath(target)))
            removed[AudioPath(target)] = File.ReadAllBytes(AudioPath(target));
        var after = before with
        {
            Version = 2,
            Examples = before.Examples.Where(x => x.Id != id).ToArray()
        };
        var deleted = new List<string>();
        try
        {
            foreach (var audio in removed.Keys) { DeleteAudio(audio); deleted.Add(audio); }
            Save(after);
        }
        catch (Exception firstFailure)
        {
            // Only the files that were actually deleted are rewritten.
            try { foreach (var file in deleted) WriteAudio(file, removed[file]); }
            catch (Exception rollbackFailure)
            {
                throw new AggregateException("删除样本回滚失败", firstFailure, rollbackFailure);
            }
            throw;
        }
        return Transaction(before, after, Array.Empty<Guid>(), removed);
    }

    /// <summary>Refuses a rollback after any saved change unless it would revert the exact saved state.</summary>
    internal PronunciationProfile VerifyRevert(CalibrationTransaction tx)
    {
        var current = LoadForEditing();
        // A transaction without a fingerprint is always refused.
        if (tx.AfterFingerprint == null || Fingerprint(current) != tx.AfterFingerprint)
            throw new InvalidOperationException("保存后已有新变化，无法安全撤销");
        return current;
    }

    public void Revert(CalibrationTransaction tx)
    {
        var current = VerifyRevert(tx);
        // A removed clip that has reappeared is acceptable only if its bytes equal the saved copy.
        foreach (var removed in tx.RemovedAudio)
            if (File.Exists(removed.Key) &&
                !File.ReadAllBytes(removed.Key).SequenceEqual(removed.Value))
                throw new InvalidOperationException("试听文件已有新变化，无法安全撤销");
        var deletedAdded = new Dictionary<string, byte[]>();
        var restored = new List<string>();
        try
        {
            // Clips of the examples this transaction added are deleted, with their bytes kept in
            // case the revert fails.
            foreach (var e in current.Examples.Where(e => tx.AddedIds.Contains(e.Id)))
                if (e.AudioFile != null && File.Exists(AudioPath(e)))
                {
                    var file = AudioPath(e);
                    var bytes = File.ReadAllBytes(file);
                    DeleteAudio(file);
                    deletedAdded.Add(file, bytes);
                }
            // Removed clips are rewritten only where no file exists; an identical existing file is
            // left in place.
            foreach (var removed in tx.RemovedAudio)
                if (!File.Exists(removed.Key))
                {
                    WriteAudio(removed.Key, removed.Value);
                    restored.Add(removed.Key);
                }
            // The profile is restored last, so a failure here triggers the audio rollback below.
            Save(tx.Before);
        }
        catch (Exception first)
        {
            try
            {
                // Rollback reverses both steps: it deletes the clips it restored and rewrites the
                // clips it deleted.
                foreach (var file in restored) DeleteAudio(file);
                foreach (var deletedFile in deletedAdded) WriteAudio(deletedFile.Key, deletedFile.Value);
            }
            catch (Exception rollback) { throw new AggregateException("撤销样本回滚失败", first, rollback); }
            throw;
        }
    }

    /// <summary>
    /// These options serve reads, writes and fingerprints alike: camelCase names, case-insensitive
    /// reads, and null properties left out of the output.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
