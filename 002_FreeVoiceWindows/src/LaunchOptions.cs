/*
 * Turns command-line arguments into an immutable options record. Flags match by exact string, and
 * valued flags take the next argument. Test mode gets its own data directory and is refused if
 * that directory is the ordinary one or lies inside it.
 */
using FreeVoice.Platform;

namespace FreeVoice.Windows;

public sealed record LaunchOptions(
    bool DesignPreview,
    string? EvidenceDirectory,
    int? ExitAfterMilliseconds,
    string PreviewPage = "home",
    bool TestMode = false,
    string? DataDirectory = null,
    bool Loopback = false,
    string? DriverDirectory = null,
    bool DisableObserverForDiagnosis = false)
{
    public static LaunchOptions Parse(string[] arguments)
    {
        // Returns the argument after the first occurrence of the flag, or null when the flag is
        // absent or is the last argument; for example, "--data-dir" alone gives null.
        string? Value(string flag) { int i=Array.IndexOf(arguments,flag); return i < 0 || i+1 >= arguments.Length ? null : arguments[i+1]; }
        var testMode = arguments.Contains("--test-mode");
        var dataDirectory = Value("--data-dir");
        var diagnosticsDisabledObserver = arguments.Contains("--test-disable-observer");
        // Disabling the observer is rejected unless --test-mode is also given.
        if (diagnosticsDisabledObserver && !testMode) throw new InvalidOperationException("关闭改词观察仅用于显式测试诊断，不能用于正常模式");
        if (testMode)
        {
            // Without --data-dir, a fresh GUID-named folder is used, so each test run starts
            // empty.
            dataDirectory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FreeVoice-Test", Guid.NewGuid().ToString());
            var ordinary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FreeVoice");
            // A trailing separator is trimmed, so the ordinary folder written with a trailing
            // backslash still compares equal. The separator appended in the StartsWith check keeps
            // a sibling such as FreeVoice-Test from matching.
            var full = Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar);
            if (full.StartsWith(ordinary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                full.Equals(ordinary, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("测试模式必须使用独立数据目录");
        }
        // A missing or unparsable --exit-after-ms yields null rather than an error.
        return new(arguments.Contains("--design-preview"), Value("--evidence-dir"),
            int.TryParse(Value("--exit-after-ms"), out var ms) ? ms : null, Value("--preview-page") ?? "home",
            testMode, dataDirectory, arguments.Contains("--loopback"), Value("--driver-dir"),
            diagnosticsDisabledObserver);
    }
}
