namespace FreeVoice.Windows;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using FreeVoice.Engine;
using FreeVoice.Platform;

/// <summary>
/// Draws text with a bundled font at an exact weight and places each line the way the design tool
/// does, rather than relying on WPF's TextBlock layout.
/// </summary>
public sealed class FigmaText : FrameworkElement
{
    public string Text { get; set; } = "";
    public string Family { get; init; } = "Noto Sans SC";
    public FontWeight Weight { get; init; } = FontWeights.Normal;
    public double FontSize { get; init; }
    public double LineHeight { get; init; }
    public Brush Foreground { get; init; } = Brushes.Black;
    public TextAlignment Alignment { get; init; }
    public string? ResolvedFontUri { get; private set; }
    public bool WrapToBounds { get; set; }
    public bool SingleLineEllipsis { get; set; }
    protected override void OnRender(DrawingContext drawingContext)
    {
        // WPF's generic face fallback ignores weight. Resolve the requested bundled family and weight exactly.
        var typeface = new Typeface(new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#" + Family), FontStyles.Normal, Weight, FontStretches.Normal);
        // A missing bundled face or weight fails loudly instead of silently rendering in a
        // fallback font.
        if (!typeface.TryGetGlyphTypeface(out var glyph)) throw new InvalidOperationException($"Bundled font could not resolve: {Family}/{Weight}.");
        ResolvedFontUri = glyph.FontUri.ToString();

        // Only the multi-line path uses this split; the ellipsis and wrap paths format the whole
        // text.
        var lines = Text.Split('\n');
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (SingleLineEllipsis)
        {
            // One line, clipped with an ellipsis. The canvas caller sizes
            // this whole element to the row; a StackPanel would squeeze its children.
            var all = new FormattedText(Text, System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight, typeface, FontSize, Foreground, dpi)
            { MaxTextWidth = Math.Max(1, ActualWidth), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis, TextAlignment = Alignment };
            var slotHeight = LineHeight > 0 ? LineHeight : ActualHeight;
            // Same optical offset as the multi-line path, so single-line cells line up with the
            // other text.
            var singleCorrection = Family == "Noto Sans SC" && LineHeight > 0 ? (FontSize >= 18 ? -FontSize / 24 : FontSize == 13 ? -0.7 : 0) : 0;
            drawingContext.DrawText(all, new Point(0, (slotHeight - all.Height) / 2 + singleCorrection)); return;
        }
        if (WrapToBounds)
        {
            // Long results still wrap like Figma, but may never bleed into the source or fold
            // controls. Whole lines are kept; the ellipsis marks the clipped continuation.
            var wrappedHeight = LineHeight > 0 ? LineHeight : FontSize * 1.5;
            var wrapped = new FormattedText(Text, System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight, typeface, FontSize, Foreground, dpi)
            { MaxTextWidth = Math.Max(1, ActualWidth), MaxLineCount = Math.Max(1, (int)Math.Floor(ActualHeight / wrappedHeight + 0.000001)), LineHeight = wrappedHeight, Trimming = TextTrimming.CharacterEllipsis, TextAlignment = Alignment };
            // The clip keeps a rising glyph or the negative offset from drawing outside the
            // element's bounds.
            drawingContext.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
            drawingContext.DrawText(wrapped, new Point(0, Family == "Noto Sans SC" ? -FontSize / 24 : 0));
            drawingContext.Pop(); return;
        }
        for (var i = 0; i < lines.Length; i++)
        {
            var run = new FormattedText(lines[i], System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight, typeface, FontSize, Foreground, dpi);
            // Without a design line height the element's height is split evenly, so three lines in
            // 60px get 20px each.
            var height = LineHeight > 0 ? LineHeight : ActualHeight / Math.Max(1, lines.Length);
            // Centered lines are placed by hand because each line is its own FormattedText with no
            // shared width.
            var x = Alignment == TextAlignment.Center ? (ActualWidth - run.WidthIncludingTrailingWhitespace) / 2 : 0;
            // Center each glyph run in Figma's exact line height and remove the small
            // visual-center residue without changing geometry: 13px->-0.7px,
            // 18px+->-size/24, other sizes and default-height captions->unchanged.
            var correction = Family == "Noto Sans SC" && LineHeight > 0 ? (FontSize >= 18 ? -FontSize / 24 : FontSize == 13 ? -0.7 : 0) : 0;
            drawingContext.DrawText(run, new Point(x, i * height + (height - run.Height) / 2 + correction));
        }
    }
    protected override AutomationPeer OnCreateAutomationPeer() => new FigmaTextPeer(this);

    private sealed class FigmaTextPeer(FigmaText owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override string GetClassNameCore() => nameof(FigmaText);
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
        /// <summary>
        /// Screen readers and UI automation read the drawn text as the element's name.
        /// </summary>
        protected override string GetNameCore() => owner.Text;
    }
}

public static class EscapeKey
{
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is down at the moment of the call, whether or
    /// not this window has focus.
    /// </summary>
    public static bool Down => (GetAsyncKeyState(0x1B) & 0x8000) != 0;
}

// A view only: no domain reads, writes, or service calls. Canonical words, resolved VA positions,
// and toggle/more action delegates are supplied by Presentation; this keeps the component reusable
// and keeps Presentation Model/domain logic testable without a WPF window.
public sealed class DictionaryRowView
{
    public DictionaryRowView(DictionaryPresentation layout, string word, string source, bool enabled, bool editable, int index, Guid entryId, bool hasFollowingRow)
    {
        // Runtime row ids carry the stable canonical id, not a reusable table position.
        var rowId = "dictionary-row-" + entryId.ToString("N");
        Root = new Canvas { Width = layout.Width, Height = layout.RowHeight, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        Identify(Root, rowId, "词语行", null, index);
        // Word styling follows the design row at the same index, clamped by WordStyle.
        var wordText = DesignSurface.TextFrom(layout.WordStyle(index), word);
        wordText.SingleLineEllipsis = true; wordText.ToolTip = word;
        // The word sits at the row origin because row offsets are measured from the first word's
        // position.
        Add(wordText, 0, 0, layout.WordMaximumWidth, layout.Word.H, rowId + "-word", word, layout.Word.Id, index);
        var sourceText = DesignSurface.TextFrom(layout.Source, source);
        sourceText.SingleLineEllipsis = true; sourceText.ToolTip = source;
        Add(sourceText, layout.Source.X - layout.X, layout.Source.Y - layout.Y, layout.SourceMaximumWidth, layout.Source.H, rowId + "-source", source, layout.Source.Id, index);
        Toggle = new CheckBox { Template = ControlStyles.SwitchTemplate(), IsChecked = enabled, IsEnabled = editable, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        Add(Toggle, layout.Enabled.X - layout.X, layout.Enabled.Y - layout.Y, layout.Enabled.W, layout.Enabled.H, rowId + "-toggle", "启用词语", layout.Enabled.Id, index);
        var dots = new SoundfieldView(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "dictionary-imgDots.svg"), 0, 0, true) { Width = layout.More.W, Height = layout.More.H };
        More = new Button { Content = dots, Template = ContentButtonTemplate(), Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        Add(More, layout.More.X - layout.X, layout.More.Y - layout.Y, layout.More.W, layout.More.H, rowId + "-more", "⋯", layout.More.Id, index);
        // The last row draws no divider, so the list has no rule under its final entry. The color
        // comes from the divider's first fill, which must exist.
        if (hasFollowingRow) Add(new Rectangle { Fill = DesignSurface.Brush(layout.Divider.Fills[0].Color) }, layout.Divider.X - layout.X, layout.Divider.Y - layout.Y, layout.Divider.W, layout.Divider.H, rowId + "-divider", "行分隔线", layout.Divider.Id, index);
    }
    void Add(FrameworkElement element, double x, double y, double w, double h, string id, string name, string sourceId, int index)
    {
        element.Width = w; element.Height = h; Canvas.SetLeft(element, x); Canvas.SetTop(element, y);
        Identify(element, id, name, sourceId, index); Root.Children.Add(element);
    }
    static void Identify(FrameworkElement element, string id, string name, string? sourceId, int index)
    {
        // The id goes on Tag and the automation id alike; the source node id and row index tie
        // each element back to its design node.
        element.Tag = id; AutomationProperties.SetAutomationId(element, id); AutomationProperties.SetName(element, name);
        RuntimeFieldIdentity.SetSourceNodeId(element, sourceId); RuntimeFieldIdentity.SetRowIndex(element, index);
    }
    static ControlTemplate ContentButtonTemplate() => (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\"><Border Background=\"{TemplateBinding Background}\"><ContentPresenter HorizontalAlignment=\"Stretch\" VerticalAlignment=\"Stretch\"/></Border></ControlTemplate>");

    public Canvas Root { get; }
    // Domain decisions and service calls stay with the owning composition layer. The row view
    // only presents the already-resolved word, source, state, layout, and user intent.
    public CheckBox Toggle { get; }
    public Button More { get; }
}
