using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace FreeVoice.Windows;

/// <summary>
/// Where windows sit on the desktop, in physical pixels. The capsule goes to the monitor under
/// the pointer, where the user is looking, not to the main window's monitor.
/// </summary>
public static class WindowPlacement
{
    [StructLayout(LayoutKind.Sequential)] internal struct NativePoint { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct MonitorInfo { public int Size; public PhysicalRect Monitor, Work; public uint Flags; }
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] internal static extern bool GetCursorPos(out NativePoint point);
    [DllImport("user32.dll")] static extern nint MonitorFromPoint(NativePoint point, uint flags);
    [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    [DllImport("user32.dll")] internal static extern bool GetWindowRect(nint hwnd, out PhysicalRect rect);
    [DllImport("user32.dll")] static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("shcore.dll")] static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    const uint DefaultToNearest = 2, NoActivate = 0x10, NoOwnerZOrder = 0x200;
    static readonly nint Topmost = -1;

    public static nint Foreground => GetForegroundWindow();

    /// <summary>
    /// Sizes and places the capsule for that monitor's DPI, without activating it, and returns
    /// what was used as evidence.
    /// </summary>
    public static object CenterCapsuleOnPointerMonitor(Window window)
    {
        GetCursorPos(out var pointer);
        var (monitor, work, dpi) = Monitor(MonitorFromPoint(pointer, DefaultToNearest));
        var bounds = CapsulePlacementPolicy.Place(monitor, work, dpi, window.Width, window.Height, CompactCapsuleGeometry.MarginX, CompactCapsuleGeometry.Width);
        var placed = SetWindowPos(new WindowInteropHelper(window).Handle, Topmost, bounds.X, bounds.Y, bounds.Width, bounds.Height, NoActivate | NoOwnerZOrder);
        return new { Pointer = new { pointer.X, pointer.Y }, Monitor = monitor, Work = work, Dpi = dpi, Bounds = bounds, Placed = placed };
    }

    public static object CapsuleMonitorSnapshot(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        GetWindowRect(hwnd, out var rect);
        var (monitor, work, dpi) = Monitor(MonitorFromWindow(hwnd, DefaultToNearest));
        return new { Window = rect, Monitor = monitor, Work = work, Dpi = dpi };
    }

    /// <summary>
    /// The effective DPI (type 0); 96 where shcore cannot tell.
    /// </summary>
    static (PhysicalRect Monitor, PhysicalRect Work, double Dpi) Monitor(nint handle)
    {
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        GetMonitorInfo(handle, ref info);
        return (info.Monitor, info.Work, GetDpiForMonitor(handle, 0, out var dpi, out _) == 0 ? dpi : 96);
    }
}
