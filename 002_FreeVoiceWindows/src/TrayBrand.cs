using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FreeVoice.Windows;

/// <summary>
/// The app's mark, drawn rather than shipped as an icon file: a navy rounded square with three
/// white level bars, the capsule's motif. The window and the tray use the same drawing.
/// </summary>
public static class TrayBrand
{
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);

    public static ImageSource WindowIcon() => Render(64);

    /// <summary>
    /// The icon is cloned so it owns its handle; the one GetHicon made is destroyed.
    /// </summary>
    public static System.Drawing.Icon Create()
    {
        const int size = 32;
        var pixels = new byte[size * size * 4];
        Render(size).CopyPixels(pixels, size * 4, 0);
        using var bitmap = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        var data = bitmap.LockBits(new(0, 0, size, size), System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
        for (int row = 0; row < size; row++) Marshal.Copy(pixels, row * size * 4, data.Scan0 + row * data.Stride, size * 4);
        bitmap.UnlockBits(data);
        var handle = bitmap.GetHicon();
        try { return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(handle).Clone(); }
        finally { DestroyIcon(handle); }
    }

    static BitmapSource Render(int size)
    {
        var visual = new DrawingVisual();
        double unit = size / 32.0;
        using (var context = visual.RenderOpen())
        {
            context.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(0x14, 0x22, 0x47)), null, new Rect(0, 0, size, size), 7 * unit, 7 * unit);
            foreach (var (x, height) in new[] { (9.5, 10.0), (14.5, 18.0), (19.5, 12.0) })
                context.DrawRoundedRectangle(Brushes.White, null, new Rect(x * unit, (16 - height / 2) * unit, 3 * unit, height * unit), 1.5 * unit, 1.5 * unit);
        }
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }
}
