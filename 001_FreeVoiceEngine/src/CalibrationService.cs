/*
 * Turns audio into pronunciation examples for one canonical English word and commits them as an
 * undoable learning transaction, optionally adding the word to the personal glossary. Audio
 * arrives three ways: manual takes trimmed to their voiced range, a recent utterance where the
 * engine locates the heard spelling, or a file. Manual takes build up in memory, up to three for
 * one word, until CommitThreeRecordings hands them to CommitMany. CommitMany writes the
 * pronunciation batch first and the glossary second, and undoes both on failure. Revert undoes a
 * transaction only if the glossary still has the fingerprint that the commit left.
 */
using System.Text.RegularExpressions;

namespace FreeVoice.Engine;
public sealed record PreparedCalibration(
    PronunciationExample Example, float[] Clip, Guid? UtteranceId = null);
public sealed record LearningTransaction(
    CalibrationTransaction Pronunciation, GlossaryEntry[]? GlossaryBefore)
{ public string? GlossaryAfterFingerprint { get; init; } }
public sealed class CalibrationService(
    RecognitionEngine engine, PronunciationStore store,
    GlossaryStore? glossary = null, RecentUtteranceStore? recent = null)
{
    private RecognitionEngine engine = engine; private PronunciationStore store = store;
    private GlossaryStore? glossary = glossary; private RecentUtteranceStore? recent = recent;
    /// <summary>
    /// Holds prepared takes between AddRecording calls; CancelRecordings zeroes each clip's samples
    /// before dropping it.
    /// </summary>
    private readonly List<PreparedCalibration> recordings = [];
    /// <summary>
    /// Names the word the pending takes belong to; it is set by a successful AddRecording and reset
    /// by CancelRecordings.
    /// </summary>
    private string? recordingWord;
    public int RecordingCount => recordings.Count;
    public void CancelRecordings()
    {
        foreach (var r in recordings) Array.Clear(r.Clip);
        recordings.Clear(); recordingWord = null;
    }
    public PreparedCalibration PrepareRecording(float[] samples, string canonical, string source = "manual")
    {
        canonical = canonical.Trim();
        if (!PronunciationExample.Supported(canonical)) throw new ArgumentException("仅支持3–48个英文字母的单词");
        // The slice below is a new array holding only the voiced span; duration is its length over
        // 16000, so 8000 samples give 0.5 seconds.
        var (start, end) = AudioData.VoicedRange(samples);
        var clip = samples[start..end];
        try
        {
            var features = AcousticDtw.Features(KnfFbank.Compute(clip));
            var example = new PronunciationExample
            { Id = Guid.NewGuid(), Canonical = canonical, Features = features,
              Duration = clip.Length / 16000d, Source = source, CreatedAt = DateTimeOffset.UtcNow };
            return example.IsValid ? new PreparedCalibration(example, clip)
                : throw new InvalidDataException("录音特征无效");
        }
        catch { Array.Clear(clip); throw; }
    }
    public void AddRecording(float[] samples, string canonical)
    {
        // A fourth take throws until the set is committed or cancelled.
        if (recordings.Count >= 3) throw new InvalidOperationException("三次录制已完成");
        // The comparison ignores case, so "Hello" then "hello" count as the same word.
        if (recordingWord is not null && !canonical.Equals(recordingWord, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("请先取消当前词的录制");
        // recordingWord is set only after PrepareRecording succeeds, so a rejected first take
        // leaves no word bound.
        var prepared = PrepareRecording(samples, canonical); recordingWord = canonical; recordings.Add(prepared);
    }
    public LearningTransaction CommitThreeRecordings(bool includeHotword = true)
    {
        if (recordings.Count != 3) throw new InvalidOperationException("请完成三次录制");
        var result = CommitMany(recordings, includeHotword);
        // Pending takes are cleared only after a successful commit; if CommitMany throws, the
        // three takes stay available for a retry or a cancel.
        CancelRecordings(); return result;
    }
    /// <summary>
    /// Lowercases and keeps letters and digits only, so "Hi, there!" becomes "hithere".
    /// </summary>
    private static string Norm(string s) => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    private static double Similarity(string a, string b)
    {
        // Two strings that normalise to empty count as identical; otherwise the result is twice
        // the characters covered by "equal" opcodes over the total length, so 3 of two 4-letter
        // strings give 2*3/8 = 0.75.
        a = Norm(a); b = Norm(b); if (a.Length + b.Length == 0) return 1;
        int n = new SequenceMatcher(a,b).Opcodes().Where(op=>op.Tag=="equal").Sum(op=>op.I2-op.I1);
        return 2.0*n/(a.Length+b.Length);
    }
    public async Task<PreparedCalibration> PrepareRecentAsync(
        string heard, string canonical, Guid? utteranceId = null,
        string source = "correction", CancellationToken cancellationToken = default)
    {
        if (recent is null) throw new InvalidOperationException("原音不可用");
        cancellationToken.ThrowIfCancellationRequested();
        var current = recent.Lookup(utteranceId);
        float[]? locatedClip = null; bool transferred = false;
        try
        {
            if (!PronunciationExample.Supported(canonical) || !PronunciationMatcher.Locatable(heard))
                throw new ArgumentException("写法不可定位");
            // Counts whole-word, case-insensitive matches of heard: a letter or digit on either
            // side rejects a match, so "cat" is not counted inside "catalog".
            int Count(string text) => Regex.Matches(text, @"(?<![a-zA-Z0-9])" +
                Regex.Escape(heard) + @"(?![a-zA-Z0-9])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Count;
            // The heard form must occur exactly once in both texts, and the texts must be at least
            // half similar, so the located audio ties to one unambiguous occurrence.
            if (Count(current.DeliveredText) != 1 || Count(current.RecognizedText) != 1 ||
                Similarity(current.DeliveredText, current.RecognizedText) < .5)
                throw new InvalidDataException("原音与送达文本无法唯一对齐");
            var located = await engine.LocatePronunciationAsync(current.Samples, heard, cancellationToken).ConfigureAwait(false);
            locatedClip = located.Clip;
            cancellationToken.ThrowIfCancellationRequested();
            // The utterance is validated again after the asynchronous locate step, before an
            // example is built from it.
            recent.Validate(current.Id);
            var example = new PronunciationExample { Id=Guid.NewGuid(), Canonical=canonical,
                Features=located.Features, Duration=located.Clip.Length/16000d, Source=source,
                CreatedAt=DateTimeOffset.UtcNow, HeardForm=located.HeardForm };
            if (!example.IsValid) throw new InvalidDataException("发音模板无效");
            // transferred marks that the located clip now belongs to the returned calibration, so
            // the finally block must not zero it.
            transferred = true; return new PreparedCalibration(example, located.Clip, current.Id);
        }
        finally
        {
            // The utterance's full samples are zeroed on every exit from the try, whether it
            // succeeds or fails; only the located clip survives.
            Array.Clear(current.Samples);
            if (!transferred && locatedClip is not null) Array.Clear(locatedClip);
        }
    }
    public async Task<PreparedCalibration> PrepareFileAsync(float[] samples, string heard,
        string canonical, CancellationToken cancellationToken = default)
    {
        if (!PronunciationExample.Supported(canonical)) throw new ArgumentException("词不支持");
        var located = await engine.LocatePronunciationAsync(samples, heard, cancellationToken).ConfigureAwait(false);
        var example = new PronunciationExample { Id=Guid.NewGuid(), Canonical=canonical, Features=located.Features,
            Duration=located.Clip.Length/16000d, Source="cli", CreatedAt=DateTimeOffset.UtcNow,
            HeardForm=located.HeardForm };
        // No utterance id is attached, so committing this calibration skips the recent-utterance
        // check.
        return new PreparedCalibration(example, located.Clip);
    }
    public LearningTransaction Commit(PreparedCalibration prepared, bool includeHotword = true)
        => CommitMany([prepared], includeHotword);
    private LearningTransaction CommitMany(IReadOnlyList<PreparedCalibration> items, bool includeHotword)
    {
        // Items taken from a recent utterance are validated before anything is written; a missing
        // recent store throws here.
        foreach (var item in items) if (item.UtteranceId is not null)
            (recent ?? throw new InvalidOperationException("原音不可用")).Validate(item.UtteranceId);
        // A snapshot is taken only when a hotword is wanted and a glossary exists; a null snapshot
        // means the glossary is left untouched throughout.
        var before = includeHotword && glossary is not null ? glossary.LoadForEditing() : null;
        var pronunciation = store.AddBatch(items.Select(p => (p.Example, p.Clip)).ToArray());
        try
        {
            // Case-insensitive Distinct means three takes of one word cause a single upsert.
            if (before is not null) foreach (var word in items.Select(p => p.Example.Canonical).Distinct(StringComparer.OrdinalIgnoreCase))
                glossary!.UpsertPersonal(word);
            // The fingerprint of the glossary after the upserts lets Revert detect later edits.
            return new LearningTransaction(pronunciation, before)
            { GlossaryAfterFingerprint = before is null ? null : GlossaryStore.Fingerprint(glossary!.LoadForEditing()) };
        }
        catch (Exception first)
        {
            // The rollback reverts the pronunciation batch and restores the snapshot. If the
            // rollback itself fails, both exceptions surface together; otherwise the original
            // exception is rethrown.
            try { store.Revert(pronunciation); if (before is not null) glossary!.Save(before); }
            catch (Exception second) { throw new AggregateException("发音与词典回滚失败", first, second); }
            throw;
        }
    }
    public void Revert(LearningTransaction transaction)
    {
        // The pronunciation revert is checked before the glossary is read or touched.
        store.VerifyRevert(transaction.Pronunciation);
        var current = transaction.GlossaryBefore is null ? null : (glossary ?? throw new InvalidOperationException("词典不可用")).LoadForEditing();
        // Any glossary change since the commit blocks the undo, so later edits are not
        // overwritten.
        if (current is not null && GlossaryStore.Fingerprint(current) != transaction.GlossaryAfterFingerprint)
            throw new InvalidOperationException("词典已有新变化，无法安全撤销");
        bool saved = false;
        try
        {
            // The glossary is saved first; if the pronunciation revert then fails, the state read
            // above is put back.
            if (transaction.GlossaryBefore is not null) { glossary!.Save(transaction.GlossaryBefore); saved = true; }
            store.Revert(transaction.Pronunciation);
        }
        catch (Exception first)
        {
            // The glossary state read above is restored only if the snapshot had already been
            // saved.
            try { if (saved) glossary!.Save(current!); }
            catch (Exception second) { throw new AggregateException("撤销词典回滚失败", first, second); }
            throw;
        }
    }
}
