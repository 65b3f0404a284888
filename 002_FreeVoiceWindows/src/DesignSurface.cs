using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FreeVoice.Windows;

/// <summary>
/// Draws one page (or one node's subtree) of a design contract at the contract's own coordinates,
/// and lets the page code rewrite texts and lay click targets, edits and runtime controls over the
/// drawn nodes. Every element is kept in Elements under one key only, because the field export maps
/// elements back to their keys.
/// </summary>
public sealed class DesignSurface : Canvas
{
    public DesignContract Contract { get; }
    public Dictionary<string, FrameworkElement> Elements { get; } = [];
    // Click handlers by node id, so binding an action again replaces the handler instead of stacking
    // a second button or a second handler.
    private readonly Dictionary<string, Action> actions = [];

    public DesignSurface(string page, string? nodeId = null)
    {
        var contract = DesignContract.Load(page + ".json") ?? throw new InvalidDataException("设计契约为空：" + page);
        if (nodeId is not null)
        {
            // A card is the node and its descendants (parents come before children), moved so the
            // node sits at the origin.
            var root = contract.Nodes.Single(n => n.Id == nodeId);
            var keep = new HashSet<string> { nodeId };
            var nodes = contract.Nodes.Where(n => n.Id == nodeId || (n.Parent is not null && keep.Contains(n.Parent) && keep.Add(n.Id)))
                .Select(n => n with { X = n.X - root.X, Y = n.Y - root.Y }).ToList();
            contract = contract with { NodeId = nodeId, Nodes = nodes, Viewport = new(root.W, root.H) };
        }
        Contract = contract; Width = contract.Viewport.W; Height = contract.Viewport.H; ClipToBounds = true;
        foreach (var node in contract.Nodes) Add(Draw(node), node.X, node.Y, node.W, node.H, node.Id, node.Name);
    }

    private static FrameworkElement Draw(DesignNode node)
    {
        var fill = Fill(node);
        if (node.Type == "TEXT") return TextFrom(node, node.Text ?? "");
        if (node.Type == "ELLIPSE") return new Ellipse { Fill = fill, IsHitTestVisible = false };
        // Switches are drawn with the same template as the live ones; a filled track means on.
        if (node.Name == "声场/开关") return new CheckBox { Template = ControlStyles.SwitchTemplate(), IsChecked = node.Fills is { Count: > 0 }, IsHitTestVisible = false, Focusable = false };
        // Vector nodes named after an SVG asset draw that file, e.g. the dictionary's dots icon.
        if (node.Type == "VECTOR" && node.Name.EndsWith(".svg", StringComparison.Ordinal))
            return new SoundfieldView(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", node.Name), 0, 0, true) { IsHitTestVisible = false };
        return new Border { Background = fill, CornerRadius = new(node.Radius), IsHitTestVisible = false };
    }

    internal static Brush? Fill(DesignNode node)
    {
        if (node.Fills is not { Count: > 0 }) return null;
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(node.Fills[0].Color)) { Opacity = node.Fills[0].Opacity };
        brush.Freeze(); return brush;
    }

    public static Brush Brush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); brush.Freeze(); return brush;
    }

    internal static FontWeight Weight(DesignNode node) => (FontWeight)new FontWeightConverter().ConvertFromInvariantString(node.Font?.Style ?? "Regular")!;

    /// <summary>
    /// Percent line heights are relative to the font size; automatic ones stay 0 so FigmaText splits
    /// the node's height between its lines.
    /// </summary>
    public static FigmaText TextFrom(DesignNode node, string text)
    {
        var size = node.Size ?? 14;
        var line = node.Line is { Value: { } value } ? node.Line.Unit switch { "PIXELS" => value, "PERCENT" => value / 100 * size, _ => 0 } : 0;
        return new FigmaText
        {
            Text = text, Family = node.Font?.Family ?? "Noto Sans SC", Weight = Weight(node), FontSize = size, LineHeight = line,
            Foreground = Fill(node) ?? Brushes.Black,
            Alignment = node.Align switch { "CENTER" => TextAlignment.Center, "RIGHT" => TextAlignment.Right, "JUSTIFIED" => TextAlignment.Justify, _ => TextAlignment.Left }
        };
    }

    private DesignNode Node(string id) => Contract.Nodes.Single(n => n.Id == id);

    public void Text(string id, string text)
    {
        var label = (FigmaText)Elements[id]; label.Text = text; label.InvalidateVisual();
    }

    /// <summary>
    /// Text that comes from the user or the system, so its length is unknown: it may widen to
    /// maxWidth (kept centred or right-aligned as the design is), then wraps if the node holds more
    /// than one line and is cut with an ellipsis otherwise. The full text stays in the tooltip.
    /// </summary>
    public void RuntimeText(string id, string text, double maxWidth = double.NaN)
    {
        var node = Node(id); var label = (FigmaText)Elements[id];
        var width = double.IsNaN(maxWidth) ? node.W : maxWidth;
        var lineHeight = label.LineHeight > 0 ? label.LineHeight : label.FontSize * 1.5;
        label.WrapToBounds = node.H >= lineHeight * 2; label.SingleLineEllipsis = !label.WrapToBounds;
        label.Width = width; label.ToolTip = text;
        SetLeft(label, label.Alignment switch { TextAlignment.Center => node.X + (node.W - width) / 2, TextAlignment.Right => node.X + node.W - width, _ => node.X });
        label.Text = text; label.InvalidateVisual();
    }

    // Matches the design text, not the current one, so it can be applied again after a change.
    public void TextMatching(string designText, string text)
    {
        foreach (var node in Contract.Nodes.Where(n => n.Type == "TEXT" && n.Text == designText)) Text(node.Id, text);
    }

    public Button Action(string id, Action onClick, string? name = null)
    {
        actions[id] = onClick;
        if (Elements.TryGetValue(id + "-action", out var kept)) return (Button)kept;
        var node = Node(id);
        var button = new Button { Template = ActionTemplate(node.Radius), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, FocusVisualStyle = null };
        button.Click += (_, _) => actions[id]();
        Add(button, node.X, node.Y, node.W, node.H, id + "-action", name ?? Contract.Nodes.FirstOrDefault(n => n.Parent == id && n.Type == "TEXT")?.Text ?? node.Text ?? node.Name);
        RuntimeFieldIdentity.SetSourceNodeId(button, id);
        return button;
    }

    /// <summary>
    /// The edit replaces the drawn node under the same key, so the driver finds the TextBox by the
    /// node id.
    /// </summary>
    public TextBox Edit(string id, string value, string name, Action<string> changed)
    {
        var node = Node(id);
        var box = new TextBox
        {
            Text = value, Template = ControlStyles.TextBoxTemplate(), Background = Fill(node) ?? Brushes.White, BorderBrush = Brush("#DFE4EF"), BorderThickness = new(1),
            Padding = new(12, 0, 12, 0), VerticalContentAlignment = VerticalAlignment.Center, FontSize = 15, Foreground = Brush("#142247"),
            FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Noto Sans SC")
        };
        box.TextChanged += (_, _) => changed(box.Text);
        Add(box, node.X, node.Y, node.W, node.H, id, name);
        RuntimeFieldIdentity.SetSourceNodeId(box, id);
        return box;
    }

    /// <summary>
    /// The search box's placeholder and icon stay drawn above the edit and let clicks through; the
    /// text starts where the placeholder does, and the placeholder shows only while the box is empty.
    /// </summary>
    public void BindSearch(TextBox box, DictionaryPresentation layout)
    {
        var placeholder = Elements[layout.Placeholder.Id]; var icon = Elements[layout.SearchIcon.Id];
        foreach (var id in Descendants(layout.SearchIcon.Id).Prepend(layout.Placeholder.Id).Prepend(layout.SearchIcon.Id))
            if (Elements.TryGetValue(id, out var element)) { SetZIndex(element, 1); element.IsHitTestVisible = false; }
        box.Padding = new(layout.Placeholder.X - layout.Search.X, 0, 12, 0);
        void Sync() => placeholder.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Hidden;
        box.TextChanged += (_, _) => Sync(); Sync();
    }

    private IEnumerable<string> Descendants(string id)
    {
        var ids = new HashSet<string> { id };
        foreach (var node in Contract.Nodes) if (node.Parent is not null && ids.Contains(node.Parent)) { ids.Add(node.Id); yield return node.Id; }
    }

    public void HideTree(string id)
    {
        foreach (var key in Descendants(id).Prepend(id).SelectMany(n => new[] { n, n + "-action" }))
            if (Elements.TryGetValue(key, out var element)) element.Visibility = Visibility.Hidden;
    }

    public void Add(FrameworkElement element, double x, double y, double w, double h, string id, string name)
    {
        if (Elements.Remove(id, out var old)) Children.Remove(old);
        element.Width = w; element.Height = h; SetLeft(element, x); SetTop(element, y);
        element.Tag = id; AutomationProperties.SetAutomationId(element, id); AutomationProperties.SetName(element, name);
        Children.Add(element); Elements[id] = element;
    }

    public object ExportBounds() => Elements.Select(p => new
    {
        id = p.Key, type = p.Value.GetType().Name, x = GetLeft(p.Value), y = GetTop(p.Value), width = p.Value.ActualWidth, height = p.Value.ActualHeight,
        visible = p.Value.IsVisible, design = Contract.Nodes.FirstOrDefault(n => n.Id == p.Key) is { } n ? new { n.X, n.Y, n.W, n.H } : null
    }).ToArray();

    /// <summary>
    /// The click target is transparent over the drawn node; hover tints it and a disabled target
    /// veils the node so the state shows.
    /// </summary>
    private static ControlTemplate ActionTemplate(double radius) => (ControlTemplate)XamlReader.Parse($$"""
        <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="Button">
         <Border x:Name="Face" Background="{TemplateBinding Background}" CornerRadius="{{radius.ToString(System.Globalization.CultureInfo.InvariantCulture)}}"/>
         <ControlTemplate.Triggers><Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Face" Property="Background" Value="#0F142247"/></Trigger><Trigger Property="IsEnabled" Value="False"><Setter TargetName="Face" Property="Background" Value="#99FFFFFF"/></Trigger></ControlTemplate.Triggers>
        </ControlTemplate>
        """);
}
