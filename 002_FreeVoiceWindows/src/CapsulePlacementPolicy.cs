/*
 * Turns a capsule's size and shell offset, given in DIPs, into physical-pixel bounds on one
 * monitor, scaling every length by dpi over 96.
 */
namespace FreeVoice.Windows;

public readonly record struct PhysicalRect (int Left, int Top, int Right, int Bottom);
public readonly record struct CapsuleBounds(int X, int Y, int Width, int Height);

public static class CapsulePlacementPolicy
{
    public static CapsuleBounds Place(
        PhysicalRect monitor,
        PhysicalRect work,
        double dpi,
        double widthDip,
        double heightDip,
        double shellLeftDip,
        double shellWidthDip,
        double bottomMarginDip = 20)
    {
        if (!double.IsFinite(dpi) || dpi <= 0)
            throw new ArgumentOutOfRangeException(nameof(dpi));

        const double designBitmapDip = 96.0;
        double scale = dpi / designBitmapDip;
        int width = (int)Math.Round(widthDip * scale);
        int height = (int)Math.Round(heightDip * scale);
        // The shell's centre, not the window's, is lined up with the monitor's horizontal middle,
        // while y sits a margin above the work area's bottom. For example, dpi 144 gives scale
        // 1.5, and a shell at 20 plus 116 DIP has its centre at 117 px, so a monitor spanning 0 to
        // 1920 gives x 843.
        double desiredShellCenterX = (shellLeftDip + shellWidthDip / 2.0) * scale;
        int x = (int)Math.Round(((double)monitor.Left + monitor.Right) / 2.0 - desiredShellCenterX);
        int y = work.Bottom - height - (int)Math.Round(bottomMarginDip * scale);
        return new CapsuleBounds(x, y, width, height);
    }
}
