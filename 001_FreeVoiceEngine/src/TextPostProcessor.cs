/*
 * Strips <|...|> tags and collapses whitespace. It removes spaces between CJK characters and
 * around full-width punctuation, and puts one space between CJK or Hangul and Latin letters.
 */
using System.Text.RegularExpressions;

namespace FreeVoice.Engine;

public static class TextPostProcessor
{
    private const string Cjk = @"\u4E00-\u9FFF\u3400-\u4DBF\u3040-\u309F\u30A0-\u30FF";
    private const string AllCjk = @"\u4E00-\u9FFF\u3400-\u4DBF\u3040-\u309F\u30A0-\u30FF\uAC00-\uD7AF";
    private const string Punct = "，。！？；：、（）「」『』《》【】〈〉…—～·";

    public static string Process(string text)
    {
        text = Regex.Replace(text, @"<\|[^|<>]*\|>", "");
        text = Regex.Replace(text, @"[\s\u3000]+", " ");
        while (true)
        {
            // One pass consumes the second character, so "中 文 字" becomes "中文 字"; the loop repeats
            // until nothing changes.
            string next = Regex.Replace(text, $"([{Cjk}])\\s+([{Cjk}])", "$1$2");
            if (next == text) break;
            text = next;
        }
        text = Regex.Replace(text, $@"\s+([{Punct}])", "$1");
        text = Regex.Replace(text, $@"([{Punct}])\s+(?=[{AllCjk}])", "$1");
        text = Regex.Replace(text, $"([{AllCjk}])([A-Za-z])", "$1 $2");
        text = Regex.Replace(text, $"([A-Za-z])([{AllCjk}])", "$1 $2");
        return Regex.Replace(text, @"\s+", " ").Trim();
    }
}
