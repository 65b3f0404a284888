/*
 * Fixed layout numbers for a small rounded overlay with a button at each end and a row of level
 * bars between them.
 */
namespace FreeVoice.Windows;

/// <summary>Shared pixel geometry for the minimalist flat capsule overlay.</summary>
public static class CompactCapsuleGeometry
{
    public const double Width = 116;
    public const double Height = 34;
    public const double CornerRadius = 17;
    public const double StrokeWidth = 1;
    public const double ButtonSize = 24;
    public const double ButtonY = 5;
    public const double CancelX = 5;
    /// <summary>
    /// Mirrors the left inset of 5: 116 - 24 - 5 = 87.
    /// </summary>
    public const double ConfirmX = Width - ButtonSize - 5;
    public const int BarCount = 11;
    public const double BarWidth = 2;
    public const double BarStep = 4;
    public const double CenterY = Height / 2;
    public const double MarginX = 20;
    public const double MarginTop = 20;
    public const double MarginBottom = 60;

    /// <summary>
    /// Integer division makes BarCount / 2 equal 5, so index 5 sits at 58 and indices 0 and 10 at
    /// 38 and 78.
    /// </summary>
    public static double BarCenterX(int index) => Width / 2 + (index - BarCount / 2) * BarStep;

    /// <summary>
    /// Heights run from 2 to 18; NaN or infinite levels count as 0, and 0.5 gives 10.
    /// </summary>
    public static double BarHeight(int index, double level)
    {
        if (!double.IsFinite(level))
        {
            level = 0d;
        }

        return 2 + 16 * Math.Clamp(level, 0d, 1d);
    }
}
