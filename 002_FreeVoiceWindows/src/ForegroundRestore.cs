using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace FreeVoice.Windows;

/// <summary>
/// After a tray action the closing tray menu can take the foreground back from the main window,
/// so the window is brought forward again once the dispatcher is idle. Nothing is done while an
/// input dictation runs: its text must go to the window the user was typing in.
/// </summary>
public sealed class ForegroundRestore(Window window, Func<bool> inputActive, Action<object?>? evidence)
{
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint hwnd);
    DispatcherTimer? timer;

    /// <summary>
    /// Up to three tries 100 ms apart; a newer Begin replaces a pending one.
    /// </summary>
    public void Begin()
    {
        timer?.Stop();
        int attempts = 0;
        var current = timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle, window.Dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
        current.Tick += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            bool skipped = inputActive(), foreground = WindowPlacement.Foreground == hwnd;
            if (skipped || foreground || attempts == 3)
            {
                current.Stop();
                evidence?.Invoke(new { Kind = "foreground-restore", Attempts = attempts, Skipped = skipped, Foreground = foreground });
                return;
            }
            attempts++;
            window.Activate();
            SetForegroundWindow(hwnd);
        };
        current.Start();
    }
}
