/*
 * Captures a JSON-ready snapshot of the live WPF visual tree under a scope element of a window in
 * this process, and allows this only in test mode on that window's UI thread. Snapshot walks the
 * tree depth first and records one row for each FrameworkElement: its path, bounds relative to
 * scope, visibility and clip, font, brushes, border, shape stroke, drop shadow and TextBox
 * first-character rectangle. Typeface lookups are cached for the whole walk. Write wraps Snapshot
 * and saves the result to a file. RuntimeFieldIdentity provides attached properties that feed a
 * source node id and a row index into each row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows.Shapes;

namespace FreeVoice.Windows;

public static class RuntimeFieldEvidence
{
    /// <summary>
    /// Sequential layout matching the Win32 RECT, so GetWindowRect can fill it; width and height
    /// are later taken as Right − Left and Bottom − Top.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);

    public static void Write(Window owner, FrameworkElement scope, string directory, bool testMode)
    {
        if (!testMode) throw new InvalidOperationException("实际字段导出只允许显式 test-mode。");
        if (!owner.Dispatcher.CheckAccess() || Window.GetWindow(scope) != owner) throw new InvalidOperationException("字段必须来自本窗口的实际控件树。");
        // UpdateLayout runs first so ActualWidth, ActualHeight and the transforms reflect the
        // current layout; WriteAllText replaces any earlier file of the same name.
        Directory.CreateDirectory(directory); scope.UpdateLayout();
        File.WriteAllText(System.IO.Path.Combine(directory, "actual-runtime-fields.json"), JsonSerializer.Serialize(Snapshot(owner, scope, testMode), new JsonSerializerOptions { WriteIndented = true }));
    }

    public static object Snapshot(Window owner, FrameworkElement scope, bool testMode)
    {
        if (!testMode || !owner.Dispatcher.CheckAccess()) throw new InvalidOperationException("字段导出必须在本进程 test-mode UI线程。");
        if (Window.GetWindow(scope) != owner) throw new InvalidOperationException("字段scope不属于指定窗口。");
        var handle = new WindowInteropHelper(owner).Handle; GetWindowThreadProcessId(handle, out var pid);
        // A zero handle means the window has no HWND; comparing the pid from
        // GetWindowThreadProcessId with this process rejects windows owned by other processes.
        if (handle == 0 || pid != Environment.ProcessId) throw new InvalidOperationException("字段窗口必须属于本进程。");
        // seen counts every visited visual, not only the ones that produce rows, and truncated
        // marks a walk cut short by the cap.
        var rows = new List<object>(); var seen = 0; var truncated = false;
        var design = scope as DesignSurface;
        // Reverses the design surface's id→element map into element→id; when scope is not a
        // DesignSurface the map is empty and ids come from automation ids or paths instead.
        var ids = design?.Elements.ToDictionary(p => p.Value, p => p.Key) ?? [];
        var fonts = new Dictionary<string, FontObservation?>();
        void Walk(DependencyObject visual, string path, string? parent)
        {
            // Once the 20,001st visual is reached, truncated is set and the child loops in every
            // ancestor stop at their next check, so the rest of the tree is skipped.
            if (++seen > 20000) { truncated = true; return; }
            var currentPath = path;
            if (visual is FrameworkElement element)
            {
                // Path precedence is design id, then AutomationId, then parent path plus type
                // name; for example, a Border with neither, at child index 2 of "root", gets
                // "root/v2/Border".
                currentPath = ids.TryGetValue(element, out var id) ? id : AutomationProperties.GetAutomationId(element);
                if (string.IsNullOrEmpty(currentPath)) currentPath = path + "/" + element.GetType().Name;
                // The scope is its own origin; every other element's box is mapped into scope
                // coordinates.
                var rect = ReferenceEquals(element, scope) ? new Rect(0, 0, element.ActualWidth, element.ActualHeight) : element.TransformToAncestor(scope).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
                var clip = ScopeClipBounds.VisibleRect(owner, scope, element);
                string? text = null; string? family = null; string? uri = null; double? fontSize = null; double? lineHeight = null; int? weight = null; Brush? foreground = null; Brush? background = null; Brush? border = null; CornerRadius? radius = null; Thickness? borderThickness = null; FontFamily? resolvedFamily = null;
                FontStyle style = FontStyles.Normal; FontWeight resolvedWeight = FontWeights.Normal; FontStretch stretch = FontStretches.Normal;
                if (element is FigmaText figmaText)
                {
                    text = figmaText.Text; family = figmaText.Family; fontSize = figmaText.FontSize; lineHeight = figmaText.LineHeight; weight = figmaText.Weight.ToOpenTypeWeight();
                    foreground = figmaText.Foreground; uri = figmaText.ResolvedFontUri;
                    // The typeface is built from the application's bundled font folder using the
                    // element's family, so the glyph lookup checks the packaged font; family and
                    // uri are already set and will not be replaced by the lookup.
                    resolvedFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#" + figmaText.Family); resolvedWeight = figmaText.Weight;
                }
                else if (element is TextBlock textBlock)
                {
                    // LineHeight is NaN when unset, which is reported as null.
                    text = textBlock.Text; resolvedFamily = textBlock.FontFamily; fontSize = textBlock.FontSize; lineHeight = double.IsFinite(textBlock.LineHeight) ? textBlock.LineHeight : null; resolvedWeight = textBlock.FontWeight; style = textBlock.FontStyle; stretch = textBlock.FontStretch; foreground = textBlock.Foreground; background = textBlock.Background;
                }
                else if (element is Control control)
                {
                    resolvedFamily = control.FontFamily; fontSize = control.FontSize; resolvedWeight = control.FontWeight; style = control.FontStyle; stretch = control.FontStretch; foreground = control.Foreground; background = control.Background; border = control.BorderBrush; borderThickness = control.BorderThickness;
                    // Text is captured only for a TextBox, a string ComboBox selection or string
                    // ContentControl content; any other content gives null.
                    text = control is TextBox tb ? tb.Text : (control is ComboBox cb ? cb.SelectedItem as string : (control as ContentControl)?.Content as string);
                }
                else if (element is Border borderElement)
                {
                    background = borderElement.Background; border = borderElement.BorderBrush; borderThickness = borderElement.BorderThickness; radius = borderElement.CornerRadius;
                }
                else if (element is Panel panel) background = panel.Background;
                else if (element is Shape shape) { background = shape.Fill; border = shape.Stroke; }
                FontObservation? observation = null;
                if (resolvedFamily != null)
                {
                    // Cache key such as "Family|Bold|Normal|Normal"; elements sharing all four
                    // values reuse one lookup.
                    var key = $"{resolvedFamily.Source}|{resolvedWeight}|{style}|{stretch}";
                    if (!fonts.TryGetValue(key, out observation))
                    {
                        // A failed glyph lookup stores null as well, so it is not retried and
                        // fontStatus stays null for that key.
                        if (new Typeface(resolvedFamily, style, resolvedWeight, stretch).TryGetGlyphTypeface(out var glyph))
                            observation = new(glyph.FamilyNames.TryGetValue(System.Globalization.CultureInfo.GetCultureInfo("en-US"), out var name) ? name : glyph.FamilyNames.Values.FirstOrDefault(), glyph.FontUri.ToString());
                        fonts[key] = observation;
                    }
                    // These fill only values the element branch left unset.
                    family ??= observation?.Family; uri ??= observation?.Uri; weight ??= resolvedWeight.ToOpenTypeWeight();
                }
                // An explicit SourceNodeId wins; otherwise only elements from the design map use
                // their path as the source node.
                var sourceNode = RuntimeFieldIdentity.GetSourceNodeId(element) ?? (ids.ContainsKey(element) ? currentPath : null);
                // Only a SoundfieldView gets a mark; its resource path is made relative to the
                // application base directory.
                var svgView = element as SoundfieldView; object? mark = svgView is null ? null : new
                {
                    resource = System.IO.Path.GetRelativePath(AppContext.BaseDirectory, svgView.ResourceFile),
                    sha256 = svgView.ResourceSha256,
                    drawing = new { x = svgView.RuntimeDrawing.Bounds.X, y = svgView.RuntimeDrawing.Bounds.Y, width = svgView.RuntimeDrawing.Bounds.Width, height = svgView.RuntimeDrawing.Bounds.Height }
                };
                rows.Add(new
                {
                    path = currentPath, parent, sourceNode, rowIndex = RuntimeFieldIdentity.GetRowIndex(element),
                    x = rect.X, y = rect.Y, width = rect.Width, height = rect.Height, visible = element.IsVisible && element.Opacity > 0 && !clip.IsEmpty && clip.Width > 0 && clip.Height > 0, rendered = element.IsVisible, enabled = element.IsEnabled, opacity = element.Opacity,
                    clip = clip.IsEmpty ? null : new { x = clip.X, y = clip.Y, width = clip.Width, height = clip.Height }, typeName = element.GetType().Name, text, family, uri, fontSize, lineHeight, weight,
                    fontStatus = observation, color = Color(foreground), backdrop = Color(background), borderColor = Color(border),
                    borderThickness = borderThickness is { } thickness ? new { left = thickness.Left, top = thickness.Top, right = thickness.Right, bottom = thickness.Bottom } : null,
                    cornerRadius = radius is { } r ? new { topLeft = r.TopLeft, topRight = r.TopRight, bottomRight = r.BottomRight, bottomLeft = r.BottomLeft } : null,
                    zIndex = Panel.GetZIndex(element), mark,
                    stroke = element is Shape stroked ? new { thickness = stroked.StrokeThickness, radiusX = (stroked as Rectangle)?.RadiusX, radiusY = (stroked as Rectangle)?.RadiusY, data = (stroked as System.Windows.Shapes.Path)?.Data?.ToString(), cap = stroked.StrokeStartLineCap.ToString(), join = stroked.StrokeLineJoin.ToString() } : null,
                    effects = element.Effect is DropShadowEffect glow ? new { type = "DropShadowEffect", radius = glow.BlurRadius, opacity = glow.Opacity, offset = glow.ShadowDepth, direction = glow.Direction, color = $"#{glow.Color.R:x2}{glow.Color.G:x2}{glow.Color.B:x2}" } : null,
                    lines = TextLine(element, scope)
                });
            }
            // Child paths append "/v" plus the child index, and the parent's resolved path becomes
            // the child's parent.
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(visual) && !truncated; i++) Walk(VisualTreeHelper.GetChild(visual, i), currentPath + "/v" + i, currentPath);
        }
        Walk(scope, design?.Contract.NodeId ?? AutomationProperties.GetAutomationId(scope), null);
        // DpiScale multiplied by 96 gives DPI; for example, a scale of 1.5 is reported as 144.
        var dpi = VisualTreeHelper.GetDpi(owner);
        // Window bounds come from Win32 in device pixels, unlike the width and height figures in
        // device-independent units.
        NativeRect bounds; GetWindowRect(handle, out bounds);
        return new { fileKey = design?.Contract.FileKey ?? "Mac-VoiceBar-20261013", nodeId = design?.Contract.NodeId ?? AutomationProperties.GetAutomationId(scope), live = true, source = "actual live WPF visual tree; own process only", processId = pid, windowHandle = handle.ToInt64(), dpi = new { x = dpi.DpiScaleX * 96, y = dpi.DpiScaleY * 96 }, window = new { width = owner.ActualWidth, height = owner.ActualHeight }, scope = new { width = scope.ActualWidth, height = scope.ActualHeight }, outputBounds = new { x = bounds.Left, y = bounds.Top, width = bounds.Right - bounds.Left, height = bounds.Bottom - bounds.Top }, rows, rowsTruncated = truncated };
    }

    private static object? TextLine(FrameworkElement element, FrameworkElement scope)
    {
        // Only TextBoxes report a line; an empty rectangle for character 0 also yields null.
        if (element is not TextBox box) return null;
        var first = box.GetRectFromCharacterIndex(0); if (first.IsEmpty) return null;
        var rect = box.TransformToAncestor(scope).TransformBounds(first);
        return new { x = rect.X, y = rect.Y, width = rect.Width, height = rect.Height };
    }
    /// <summary>
    /// Solid brushes report hex color with alpha = opacity × A / 255, so opacity 0.5 with A = 128
    /// gives about 0.251; any other brush reports its type and opacity only.
    /// </summary>
    private static object? Color(Brush? brush) => brush is SolidColorBrush b ? new { colorHex = $"#{b.Color.R:x2}{b.Color.G:x2}{b.Color.B:x2}", alpha = brush.Opacity * b.Color.A / 255 } : brush is null ? null : new { brushType = brush.GetType().Name, alpha = brush.Opacity };
    private sealed record FontObservation(string Family, string Uri);
}

public static class RuntimeFieldIdentity
{
    /// <summary>
    /// Unset SourceNodeId reads as null, which the walk uses to fall back to the design map.
    /// </summary>
    public static readonly DependencyProperty SourceNodeIdProperty = DependencyProperty.RegisterAttached("SourceNodeId", typeof(string), typeof(RuntimeFieldIdentity));
    /// <summary>
    /// Unset RowIndex reads as −1, which goes into the row unchanged.
    /// </summary>
    public static readonly DependencyProperty RowIndexProperty = DependencyProperty.RegisterAttached("RowIndex", typeof(int), typeof(RuntimeFieldIdentity), new PropertyMetadata(-1));
    public static void SetSourceNodeId(DependencyObject target, string value) => target.SetValue(SourceNodeIdProperty, value);
    public static string? GetSourceNodeId(DependencyObject target) => (string?)target.GetValue(SourceNodeIdProperty);
    public static void SetRowIndex(DependencyObject target, int value) => target.SetValue(RowIndexProperty, value);
    public static int GetRowIndex(DependencyObject target) => (int)target.GetValue(RowIndexProperty);
}
