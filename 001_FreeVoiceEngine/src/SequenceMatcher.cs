/*
 * Computes the edit steps that turn the source string into the target string. Opcodes indexes
 * where each target character occurs, then repeatedly asks Longest for the longest common run
 * inside a region and splits the region around it, using an explicit stack. The runs are sorted
 * and touching runs are fused. The gaps between runs become replace, delete or insert steps,
 * placed around the equal steps.
 */
namespace FreeVoice.Engine;

public sealed class SequenceMatcher
{
    string source, target;

    public SequenceMatcher(string a, string b)
    {
        this.source = a;
        this.target = b;
    }

    public IReadOnlyList<Opcode> Opcodes()
    {
        // Maps each target character to its positions in ascending order. The continue and break
        // in Longest depend on that order.
        var map = new Dictionary<char, List<int>>();
        for (var i = 0; i < target.Length; i++)
        {
            if (!map.TryGetValue(target[i], out var positions))
                map[target[i]] = positions = [];
            positions.Add(i);
        }

        // Each pending region is a half-open source range a0..a1 paired with a half-open target
        // range b0..b1 that is still to be matched.
        var pending = new Stack<(int a0, int a1, int b0, int b1)>();
        pending.Push((0, source.Length, 0, target.Length));
        var blocks = new List<(int a, int b, int size)>();
        while (pending.TryPop(out var region))
        {
            var (ai, bi, size) = Longest(region.a0, region.a1, region.b0, region.b1, map);
            if (size > 0)
            {
                blocks.Add((ai, bi, size));
                // The left and right remainders are searched separately, so blocks never cross and
                // keep the same order in both strings.
                pending.Push((region.a0, ai, region.b0, bi));
                pending.Push((ai + size, region.a1, bi + size, region.b1));
            }
        }

        blocks.Sort((x, y) => x.a != y.a ? x.a.CompareTo(y.a) : x.b.CompareTo(y.b));
        var merged = new List<(int a, int b, int size)>();
        foreach (var block in blocks)
        {
            if (merged.Count > 0 &&
                merged[^1].a + merged[^1].size == block.a &&
                merged[^1].b + merged[^1].size == block.b)
                merged[^1] = (merged[^1].a, merged[^1].b, merged[^1].size + block.size);
            else
                merged.Add(block);
        }
        // A zero-size sentinel at both string ends makes the loop below emit any trailing
        // difference. For two empty strings it is the only entry, and no opcode results.
        merged.Add((source.Length, target.Length, 0));

        var result = new List<Opcode>();
        var currentA = 0;
        var currentB = 0;
        foreach (var (blockA, blockB, size) in merged)
        {
            // For example, source "abc" and target "abd" give the merged block (0,0,2) and the
            // sentinel (3,3,0). These emit equal 0..2/0..2 and then replace 2..3/2..3.
            var tag = currentA < blockA
                        ? currentB < blockB ? "replace" : "delete"
                        : currentB < blockB ? "insert" : "";
            if (tag != "")
                result.Add(new(tag, currentA, blockA, currentB, blockB));
            if (size > 0)
                result.Add(new("equal", blockA, blockA + size, blockB, blockB + size));
            currentA = blockA + size;
            currentB = blockB + size;
        }
        return result;
    }

    (int a, int b, int size) Longest(
        int al,
        int ah,
        int bl,
        int bh,
        Dictionary<char, List<int>> map)
    {
        var bestA = al;
        var bestB = bl;
        var bestSize = 0;
        var previous = new Dictionary<int, int>();
        for (var ai = al; ai < ah; ai++)
        {
            var current = new Dictionary<int, int>();
            if (map.TryGetValue(source[ai], out var positions))
            {
                foreach (var bi in positions)
                {
                    if (bi < bl) continue;
                    if (bi >= bh) break;
                    // previous holds the lengths of runs ending at the prior source index, so a
                    // match at bi extends the run ending at bi-1. The strict greater-than below
                    // keeps the earliest source index on ties.
                    var size = previous.GetValueOrDefault(bi - 1) + 1;
                    current[bi] = size;
                    if (size > bestSize)
                    {
                        bestA = ai - size + 1;
                        bestB = bi - size + 1;
                        bestSize = size;
                    }
                }
            }
            previous = current;
        }
        while (bestA > al && bestB > bl && source[bestA - 1] == target[bestB - 1])
        {
            bestA--;
            bestB--;
            bestSize++;
        }
        while (bestA + bestSize < ah && bestB + bestSize < bh &&
               source[bestA + bestSize] == target[bestB + bestSize])
            bestSize++;
        return (bestA, bestB, bestSize);
    }

    public record Opcode(string Tag, int I1, int I2, int J1, int J2);
}
