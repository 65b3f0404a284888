/*
 * Builds a character trie of hotwords and scores token sequences as they spell those words. Step
 * walks the runes of a token's text through the trie, giving a bonus for each matched rune and a
 * larger one when a leaf word completes. Finish takes back the credit of a match left open.
 */
namespace FreeVoice.Engine;

public sealed class CharHotwordGraph
{
    private readonly List<Dictionary<int, int>> children;
    private readonly List<int> depth;
    private readonly List<bool> end;
    private readonly int[][] pieces;
    private readonly double partial;

    public CharHotwordGraph(IReadOnlyList<string> words, IReadOnlyList<string> tokens,
                            double partialRatio = 0.3)
    {
        children = [new Dictionary<int, int>()];
        depth = [0];
        end = [false];
        partial = partialRatio;
        foreach (var word in words)
        {
            int node = 0;
            foreach (var rune in HotwordAcceptance.Key(word).EnumerateRunes())
            {
                if (!children[node].TryGetValue(rune.Value, out var next))
                {
                    next = children.Count;
                    children[node][rune.Value] = next;
                    children.Add([]);
                    depth.Add(depth[node] + 1);
                    end.Add(false);
                }
                node = next;
            }
            end[node] = true;
        }
        // Tokens starting with '<' get no runes, so Step leaves the node unchanged with zero
        // bonus.
        pieces = tokens.Select(t => t.StartsWith('<')
                ? []
                : HotwordAcceptance.Key(t).EnumerateRunes().Select(r => r.Value).ToArray()).ToArray();
    }

    public (int Node, double Bonus) Step(int node, int token, double score)
    {
        double unit = score / 3 * partial;
        double bonus = 0;
        if (token < 0 || token >= pieces.Length)
            return (node, 0);
        foreach (int piece in pieces[token])
        {
            if (children[node].TryGetValue(piece, out var child))
            {
                if (end[child] && children[child].Count == 0)
                {
                    // With score 3 and partial 0.3, unit is 0.3 and unit / partial is 1.
                    // Completing a two-rune word adds 0.3 + 2 * 0.7 + 1 = 2.7 to the 0.3 already
                    // earned, giving 3.0 in total, which equals (depth + 1) * score / 3.
                    bonus += unit + depth[child] * (unit / partial - unit) + unit / partial;
                    node = 0;
                }
                else { node = child; bonus += unit; }
            }
            else
            {
                // Takes back the unit credit earned along the abandoned path, then retries this
                // rune from the root, where a one-rune word completes at once.
                bonus -= depth[node] * unit;
                if (!children[0].TryGetValue(piece, out child)) node = 0;
                else if (end[child] && children[child].Count == 0) { bonus += unit + depth[child] * (unit / partial - unit) + unit / partial; node = 0; }
                else { node = child; bonus += unit; }
            }
        }
        return (node, bonus);
    }

    public double Finish(int node, double score) =>
        node == 0 || !end[node] ? -depth[node] * score / 3 * partial : 0;
}
