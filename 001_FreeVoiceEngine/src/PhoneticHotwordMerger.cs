/*
 * Replaces runs of English letters in a transcription with a configured hotword when they sound
 * like it but are not already a known spelling. The constructor builds three lookups from the word
 * lists: an index from pronunciation code to phonetic spelling, a set of letter-only lowercase
 * keys, and a map from each key to its first spelling. Merge scans letter runs left to right,
 * trying two adjacent runs before one. It accepts a match only through the code index plus length,
 * initial-letter and edit-distance checks, and EditDistance supplies the last of these.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FreeVoice.Engine;

/// <summary>
/// Recovers short English hotwords from phonetically similar transcriptions
/// without rewriting ordinary Chinese text.  Exact (normalised) words always win; a
/// phonetic match must be unique, close and initial-letter compatible.
/// </summary>
public sealed class PhoneticHotwordMerger {
    /// <summary>
    /// Maps each code from DoubleMetaphone.Primary that is at least three characters long to the
    /// single phonetic spelling behind it; a code shared by different spellings is dropped, so a
    /// lookup never has to choose between rivals.
    /// </summary>
    private readonly Dictionary<string, string> byCode;
    /// <summary>
    /// Letter-only lowercase forms of every word and phonetic word; a heard span equal to one of
    /// them is left as written.
    /// </summary>
    private readonly HashSet<string> normalized;
    private readonly Dictionary<string, string> canonical;

    /// <summary>
    /// Keeps only ASCII letters, so "Open AI." becomes "OpenAI"; keys and comparisons therefore
    /// ignore spaces, dots and digits.
    /// </summary>
    private static string Letters(string s) => new(s.Where(char.IsAsciiLetter).ToArray());

    public PhoneticHotwordMerger(IReadOnlyList<string> words, IReadOnlyList<string> phoneticWords) {
        // Several spellings can share a code.  Keep only an unambiguous
        // pronunciation signature.
        byCode = phoneticWords
            .Where(w => w.All(c => char.IsAsciiLetter(c) || char.IsWhiteSpace(c) || c == '.')
                     && Letters(w).Length >= 4)
            .GroupBy(w => DoubleMetaphone.Primary(Letters(w)))
            .Where(g => g.Key.Length >= 3 && g.Distinct().Count() == 1)
            .ToDictionary(g => g.Key, g => g.First());
        normalized = new HashSet<string>(words.Concat(phoneticWords)
                                              .Select(w => Letters(w).ToLowerInvariant())
                                              .Where(k => k.Length > 0));
        // Only the first spelling of each letter key is kept; Merge uses it to extend a match,
        // e.g. phonetic "Open" followed by the run "AI" looks up the key "openai".
        canonical = words.Concat(phoneticWords)
                         .GroupBy(w => Letters(w).ToLowerInvariant())
                         .Where(g => g.Key.Length > 0)
                         .ToDictionary(g => g.Key, g => g.First());
    }

    /// <summary>
    /// Levenshtein distance kept in two rows: row holds costs for the previous prefix of a and next
    /// for the current one, and each cell takes the cheapest of deletion, insertion or
    /// substitution; "kitten" against "sitting" gives 3.
    /// </summary>
    public static int EditDistance(string a, string b) {
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++) {
            var next = new int[b.Length + 1];
            next[0] = i;
            for (var j = 1; j <= b.Length; j++)
                next[j] = Math.Min(row[j] + 1, Math.Min(next[j - 1] + 1, row[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1)));
            row = next;
        }
        return row[^1];
    }

    public (string Text, string[] Words) Merge(string text) {
        // With no usable pronunciation code nothing can match, so the text is returned unchanged.
        if (byCode.Count == 0) return (text, Array.Empty<string>());
        var matches = Regex.Matches(text, "[a-zA-Z]+").Cast<Match>().ToArray();
        var output = new StringBuilder();
        var used = new List<string>();
        var start = 0; var i = 0;
        while (i < matches.Length) {
            var merged = false;
            // The pair is tried first so a word split by the recogniser can merge back; it is
            // skipped unless only whitespace separates the two runs.
            foreach (var size in new[] { 2, 1 }) {
                if (i + size > matches.Length) continue;
                var first = matches[i]; var last = matches[i + size - 1];
                if (size == 2 && !text[(first.Index + first.Length)..last.Index].All(char.IsWhiteSpace)) continue;
                var heard = Letters(text[first.Index..(last.Index + last.Length)]);
                // A known spelling stops the search at this position, so exact words are never
                // rewritten and the position simply advances.
                if (normalized.Contains(heard.ToLowerInvariant())) break;
                if (!byCode.TryGetValue(DoubleMetaphone.Primary(heard), out var word)) continue;
                var phonetic = Letters(word);
                // Requires lengths within a 3:4 ratio, equal first letters, and an edit distance
                // of at most a third of the longer length; 6 heard letters against 7 passes the
                // ratio (6 ≥ 5.25) and allows distance 2 (6 ≤ 7) but not 3.
                if (heard.Length < 0.75 * phonetic.Length || phonetic.Length < 0.75 * heard.Length ||
                    char.ToLowerInvariant(heard[0]) != char.ToLowerInvariant(phonetic[0]) ||
                    EditDistance(heard.ToLowerInvariant(), phonetic.ToLowerInvariant()) * 3 > Math.Max(heard.Length, phonetic.Length))
                    continue;
                var sourceEnd = last.Index + last.Length; var consumed = size;
                // If the next run, separated only by whitespace, joins the match into a known key
                // whose spelling starts with it, that run is consumed too and the longer spelling
                // replaces both.
                if (i + size < matches.Length) {
                    var following = matches[i + size];
                    if (text[sourceEnd..following.Index].All(char.IsWhiteSpace) &&
                        canonical.TryGetValue((phonetic + following.Value).ToLowerInvariant(), out var combined) &&
                        Letters(combined).StartsWith(phonetic, StringComparison.OrdinalIgnoreCase)) {
                        word = combined; sourceEnd = following.Index + following.Length; consumed++;
                    }
                }
                // Copies the untouched text since the previous replacement, then the hotword;
                // start moves past the consumed source so it is not copied twice.
                output.Append(text[start..first.Index]).Append(word);
                if (!used.Contains(word)) used.Add(word);
                start = sourceEnd; i += consumed; merged = true; break;
            }
            // No match here: move on one run, and its text is copied later through start.
            if (!merged) i++;
        }
        output.Append(text[start..]);
        return (output.ToString(), used.ToArray());
    }
}
