/*
 * Builds a dictionary table's row layout from a design contract by locating the search box, the
 * first word row and its cells, and the row divider. It also orders dictionary entries for
 * display: case-insensitive filtering, then just-saved words first, user words next, then by
 * canonical text.
 */
namespace FreeVoice.Windows;

using System.Windows;

public sealed record DictionaryPresentation(
    DesignNode Search,
    DesignNode Placeholder,
    DesignNode SearchIcon,
    DesignNode Word,
    DesignNode Source,
    DesignNode Enabled,
    DesignNode More,
    DesignNode Divider,
    double RowHeight,
    IReadOnlyList<DesignNode> WordRows)
{
    public double X => Word.X;
    public double Y => Word.Y;
    public double Width => Divider.W;
    /// <summary>
    /// The left inset (Word.X - Search.X) is reserved before the next column. For example, with
    /// Search.X=40, Word.X=56 and Source.X=300, this gives 300-56-16=228.
    /// </summary>
    public double WordMaximumWidth => Source.X - Word.X - (Word.X - Search.X);
    public double SourceMaximumWidth => Enabled.X - Source.X - (Word.X - Search.X);

    /// <summary>
    /// Indexes past the last style reuse the last one. An empty WordRows makes Clamp throw, because
    /// its minimum exceeds its maximum.
    /// </summary>
    public DesignNode WordStyle(int index) => WordRows[Math.Clamp(index, 0, WordRows.Count - 1)];
    public static DictionaryPresentation From(DesignContract contract)
    {
        var nodes = contract.Nodes;
        var search = nodes.First(n => n.Name == "搜索词语" && n.Type == "INSTANCE");
        var placeholder = nodes.First(n => n.Parent == search.Id && n.Type == "TEXT");
        var icon = nodes.First(n => n.Name == "FV/Icon/search");
        var table = nodes.First(n => n.Name == "词典表格");
        // The header line is the topmost one-pixel-high rectangle in the table. Each First call
        // here throws if no node matches.
        var header = nodes.Where(n => n.Parent == table.Id && n.Type == "RECTANGLE" && n.H == 1).OrderBy(n => n.Y).First();
        var word = nodes.Where(n => n.Parent == table.Id && n.Type == "TEXT" && n.X == header.X && n.Y > header.Y).OrderBy(n => n.Y).First();
        // Later cells must start within the first word row's vertical band, so they belong to the
        // same row.
        var source = nodes.Where(n => n.Parent == table.Id && n.Type == "TEXT" && n.X > word.X && n.Y >= word.Y && n.Y < word.Y + word.H).OrderBy(n => n.X).First();
        var enabled = nodes.First(n => n.Parent == table.Id && n.Name == "声场/开关" && n.Y >= word.Y && n.Y < word.Y + word.H);
        var more = nodes.First(n => n.Parent == table.Id && n.Name == "FV/Icon/dots" && n.Y >= word.Y && n.Y < word.Y + word.H);
        var divider = nodes.Where(n => n.Parent == table.Id && n.Type == "RECTANGLE" && n.H == 1 && n.Y > word.Y).OrderBy(n => n.Y).First();
        var words = nodes.Where(n => n.Parent == table.Id && n.Type == "TEXT" && n.X == word.X && n.Y >= word.Y).OrderBy(n => n.Y).ToArray();
        // Row height is the spacing between the first two word texts. Fewer than two word rows
        // throws.
        return new(search, placeholder, icon, word, source, enabled, more, divider, words[1].Y - word.Y, words);
    }
}

public static class DictionaryRowOrder
{
    /// <summary>
    /// An empty search matches every entry, because Contains("") is true.
    /// </summary>
    public static T[] Visible<T>(IEnumerable<T> entries, Func<T, string> canonical, Func<T, bool> userWord, string search, Func<T, bool>? justSaved = null) =>
        [.. entries.Where(e => canonical(e).Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => (justSaved?.Invoke(e) ?? false) ? 0 : 1).ThenBy(e => userWord(e) ? 0 : 1).ThenBy(canonical)];

    // Clearing the search keeps the just-saved word visible.
    public static (string NewWord, string Search) AfterSave(string canonical, string search) => (canonical, "");
}
