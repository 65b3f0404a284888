using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace FreeVoice.Windows;

/// <summary>
/// Test evidence taken from the real screen, not rendered from WPF: what the user sees of that
/// window, including layered windows (CaptureBlt) and anything covering it.
/// </summary>
public static class DesktopEvidence
{
    [DllImport("user32.dll")] static extern bool IsWindow(nint hwnd);

    public static void Capture(nint hwnd, string directory)
    {
        if (!IsWindow(hwnd) || !WindowPlacement.GetWindowRect(hwnd, out var rect) || rect.Right <= rect.Left || rect.Bottom <= rect.Top)
            throw new InvalidOperationException("窗口不存在或没有可见区域，不能抓屏。");
        Directory.CreateDirectory(directory);
        using (var bitmap = new Bitmap(rect.Right - rect.Left, rect.Bottom - rect.Top, PixelFormat.Format32bppArgb))
        {
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, bitmap.Size, CopyPixelOperation.SourceCopy | CopyPixelOperation.CaptureBlt);
            bitmap.Save(Path.Combine(directory, "desktop.png"), ImageFormat.Png);
        }
        File.WriteAllText(Path.Combine(directory, "desktop.json"), JsonSerializer.Serialize(new { Window = hwnd.ToInt64(), Bounds = rect, Foreground = WindowPlacement.Foreground.ToInt64(), CapturedAt = DateTimeOffset.UtcNow }));
    }
}
