/*
 * Pure checks that decide when delivered text can be read back and whether an edit to it is a
 * single replaced word.
 */
namespace FreeVoice.Windows;

public static class CorrectionRangePolicy
{
    /// <summary>True only when the caret has advanced from a valid origin by exactly the delivered length.</summary>
    public static bool CanReadDeliveredRange(int origin, int currentCaret, int deliveredLength)
        => origin >= 0 && deliveredLength > 0 && (long)currentCaret - origin == deliveredLength;

    /// <summary>
    /// Example: 10 gives 58 and 300 gives 256; checked makes an overflowing length throw.
    /// </summary>
    public static int ReadLimit(int deliveredLength) => Math.Min(256, checked(deliveredLength + 48));

    /// <summary>Returns only a one-word morphological replacement inside the pasted range.</summary>
    public static (string Original, string Replacement)? ChangedWord(string inserted, string text)
    {
        // Returns null for unchanged or empty text, or text grown by over 48 characters.
        if (text == inserted || text.Length > inserted.Length + 48 || text.Length == 0) return null;
        int prefix = 0;
        while (prefix < Math.Min(inserted.Length, text.Length) && inserted[prefix] == text[prefix]) prefix++;
        int suffix = 0;
        while (suffix < Math.Min(inserted.Length, text.Length) - prefix
               && inserted[inserted.Length - suffix - 1] == text[text.Length - suffix - 1]) suffix++;
        while (prefix > 0 && char.IsAsciiLetter(inserted[prefix - 1]) && char.IsAsciiLetter(text[prefix - 1])) prefix--;
        while (suffix > 0 && char.IsAsciiLetter(inserted[inserted.Length - suffix]) && char.IsAsciiLetter(text[text.Length - suffix])) suffix--;
        string original = inserted[prefix..^suffix];
        string replacement = text[prefix..^suffix];
        // Requires a replacement of 3 to 48 ASCII letters and an original of 1 to 47 characters.
        return replacement.Length is >= 3 and <= 48 && replacement.All(char.IsAsciiLetter) && original.Length > 0 && original.Length < 48
            ? (original, replacement) : null;
    }
}
