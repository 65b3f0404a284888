using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace FreeVoice.Windows;

/// <summary>
/// Draws one of the project's own small SVG assets. No SVG package is at hand, so only what those
/// files use is read: circle, rect and path with fill, stroke, stroke-width and stroke-linecap. Any
/// other element fails loudly rather than drawing part of the icon.
/// </summary>
public sealed class SoundfieldView : FrameworkElement
{
    public string ResourceFile { get; }
    /// <summary>
    /// Hash of the file as read, so the field export can tell which asset version was drawn.
    /// </summary>
    public string ResourceSha256 { get; }
    /// <summary>
    /// The drawing with the transform of the last render, so its bounds are where it was drawn.
    /// </summary>
    public Drawing RuntimeDrawing => drawing;
    private readonly DrawingGroup drawing = new();
    private readonly Rect viewBox;
    private readonly double x, y;
    private readonly bool fit;

    /// <summary>
    /// x and y offset the drawing inside the element; fit scales the view box uniformly into the
    /// element and centres it, otherwise SVG units are drawn as device-independent pixels.
    /// </summary>
    public SoundfieldView(string svgFile, double x, double y, bool fit)
    {
        ResourceFile = svgFile; (this.x, this.y, this.fit) = (x, y, fit);
        var bytes = File.ReadAllBytes(svgFile);
        ResourceSha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var svg = XDocument.Load(new MemoryStream(bytes)).Root!;
        viewBox = svg.Attribute("viewBox") is { } box ? Rect.Parse(box.Value.Trim()) : new Rect(0, 0, Number(svg, "width"), Number(svg, "height"));
        foreach (var element in svg.Elements())
        {
            Geometry geometry = element.Name.LocalName switch
            {
                "circle" => new EllipseGeometry(new Point(Number(element, "cx"), Number(element, "cy")), Number(element, "r"), Number(element, "r")),
                "rect" => new RectangleGeometry(new Rect(Number(element, "x"), Number(element, "y"), Number(element, "width"), Number(element, "height")), Number(element, "rx"), Number(element, "rx")),
                "path" => Geometry.Parse(element.Attribute("d")!.Value),
                var other => throw new NotSupportedException($"SVG 元素不受支持：{other}（{svgFile}）")
            };
            // SVG paints fill black and stroke nothing unless told otherwise.
            var stroke = Paint(element.Attribute("stroke")?.Value ?? "none");
            var pen = stroke is null ? null : new Pen(stroke, element.Attribute("stroke-width") is { } w ? double.Parse(w.Value, CultureInfo.InvariantCulture) : 1)
            {
                StartLineCap = Cap(element), EndLineCap = Cap(element), LineJoin = PenLineJoin.Round
            };
            drawing.Children.Add(new GeometryDrawing(Paint(element.Attribute("fill")?.Value ?? "#000000"), pen, geometry));
        }
    }

    private static double Number(XElement element, string name) => element.Attribute(name) is { } a ? double.Parse(a.Value.Replace("px", ""), CultureInfo.InvariantCulture) : 0;
    private static Brush? Paint(string value) => value == "none" ? null : DesignSurface.Brush(value);
    private static PenLineCap Cap(XElement element) => element.Attribute("stroke-linecap")?.Value switch { "round" => PenLineCap.Round, "square" => PenLineCap.Square, _ => PenLineCap.Flat };

    protected override void OnRender(DrawingContext drawingContext)
    {
        var scale = fit && viewBox.Width > 0 && viewBox.Height > 0 ? Math.Min(ActualWidth / viewBox.Width, ActualHeight / viewBox.Height) : 1;
        var left = fit ? (ActualWidth - viewBox.Width * scale) / 2 : 0; var top = fit ? (ActualHeight - viewBox.Height * scale) / 2 : 0;
        drawing.Transform = new MatrixTransform(scale, 0, 0, scale, x + left - viewBox.X * scale, y + top - viewBox.Y * scale);
        drawingContext.DrawDrawing(drawing);
    }
}
