/*
 * Decides which hotword corrections from a biased or beam decode may be merged into the greedy
 * transcript. Each word gets a key with whitespace and '▁' removed and lowercased; a key
 * containing ASCII letters also gets a 26-bit letter mask that skips texts lacking any of its
 * letters, plus a cached case-insensitive regex that may not touch other letters. Hits counts
 * occurrences per word, Canon rewrites loose spellings of Latin words into their listed form, and
 * Accept diffs greedy against biased text, takes biased spans only where they overlap a hotword
 * that gained hits, then rechecks and canonicalizes. Both static caches are shared across threads
 * and cleared after 4096 entries.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace FreeVoice.Engine;

/// <summary>热词对N-best结果的一次性后偏置验收：复刻hotword_canon规范化与差异匹配。</summary>
public static class HotwordAcceptance {
    private static readonly ConcurrentDictionary<string, WordInfo> wordInfo = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<(string Word, bool Tolerant), Regex> patterns = new();

    /// <summary>
    /// Per-word cache: the key, whether the key has any ASCII letter, its letter mask, and an
    /// evaluator that returns the word exactly as listed for every match.
    /// </summary>
    private sealed record WordInfo(string Key, bool Latin, uint Letters, MatchEvaluator Replace);
    public static string Key(string s) => new string(s.Where(c => !char.IsWhiteSpace(c) && c != '▁').ToArray()).ToLowerInvariant();
    /// <summary>
    /// Case-insensitive duplicates keep their first spelling; longer words come first, so Canon
    /// rewrites them before shorter words they may contain.
    /// </summary>
    public static string[] NormalizeWords(IEnumerable<string> words) => words.Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Length).ThenBy(x => x, StringComparer.Ordinal).ToArray();
    private static WordInfo Info(string word) {
        if (wordInfo.Count > 4096) wordInfo.Clear(); // 避免内存缓存无界增长。
        return wordInfo.GetOrAdd(word, static w => {
            string key = Key(w); uint letters = 0;
            // Bit n marks letter 'a'+n; for example key "git" sets bits 6, 8 and 19.
            foreach (char c in key) if (c is >= 'a' and <= 'z') letters |= 1u << (c - 'a');
            return new WordInfo(key, letters != 0, letters, _ => w);
        });
    }

    /// <summary>
    /// Case-folded letter mask of the text; the uint.MaxValue result passes every mask test, so no
    /// word is filtered out.
    /// </summary>
    private static uint TextLetters(string text) {
        uint letters = 0;
        foreach (char c in text)
            if (c is >= 'a' and <= 'z') letters |= 1u << (c - 'a');
            else if (c is >= 'A' and <= 'Z') letters |= 1u << (c - 'A');
            else if (c > 127 && !(c is >= '\u4e00' and <= '\u9fff') && !char.IsWhiteSpace(c) && !char.IsPunctuation(c))
                return uint.MaxValue; // 无法在Latin位计数表达时不做预筛选。
        return letters;
    }
    private static bool Latin(string word) => Info(word).Latin;
    /// <summary>
    /// Tolerant patterns allow whitespace between key characters, so "gpt" becomes g\s*p\s*t and
    /// also matches "G P T".
    /// </summary>
    private static string Pattern(string word, bool tolerant) => (Latin(word) ? @"(?<![a-z])" : "")
        + (tolerant ? string.Join(@"\s*", Key(word).Select(c => Regex.Escape(c.ToString()))) : Regex.Escape(word))
        + (Latin(word) ? @"(?![a-z])" : "");
    private static Regex Matcher(string word, bool tolerant) {
        if (patterns.Count > 4096) patterns.Clear(); // 虽然ConcurrentDictionary天然线程安全，但热词表不应演变成无界内存缓存。
        // 线程安全的逐模式缓存只节省构建开销，不改变任何匹配语义。
        return patterns.GetOrAdd((word, tolerant), key => new Regex(Pattern(key.Word, key.Tolerant),
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant));
    }

    /// <summary>使用与后偏置完全相同的规则统计每个热词命中数，供验收复用。</summary>
    public static Dictionary<string, int> Hits(string text, IReadOnlyList<string> words) {
        uint letters = TextLetters(text);
        Dictionary<string, int> hits = new();
        foreach (string w in words) {
            WordInfo info = Info(w);
            // Skips words with an empty key or with a letter that never occurs in the text.
            if (info.Key.Length == 0 || (info.Letters & letters) != info.Letters) continue;
            // Latin words use the tolerant regex; other words count literal key occurrences in the
            // text after removing whitespace and lowercasing.
            int count = info.Latin
                ? Matcher(w, true).Count(text)
                : Regex.Count(new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant(), Regex.Escape(info.Key));
            if (count > 0) hits[w] = count;
        }
        return hits;
    }

    /// <summary>beam与greedy相同时直接返回greedy；否则先规范化beam再验收。</summary>
    internal static (string Text, string[] Words) AcceptBeam(string greedy, string beam, IReadOnlyList<string> words)
        => beam == greedy ? (greedy, Array.Empty<string>()) : Accept(greedy, Canon(beam, words, false), words);
    public static string Canon(string text, IReadOnlyList<string> words, bool tolerant) {
        uint letters = TextLetters(text);
        foreach (string w in words) { // hotwords短而固定；每次替换执行的是O(文本)正则。
            WordInfo info = Info(w);
            if (!info.Latin || (info.Letters & letters) != info.Letters) continue;
            string next = Matcher(w, tolerant).Replace(text, info.Replace);
            // The mask is recomputed only when Replace produced a new string, because a rewrite
            // can change which later words pass the filter.
            if (!ReferenceEquals(text, next)) letters = TextLetters(next);
            text = next;
        }
        return text;
    }

    /// <summary>返回最终文本与被实际补入的规范热词。</summary>
    public static (string Text, string[] Words) Accept(string greedy, string biased, IReadOnlyList<string> words) {
        if (greedy == biased) return (greedy, Array.Empty<string>());
        Dictionary<string, int> hg = Hits(greedy, words);
        // Candidates are hotwords seen more often in the biased text than in greedy.
        string[] mentioned = Hits(biased, words).Where(p => p.Value > hg.GetValueOrDefault(p.Key)).Select(p => p.Key).ToArray();
        if (mentioned.Length == 0) return (greedy, Array.Empty<string>());
        Match[] matches = mentioned.SelectMany(w => Matcher(w, true).Matches(biased).Cast<Match>()).ToArray();
        StringBuilder output = new();
        foreach (SequenceMatcher.Opcode op in new SequenceMatcher(greedy, biased).Opcodes()) {
            // Protected when the biased range overlaps a match, or when that range is empty and
            // its position lies inside or on the edge of one.
            bool protectedByHotword = matches.Any(m => op.J1 < m.Index + m.Length && m.Index < op.J2
                || op.J1 == op.J2 && m.Index <= op.J1 && op.J1 <= m.Index + m.Length);
            // Equal and unprotected spans keep the greedy text; only protected changes take the
            // biased text.
            output.Append(op.Tag == "equal" || !protectedByHotword ? greedy[op.I1..op.I2] : biased[op.J1..op.J2]);
        }
        string text = output.ToString();
        Dictionary<string, int> hr = Hits(text, words);
        // Only words whose count actually rose in the merged text are reported; if none did,
        // greedy is returned unchanged.
        string[] used = mentioned.Where(w => hr.GetValueOrDefault(w) > hg.GetValueOrDefault(w)).ToArray();
        return used.Length == 0 ? (greedy, Array.Empty<string>()) : (Canon(text, words, true), used);
    }
}
