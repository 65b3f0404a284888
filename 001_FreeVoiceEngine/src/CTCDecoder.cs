/*
 * Decodes a frames-by-vocabulary score matrix from a CTC model into token ids. Decode always
 * builds a greedy path from the first candidate of each frame, collapsing repeats and dropping
 * blank id 0. When a CharHotwordGraph is supplied, it also runs a prefix beam search over each
 * frame's native top-k tokens, steering hypotheses through the graph so that spelled hotwords gain
 * score. Prefixes share one parent-pointer tree.
 */
using System.Runtime.InteropServices;

namespace FreeVoice.Engine;

public sealed class CTCDecoder
{
    private int beamSize, topK;
    private double score;
    private CharHotwordGraph? graph;

    [DllImport("freevoice_native", EntryPoint = "freevoice_topk", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int TopKNative(float* row, int count, int k, int* ids);

    public CTCDecoder(int beamSize = 10, int topK = 6, double score = 3.0,
                      CharHotwordGraph? graph = null)
    { this.beamSize = beamSize; this.topK = topK; this.score = score; this.graph = graph; }

    /// <summary>
    /// Returns log(exp a + exp b), shifted by the larger value so the exponentials cannot overflow;
    /// for example, Lse(0, 0) = log 2 ≈ 0.693. Negative infinity returns early because -inf minus
    /// -inf would give NaN.
    /// </summary>
    private static double Lse(double a, double b)
    {
        if (double.IsNegativeInfinity(a)) return b;
        if (double.IsNegativeInfinity(b)) return a;
        double m = Math.Max(a, b);
        return m + Math.Log(Math.Exp(a - m) + Math.Exp(b - m));
    }

    public static int Argmax(ReadOnlySpan<float> row)
    {
        int best = 0;
        for (int i = 1; i < row.Length; i++) if (row[i] > row[best]) best = i;
        return best;
    }

    /// <summary>
    /// Pins the row and the result buffer, then asks the native routine for up to k indices. It
    /// must report exactly min(k, row.Length) written ids, or an exception is thrown.
    /// </summary>
    public static unsafe int[] TopCandidates(ReadOnlySpan<float> row, int k)
    {
        if (k <= 0 || row.IsEmpty) return [];
        if (k > 64) throw new ArgumentOutOfRangeException(nameof(k));
        KnfFbank.Initialize();
        var result = new int[Math.Min(k, row.Length)];
        fixed (float* values = &row.GetPinnableReference())
        fixed (int* ids = result)
            if (TopKNative(values, row.Length, k, ids) != result.Length)
                throw new InvalidOperationException("TopK native ABI失败");
        return result;
    }

    /// <summary>
    /// Each beam entry holds a prefix-tree node, a hotword graph node, the log scores of that
    /// prefix ending in blank (Pb) or in a token (Pnb), and its accumulated bonus. Rank and Order
    /// are filled only while sorting.
    /// </summary>
    private struct Hyp
    {
        public int Prefix, Node;
        public double Pb, Pnb, Bonus, Rank;
        public int Order;

        public Hyp(int prefix, int node, double pb, double pnb, double bonus)
        { Prefix = prefix; Node = node; Pb = pb; Pnb = pnb; Bonus = bonus; Rank = 0; Order = 0; }
    }

    /// <summary>
    /// logits is read row-major, with frame t starting at t * vocab. Frames before firstFrame are
    /// skipped, and timestamps are counted from firstFrame.
    /// </summary>
    public Decoding Decode(float[] logits, int totalFrames, int vocab, int firstFrame = 4)
    {
        var timestamps = new List<int>();
        var greedy = new List<int>();
        int prev = -1;
        // Entry 0 of the prefix tree is the empty prefix, with token -1.
        var parents = new List<int> { -1 };
        var tokens = new List<int> { -1 };
        var children = new Dictionary<long, int>();
        var beam = new List<Hyp> { new(0, 0, 0, double.NegativeInfinity, 0) };
        var next = new List<Hyp>(beamSize * (topK + 1));
        var index = new Dictionary<long, int>();
        int Child(int prefix, int token)
        {
            // Packs the parent id into the high 32 bits and the token into the low 32, so each
            // (prefix, token) pair maps to one tree node.
            long key = ((long)prefix << 32) | (uint)token;
            if (children.TryGetValue(key, out int id)) return id;
            int child = parents.Count;
            parents.Add(prefix);
            tokens.Add(token);
            children[key] = child;
            return child;
        }
        void Merge(int prefix, int node, double blank, double nonblank, double bonus)
        {
            // Hypotheses are keyed by both prefix and graph node, so the same text reached through
            // different hotword states stays separate. Duplicates add their probabilities and keep
            // the larger bonus.
            long key = ((long)prefix << 32) | (uint)node;
            if (index.TryGetValue(key, out int old))
            {
                var value = next[old];
                value.Pb = Lse(value.Pb, blank);
                value.Pnb = Lse(value.Pnb, nonblank);
                value.Bonus = Math.Max(value.Bonus, bonus);
                next[old] = value;
                return;
            }
            index[key] = next.Count;
            next.Add(new Hyp(prefix, node, blank, nonblank, bonus));
        }
        for (int t = firstFrame; t < totalFrames; t++)
        {
            var row = logits.AsSpan(t * vocab, vocab);
            int[] candidates = graph == null ? [Argmax(row)] : TopCandidates(row, topK);
            int best = candidates[0];
            // A token is emitted only when it differs from the previous frame's choice and is not
            // blank. For example, the frames a, a, blank, a yield two a's.
            if (best != prev && best != 0) { greedy.Add(best); timestamps.Add(t - firstFrame); }
            prev = best;
            if (graph == null) continue;
            double blankScore = row[0];
            next.Clear(); index.Clear();
            foreach (var hyp in beam)
            {
                double total = Lse(hyp.Pb, hyp.Pnb);
                Merge(hyp.Prefix, hyp.Node, total + blankScore, double.NegativeInfinity, hyp.Bonus);
                int last = tokens[hyp.Prefix];
                foreach (int candidate in candidates)
                {
                    if (candidate == 0) continue;
                    double value = logits[t * vocab + candidate];
                    // A repeated token folds into the same prefix when the previous emission was
                    // non-blank. Only a path that ended in blank may start a new copy of that
                    // token.
                    if (candidate == last)
                    {
                        Merge(hyp.Prefix, hyp.Node, double.NegativeInfinity, hyp.Pnb + value, hyp.Bonus);
                        if (!double.IsNegativeInfinity(hyp.Pb))
                        {
                            var (node, bonus) = graph.Step(hyp.Node, candidate, score);
                            Merge(Child(hyp.Prefix, candidate), node, double.NegativeInfinity,
                                  hyp.Pb + value, hyp.Bonus + bonus);
                        }
                        continue;
                    }
                    var (target, delta) = graph.Step(hyp.Node, candidate, score);
                    Merge(Child(hyp.Prefix, candidate), target, double.NegativeInfinity,
                          total + value, hyp.Bonus + delta);
                }
            }
            for (int i = 0; i < next.Count; i++)
            {
                var hyp = next[i];
                hyp.Rank = Lse(hyp.Pb, hyp.Pnb) + hyp.Bonus;
                hyp.Order = i;
                next[i] = hyp;
            }
            // List.Sort is not stable, so equal ranks fall back to insertion order, with the
            // highest rank first.
            next.Sort((a, b) => a.Rank == b.Rank ? a.Order.CompareTo(b.Order) : b.Rank.CompareTo(a.Rank));
            beam.Clear();
            for (int i = 0; i < Math.Min(beamSize, next.Count); i++) beam.Add(next[i]);
        }
        if (graph == null)
            return new Decoding(greedy.ToArray(), greedy.ToArray(), timestamps.ToArray());
        int pick = 0; double bestRank = double.NegativeInfinity;
        for (int i = 0; i < beam.Count; i++)
        {
            var hyp = beam[i];
            // The final pick adds Finish, which charges hypotheses that stopped inside an
            // unfinished hotword.
            double rank = Lse(hyp.Pb, hyp.Pnb) + hyp.Bonus + graph.Finish(hyp.Node, score);
            if (rank > bestRank) { bestRank = rank; pick = i; }
        }
        var result = new List<int>();
        for (int prefix = beam[pick].Prefix; prefix > 0; prefix = parents[prefix])
            result.Add(tokens[prefix]);
        result.Reverse();
        return new Decoding(result.ToArray(), greedy.ToArray(), timestamps.ToArray());
    }

    public record Decoding(int[] Beam, int[] Greedy, int[] Emissions);
}
