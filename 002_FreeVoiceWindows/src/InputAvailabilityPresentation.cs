namespace FreeVoice.Windows;

/// <summary>
/// The idle-state line shown on the home page, in the tray tooltip and in the tray menu header.
/// </summary>
public static class InputAvailabilityPresentation
{
    /// <summary>
    /// Follows the recovery page's order: read-only settings, then the model, then the hotkey,
    /// then the last audio failure. A silent microphone names the device the next capture will use
    /// when automatic selection found one.
    /// </summary>
    public static string State(bool settingsReadOnly, bool hotkeyReady, bool ready, string? failureCode, bool fallback, string? recoveryDeviceName) =>
        settingsReadOnly ? "偏好文件损坏，请先恢复偏好" :
        !ready ? failureCode switch
        {
            null => "正在准备本地识别",
            "model-missing" => "需要安装本地识别模型",
            _ => "本地识别不可用，请检查准备状态"
        } :
        !hotkeyReady ? "快捷键被占用，请在偏好中更换" :
        failureCode is "no-signal" or "no-samples" or "digital-silence" && recoveryDeviceName is { } next ? $"当前麦克风没有信号，下次使用 {next}" :
        failureCode is { } code ? AudioErrors.Message(code) :
        fallback ? "基础识别可用，可以开始说话" : "已就绪，可以开始说话";
}
