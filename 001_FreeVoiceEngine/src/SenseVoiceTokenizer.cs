/*
 * Converts SentencePiece ids back to text using a vocabulary read from a file of "token id" lines.
 * Detokenize joins tokens, turns '▁' into spaces, collapses and trims whitespace, then drops each
 * space flanked on both sides by CJK characters or Chinese punctuation.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace FreeVoice.Engine;

/// <summary>SentencePiece id→text：合并空白，并去掉两侧均为CJK字符或中文标点的空格。</summary>
public sealed class SenseVoiceTokenizer {
    public string[] Tokens { get; }
    private static string[] ReadTokens(string file) {
        List<string> tokens = [];
        foreach (string line in File.ReadLines(file).Where(l => l.Length > 0)) {
            // Splitting at the last space lets tokens contain spaces; ids must run 0, 1, 2 in file
            // order, so a token's index equals its id.
            int split = line.LastIndexOf(' ');
            if (split <= 0 || !int.TryParse(line.AsSpan(split + 1), out int id) || id != tokens.Count)
                throw new InvalidDataException("词表token ID缺失或顺序无效");
            tokens.Add(line[..split]);
        }
        return tokens.Count == 0 ? throw new InvalidDataException("词表为空") : tokens.ToArray();
    }
    public SenseVoiceTokenizer(string file) : this(ReadTokens(file)) { }
    public SenseVoiceTokenizer(string[] tokens) { Tokens = tokens; }
    internal static bool CjkBridge(char c) => "，。？！、".Contains(c) || (c is >= '\u4e00' and <= '\u9fff');
    public string Detokenize(IEnumerable<int> ids) {
        // Ids outside the vocabulary contribute nothing.
        string text = Regex.Replace(string.Concat(ids.Select(id => id >= 0 && id < Tokens.Length ? Tokens[id] : "")).Replace('▁', ' '), @"\s+", " ").Trim();
        StringBuilder output = new();
        // For example "你 好" becomes "你好", while "hi 你" keeps its space.
        for (int i = 0; i < text.Length; i++) if (text[i] != ' ' || i <= 0 || i + 1 >= text.Length
            || !CjkBridge(text[i - 1]) || !CjkBridge(text[i + 1])) output.Append(text[i]);
        return output.ToString();
    }
}
