/*
 * Maps installer state to button labels, chooses the page to show once a model is ready, and turns
 * download exceptions into one user-facing message that ends with a retry hint.
 */
using System;
using System.IO;
using System.Linq;

namespace FreeVoice.Windows;

public static class ModelRecoveryFlow
{
    public const string PauseLabel = "暂停下载";
    public const string ResumeLabel = "下载 / 继续";

    public static string DownloadAction(bool running) => running ? PauseLabel : ResumeLabel;

    /// <summary>
    /// Returns null off the recovery page so callers leave navigation alone; the page stays on
    /// recovery while settings are read-only or the hotkey is not ready.
    /// </summary>
    public static string? PageAfterReady(string page, bool welcomed, bool hotkeyReady, bool settingsReadOnly)
    {
        if (page != "recovery") return null;
        if (settingsReadOnly || !hotkeyReady) return "recovery";
        return welcomed ? "home" : "welcome";
    }

    public static string DownloadFailure(Exception e)
    {
        // Network-type exceptions, including task cancellations, are matched first. An IOException
        // or InvalidDataException message is shown as it is only if IsPlainChinese accepts it.
        var detail = e switch
        {
            System.Net.Http.HttpRequestException or System.Net.Http.HttpIOException or System.Net.Sockets.SocketException
                or TimeoutException or System.Threading.Tasks.TaskCanceledException => "网络连接中断，已下载的部分会保留",
            UnauthorizedAccessException => "无法写入模型目录，请检查本机目录权限",
            IOException or InvalidDataException when IsPlainChinese(e.Message) => e.Message,
            _ => "下载过程出现问题，已下载的部分会保留"
        };
        return $"下载未完成：{detail}。可点“下载 / 继续”继续，或选择已有模型目录。";
    }

    /// <summary>
    /// Accepts 1 to 40 characters with no ASCII letters and at least one character in
    /// U+4E00–U+9FFF; for example, any message containing "HTTP" is rejected.
    /// </summary>
    static bool IsPlainChinese(string message) => message.Length is > 0 and <= 40 &&
        !message.Any(c => c < 128 && char.IsLetter(c)) && message.Any(c => c is >= (char)0x4e00 and < (char)0xa000);
}
