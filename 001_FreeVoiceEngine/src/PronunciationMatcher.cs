/*
 * Corrects hotwords in a final transcript by comparing acoustic features of transcript spans with
 * recorded pronunciation examples. Candidates rebuilds text from per-frame CTC token ids,
 * remembers the frame of each character, and proposes English runs and short ideograph windows
 * with padded frame ranges. Prepare turns enabled, valid examples into sequences, and Best ranks
 * them by DTW distance under an absolute limit and an ambiguity margin. Apply runs Best over the
 * candidates, moves each span from greedy into final text through equal alignment blocks, and
 * substitutes the best non-overlapping matches.
 */
using System.Linq;
using System.Text;

namespace FreeVoice.Engine;

/// <summary>
/// Locates candidate spans in a CTC transcript and compares their acoustic
/// frames with recorded pronunciation examples of hotwords.
/// </summary>
public static class PronunciationMatcher {
    public record Candidate(string Text, int Start, int End, int LowerFrame, int UpperFrame);
    public record Prepared(string Canonical, string Key, AcousticDtw.Sequence Sequence, bool HeardAsCjk);
    public const double MaximumDistance = 0.12;
    /// <summary>
    /// The runner-up word must be at least this much farther than the best; 0.08 against 0.10 is
    /// rejected because the gap 0.02 is under 0.025.
    /// </summary>
    public const double AmbiguityMargin = 0.025;

    /// <summary>
    /// Basic CJK Unified Ideographs block only; extension blocks and CJK punctuation do not count.
    /// </summary>
    public static bool Ideograph(char c) => c is >= '\u4E00' and <= '\u9FFF';

    /// <summary>
    /// True for 2 to 4 ideographs, or for 1 to 48 ASCII letters followed by at most two ideographs,
    /// which are the span shapes Candidates produces; empty input, digits or spaces give false.
    /// </summary>
    public static bool Locatable(string heard) {
        var latin = heard.TakeWhile(char.IsAsciiLetter).Count();
        var middle = heard[latin..];
        if (middle.All(Ideograph))
            return latin == 0 ? middle.Length is >= 2 and <= 4
                              : latin <= 48 && middle.Length <= 2;
        return false;
    }

    public static IReadOnlyList<Candidate> Candidates(int[] ids, int[] emissions, SenseVoiceTokenizer tokenizer) {
        // Each frame's token needs its emission index, so both arrays must have equal length.
        if (ids.Length != emissions.Length) throw new ArgumentException("CTC定位长度无效");
        var raw = new StringBuilder();
        var tokenAt = new List<int>();
        var needsSpace = false;
        for (var f = 0; f < ids.Length; f++) {
            if (ids[f] < 0 || ids[f] >= tokenizer.Tokens.Length) continue;
            foreach (var ch in tokenizer.Tokens[ids[f]]) {
                // A '▁' or whitespace only requests a separator: a space goes before the next
                // character unless CjkBridge holds on both sides, and tokenAt gets a frame for
                // that space too, so indices into text and tokenAt stay aligned.
                if (ch == '▁' || char.IsWhiteSpace(ch)) { needsSpace = true; continue; }
                if (needsSpace && raw.Length > 0 && (!SenseVoiceTokenizer.CjkBridge(raw[^1]) || !SenseVoiceTokenizer.CjkBridge(ch))) { raw.Append(' '); tokenAt.Add(f); }
                needsSpace = false; raw.Append(ch); tokenAt.Add(f);
            }
        }
        var text = raw.ToString();
        var output = new List<Candidate>();
        void add(int start, int upper, bool cjk) {
            var sf = tokenAt[start]; var ef = tokenAt[upper - 1];
            // Drops a span whose first or last character shares a token frame with the character
            // just outside it, so a span never cuts a token; for English spans a whitespace
            // neighbour does not count.
            if ((start > 0 && tokenAt[start - 1] == sf && (cjk || !char.IsWhiteSpace(text[start - 1]))) ||
                (upper < text.Length && tokenAt[upper] == ef && (cjk || !char.IsWhiteSpace(text[upper]))))
                return;
            // Frame bounds are padded two emissions before and three after, then multiplied by 6;
            // emissions 10 and 14 give frames 48 to 102.
            output.Add(new(text[start..upper], start, upper, Math.Max(0, (emissions[sf] - 2) * 6), (emissions[ef] + 3) * 6));
        }
        for (var i = 0; i < text.Length;) {
            if (!char.IsAsciiLetter(text[i])) { i++; continue; }
            var s = i; while (i < text.Length && char.IsAsciiLetter(text[i])) i++;
            var len = i - s;
            // An English word is a candidate on its own and together with up
            // to two directly following ideographs.
            if (len is >= 1 and <= 48) {
                add(s, i, false);
                var upper = i; for (var extra = 0; extra < 2 && upper < text.Length && Ideograph(text[upper]); extra++) { upper++; add(s, upper, false); }
            }
        }
        for (var i = 0; i < text.Length;) {
            if (!Ideograph(text[i])) { i++; continue; }
            var s = i; while (i < text.Length && Ideograph(text[i])) i++;
            // Every start in an ideograph run gets windows of two, three and four characters that
            // fit inside the run, so a run of 5 yields 4 + 3 + 2 = 9 spans before add filters
            // them.
            for (var a = s; a < i; a++) for (var len = 2; len <= 4 && a + len <= i; len++) add(a, a + len, true);
        }
        return output;
    }
    /// <summary>
    /// Key is the lowercased canonical, so spellings that differ only in case compete as one word
    /// in Best.
    /// </summary>
    public static Prepared[] Prepare(IEnumerable<PronunciationExample> examples) =>
        examples.Where(e => e.Enabled && e.IsValid)
                .Select(e => new Prepared(e.Canonical, e.Canonical.ToLowerInvariant(), new(e.Features), e.HeardForm == "cjk")).ToArray();

    public static (string Text, double Distance)? Best(float[][] features, IReadOnlyList<Prepared> examples) {
        // Windows that are too short or too long are not compared.
        if (features.Length is < 8 or > 160) return null;
        var probe = new AcousticDtw.Sequence(features);
        // Keeps only each word's closest example, so several recordings of one hotword cannot make
        // it look ambiguous against itself.
        var bestByWord = new Dictionary<string, (string Canonical, double Distance)>();
        foreach (var example in examples) {
            var distance = AcousticDtw.Distance(probe, example.Sequence, 0.145);
            if (distance < (bestByWord.TryGetValue(example.Key, out var current) ? current.Distance : double.PositiveInfinity))
                bestByWord[example.Key] = (example.Canonical, distance);
        }
        var ranked = bestByWord.Values.OrderBy(x => x.Distance).ToArray();
        // Reject unknown words rather than accepting the least-bad known term.
        return ranked.Length > 0 && ranked[0].Distance <= MaximumDistance &&
               (ranked.Length == 1 || ranked[1].Distance - ranked[0].Distance >= AmbiguityMargin)
            ? ranked[0] : null;
    }

    public static (string Text, string[] Applied) Apply(string greedy, string final,
                                                         IReadOnlyList<Candidate> candidates,
                                                         float[][] bank, IReadOnlyList<Prepared> prepared) {
        // Without examples the final text is returned as is.
        if (prepared.Count == 0) return (final, Array.Empty<string>());
        IReadOnlyList<SequenceMatcher.Opcode>? unchanged = null;
        var frames = new AcousticDtw.FrameTable(bank);
        var found = new List<(int Start, int End, string Text, double Distance)>();
        // Candidates made only of ideographs are compared only with examples
        // that were themselves heard as Chinese characters.
        var cjkOnly = prepared.Where(e => e.HeardAsCjk).ToArray();
        foreach (var candidate in candidates) {
            var compared = candidate.Text.All(Ideograph) ? cjkOnly : prepared;
            // rows estimates the probe length as half the clamped frame count; a candidate is
            // compared only if some example's length is within a factor of two, e.g. 40 rows
            // allows examples of 20 to 80 rows.
            var lo = Math.Max(0, candidate.LowerFrame); var hi = Math.Min(bank.Length, candidate.UpperFrame);
            var rows = hi > lo ? (hi - lo + 1) / 2 : 0;
            if (!compared.Any(e => Math.Max(e.Sequence.Rows.Length, rows) <= 2 * Math.Min(e.Sequence.Rows.Length, rows))) continue;
            var best = Best(frames.Features(candidate.LowerFrame, candidate.UpperFrame), compared);
            // A match equal to the candidate's own text needs no change.
            if (best is null || best.Value.Text.Equals(candidate.Text, StringComparison.OrdinalIgnoreCase)) continue;
            // The greedy-to-final alignment is computed once, on first need, and only its equal
            // blocks are kept; a span is moved only when it lies wholly inside one, e.g. greedy
            // block 5–12 mapped to final 7–14 moves span 6–9 to 8–11.
            unchanged ??= new SequenceMatcher(greedy, final).Opcodes().Where(op => op.Tag == "equal").ToArray();
            var opcode = unchanged.FirstOrDefault(op => op.I1 <= candidate.Start && candidate.End <= op.I2);
            if (opcode is null) continue;
            var j1 = opcode.J1 + candidate.Start - opcode.I1;
            found.Add((j1, j1 + candidate.End - candidate.Start, best.Value.Text, best.Value.Distance));
        }
        var accepted = new List<(int Start, int End, string Text, double Distance)>();
        // Lowest distance wins overlaps, with the shorter span winning ties; any later overlapping
        // span is discarded.
        foreach (var x in found.OrderBy(x => x.Distance).ThenBy(x => x.End - x.Start))
            if (!accepted.Any(e => x.Start < e.End && e.Start < x.End)) accepted.Add(x);
        accepted.Sort((a, b) => a.Start.CompareTo(b.Start));
        var sb = new StringBuilder(final);
        // Replaces from the end so earlier start offsets stay valid as lengths change.
        foreach (var x in accepted.AsEnumerable().Reverse()) sb.Remove(x.Start, x.End - x.Start).Insert(x.Start, x.Text);
        return (sb.ToString(), accepted.Select(e => e.Text).ToArray());
    }
}
