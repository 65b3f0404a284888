/*
 * Normalizes the text with TextPostProcessor.Process, then finds case-insensitive regex matches
 * for every alias of each eligible entry and records them as hits. It keeps a non-overlapping set
 * of hits chosen by rank and writes each entry's canonical spelling in place of its matched span.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace FreeVoice.Engine;

/// <summary>Exact ordered correction from enabled ExactMatchOnly non-personal entries only; custom before
/// other categories, then longest alias, then newest wins.</summary>
public static class LocalTextCorrection
{
    private record Hit(int Start, int Length, string Canonical, int Priority, int AliasLength, DateTimeOffset UpdatedAt);

    /// <summary>Normalizes the text, then replaces exact alias matches with their canonical spelling.</summary>
    public static string Apply(string raw, IReadOnlyList<GlossaryEntry> entries)
    {
        string text = TextPostProcessor.Process(raw);
        var hits = new List<Hit>();
        foreach (GlossaryEntry entry in entries.Where(e => e.Enabled && e.ExactMatchOnly && e.Category != "personal"))
        {
            foreach (string alias in entry.Aliases.Where(a => a.Length > 0))
            {
                // Each whitespace-separated piece of the alias is escaped and joined with \s*, so
                // "open ai" also matches "openai".
                string pattern = string.Join(@"\s*", Regex.Split(alias, @"\s+").Where(s => s.Length > 0).Select(Regex.Escape));
                // The lookarounds are added only at ASCII letter or digit ends, so "GPT" does not
                // match inside "GPT4".
                if (char.IsAsciiLetterOrDigit(alias[0])) pattern = @"(?<![a-zA-Z0-9])" + pattern;
                if (char.IsAsciiLetterOrDigit(alias[^1])) pattern += @"(?![a-zA-Z0-9])";
                foreach (Match match in Regex.Matches(text, pattern,
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    // Text already spelled exactly as the canonical form adds no hit, so it claims
                    // no span.
                    if (match.Value != entry.Canonical)
                        hits.Add(new(match.Index, match.Length, entry.Canonical,
                            entry.Category == "custom" ? 1 : 2, alias.Length, entry.UpdatedAt));
                }
            }
        }

        var selected = new List<Hit>();
        // Greedy pick: custom hits (1) beat others (2), then longer aliases, newer UpdatedAt and
        // earlier starts. A hit is kept only if it overlaps no hit already kept.
        foreach (Hit hit in hits.OrderBy(h => h.Priority).ThenByDescending(h => h.AliasLength)
            .ThenByDescending(h => h.UpdatedAt).ThenBy(h => h.Start))
            if (!selected.Any(w => hit.Start < w.Start + w.Length && w.Start < hit.Start + hit.Length)) selected.Add(hit);

        var builder = new StringBuilder(text);
        // Replacing from the rightmost start keeps the offsets of earlier hits valid when lengths
        // change.
        foreach (Hit hit in selected.OrderByDescending(h => h.Start))
            builder.Remove(hit.Start, hit.Length).Insert(hit.Start, hit.Canonical);
        return builder.ToString();
    }
}
