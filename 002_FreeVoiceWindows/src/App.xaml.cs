/*
 * Starts the WPF app. It parses the launch arguments and forces software rendering. Outside design
 * preview and test mode it lets only one process continue: a second process asks the first to
 * restore its window, then exits.
 */
using System.Windows;

namespace FreeVoice.Windows;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var options = LaunchOptions.Parse(e.Args);
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        if (!options.DesignPreview && !options.TestMode)
        {
            instance = new SingleInstance();
            if (!instance.IsPrimary) { instance.RestoreExisting(); Shutdown(); return; }
        }
        var window = new MainWindow(options);
        MainWindow = window;
        window.Show();
        // BeginInvoke queues Restore onto the UI thread, so the callback can run from whatever
        // thread ListenAsync uses.
        instance?.ListenAsync(() => Dispatcher.BeginInvoke(new Action(window.Restore)));
    }
    protected override void OnExit(ExitEventArgs e) { instance?.Dispose(); base.OnExit(e); }
    private SingleInstance? instance;
}
