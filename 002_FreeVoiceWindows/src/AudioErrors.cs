/*
 * Maps audio failure codes to user-facing Chinese messages. It also holds two small helpers: a
 * notice that remembers whether the calibration prompt it issued is still current, and a predicate
 * that decides when capsule evidence may be captured.
 */
namespace FreeVoice.Windows;

public static class AudioErrors
{
    /// <summary>
    /// Signal-loss codes that carry a RecoveryDevice name that device in the message. Every other
    /// case, including signal loss without a device, falls through to the code-only overload.
    /// </summary>
    public static string Message(FreeVoice.Platform.AudioFailure failure) => failure.Code switch
    {
        "no-signal" or "no-samples" or "digital-silence" => failure.RecoveryDevice is { } next
            ? $"当前麦克风没有信号；下次使用 {next.Name}，请重新说一遍。"
            : "当前麦克风没有信号，请检查所选输入设备后重新说一遍。",
        _ => Message(failure.Code)
    };
    public static string Message(string code) => code switch
    {
        "permission-denied" => "麦克风访问已关闭，请在 Windows 设置中允许桌面应用使用麦克风。",
        "microphone-muted" => "麦克风已静音，请取消静音后重试。",
        "no-signal" or "no-samples" or "digital-silence" => "麦克风没有收到声音，请检查设备连接和静音状态。",
        "device-lost" or "device-unavailable" or "device-removed" or "capture-unavailable" => "输入设备暂时不可用，请选择已连接的麦克风。",
        _ => "录音已停止，请检查麦克风后重试。",
    };
}

public sealed class CalibrationInstructionNotice
{
    public const string Message = "输入一个 3–48 个英文字母的词语，然后点保存开始发音校准。";
    public bool Active { get; private set; }
    public string Issue() { Active = true; return Message; }
    /// <summary>
    /// Matches only while the notice is active and only on the exact text, so a different message
    /// shown later is not mistaken for the notice.
    /// </summary>
    public bool Owns(string message) => Active && message == Message;
    public void Complete() => Active = false;
}

public static class CapsuleEvidenceGate
{
    /// <summary>
    /// True only when every condition holds: test mode, no design preview, input present, phase
    /// exactly "Recognizing", a recognition in flight, and visible.
    /// </summary>
    public static bool CanCapture(bool testMode, bool designPreview, bool input,
        string phase, bool recognitionInFlight, bool visible) =>
        testMode && !designPreview && input && phase == "Recognizing" &&
        recognitionInFlight && visible;
}
