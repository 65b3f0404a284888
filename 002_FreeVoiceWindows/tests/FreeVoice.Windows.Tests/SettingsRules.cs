using System.Runtime.CompilerServices;
using FreeVoice.Platform;

namespace FreeVoice.Windows.Tests;

/// <summary>
/// Hotkey capture, hotkey and device settings, notices and the stored settings' rules.
/// </summary>
public sealed class SettingsRules
{
    /// <summary>
    /// new AppSettings() reads HotkeyChord.Default, which needs WPF's KeyInterop; an uninitialized
    /// record copied with `with` gets the same fields without it.
    /// </summary>
    internal static AppSettings Settings(HotkeyMode mode = HotkeyMode.PushToTalk, uint modifiers = 3, uint key = 0x20, string? model = null) =>
        ((AppSettings)RuntimeHelpers.GetUninitializedObject(typeof(AppSettings))) with { Mode = mode, Chord = new(modifiers, key), PublicDictionary = true, ModelDirectory = model };

    [Theory]
    [InlineData(new uint[] { 0xA2, 0xA0, 0x4B }, 6u, 0x4Bu)]     // Ctrl + Shift + K
    [InlineData(new uint[] { 0xA4, 0x11, 0x20 }, 3u, 0x20u)]      // left Alt, then Ctrl re-reported generically
    [InlineData(new uint[] { 0xA3 }, 0u, 0xA3u)]                  // right Ctrl alone
    [InlineData(new uint[] { 0x5B, 0x41 }, 8u, 0x41u)]            // Win + A
    public void GestureTurnsReleasedKeysIntoAChord(uint[] keys, uint modifiers, uint key)
    {
        var gesture = new HotkeyCaptureGesture();
        foreach (var down in keys) gesture.Down(down);
        gesture.Down(keys[0]);
        foreach (var up in keys[..^1]) Assert.Null(gesture.Up(up));
        Assert.Equal(new HotkeyCaptureResult(new HotkeyChord(modifiers, key), null, false), gesture.Up(keys[^1]));
    }

    [Theory]
    [InlineData(new uint[] { 0x41 }, false)]              // a bare key would swallow typing
    [InlineData(new uint[] { 0xA2, 0x41, 0x42 }, false)]  // two ordinary keys
    [InlineData(new uint[] { 0xA2, 0xA0 }, false)]        // modifiers only
    [InlineData(new uint[] { 0xA2, 0x1B }, true)]         // Esc cancels
    public void GestureRejectsOrCancels(uint[] keys, bool canceled)
    {
        var gesture = new HotkeyCaptureGesture();
        Assert.Null(gesture.Up(0x43)); // a key held before the capture began
        foreach (var down in keys) gesture.Down(down);
        HotkeyCaptureResult? result = null;
        foreach (var up in keys) result = gesture.Up(up);
        Assert.NotNull(result);
        Assert.Null(result.Chord);
        Assert.Equal(canceled, result.Canceled);
        Assert.Equal(canceled, result.Error is null);
    }

    [Fact]
    public void HotkeyIsNotSavedWithoutARegisteredBinding()
    {
        var saved = false;
        Assert.False(HotkeySettingsTransaction.Apply(null, Settings(), Settings(modifiers: 2, key: 0x4B), _ => saved = true, out var failure, out var ready));
        Assert.Equal((false, false), (saved, ready));
        Assert.NotNull(failure);
    }

    [Theory]
    [InlineData("b", 3, "b")]
    [InlineData("gone", 4, "gone")]
    public void DevicePickerFollowsThePreferenceConvention(string? saved, int index, string? id)
    {
        var picker = new DevicePickerPolicy([new("A", "a", false), new("B", "b", false)], saved);
        Assert.Equal(index, picker.SelectedIndex);
        Assert.Equal(id, picker.Options[index].Id);
        Assert.Equal(saved == "gone", picker.Options[index].Missing);
        string? stored = "unset";
        picker.Select(1, value => stored = value);
        Assert.Equal(("", 1), (stored, picker.SelectedIndex));
        Assert.Throws<IOException>(() => picker.Select(2, _ => throw new IOException()));
        Assert.Equal(1, picker.SelectedIndex);
    }

    [Fact]
    public void NoticePolicyRemembersOnlyAudioFailureMessages()
    {
        var policy = new SessionNoticePolicy();
        var muted = AudioErrors.Message("microphone-muted");
        policy.Observe("model-missing", "模型缺失", AudioErrors.Message("model-missing"));
        Assert.False(policy.IsPreviousAudioMessage("模型缺失"));
        policy.Observe("microphone-muted", muted, muted);
        policy.Observe(null, null, AudioErrors.Message(""));
        Assert.True(policy.IsPreviousAudioMessage(muted));
        policy.Clear();
        Assert.False(policy.IsPreviousAudioMessage(muted));
    }

    [Theory]
    [InlineData(true, false, false, "model-missing", "偏好文件损坏，请先恢复偏好")]
    [InlineData(false, false, false, "model-missing", "需要安装本地识别模型")]
    [InlineData(false, true, false, null, "正在准备本地识别")]
    [InlineData(false, false, true, "no-signal", "快捷键被占用，请在偏好中更换")]
    [InlineData(false, true, true, "no-signal", "当前麦克风没有信号，下次使用 USB")]
    [InlineData(false, true, true, "permission-denied", "麦克风访问已关闭，请在 Windows 设置中允许桌面应用使用麦克风。")]
    [InlineData(false, true, true, null, "基础识别可用，可以开始说话")]
    public void AvailabilityLineFollowsRecoveryOrder(bool readOnly, bool hotkey, bool ready, string? code, string expected) =>
        Assert.Equal(expected, InputAvailabilityPresentation.State(readOnly, hotkey, ready, code, true, "USB"));

    [Theory]
    [InlineData(HotkeyMode.PushToTalk, "按住 右 Ctrl 说话，松开后文字输入到光标处。")]
    [InlineData(HotkeyMode.Toggle, "按一下 右 Ctrl 说话，再按一次后文字输入到光标处。")]
    public void HomeGuideNamesTheCurrentChordAndMode(HotkeyMode mode, string expected) =>
        Assert.Equal(expected, HomeInputGuide.Text("按住 Ctrl + Space 说话，松开后文字输入到光标处。", mode, "右 Ctrl"));

    [Theory]
    [InlineData("FreeVoice", true)]
    [InlineData("FreeVoice/sub", true)]
    [InlineData("freevoice/", true)]
    [InlineData("FreeVoice-Test/run", false)]
    public void TestModeRefusesTheRealDataFolder(string relative, bool refused)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), relative);
        var parse = () => LaunchOptions.Parse(["--test-mode", "--data-dir", path]);
        if (refused) Assert.Throws<InvalidOperationException>(parse);
        else
        {
            Assert.Equal(path, parse().DataDirectory);
            // Switching the correction observer off is a test-mode diagnosis only.
            Assert.Throws<InvalidOperationException>(() => LaunchOptions.Parse(["--test-disable-observer"]));
        }
    }

    [Theory]
    [InlineData("nope")]
    [InlineData("null")]
    [InlineData("big")]
    public void CorruptSettingsAreRefusedAndKept(string content)
    {
        var store = new SettingsStore(Directory.CreateTempSubdirectory("fv-settings-").FullName);
        File.WriteAllText(store.FilePath, content == "big" ? new string(' ', 65 * 1024) + "{}" : content);
        var before = File.ReadAllText(store.FilePath);
        Assert.True(Record.Exception(store.Load) is InvalidDataException or System.Text.Json.JsonException);
        Assert.Equal(before, File.ReadAllText(store.FilePath));
    }

    [Theory]
    [InlineData(7, 3u, 0x20u, null)]
    [InlineData(0, 0u, 0x41u, null)]
    [InlineData(0, 3u, 0x20u, "relative/model")]
    public void InvalidSettingsAreNeverSaved(int mode, uint modifiers, uint key, string? model)
    {
        var store = new SettingsStore(Directory.CreateTempSubdirectory("fv-settings-").FullName);
        store.Save(Settings());
        var before = File.ReadAllText(store.FilePath);
        Assert.Throws<InvalidDataException>(() => store.Save(Settings((HotkeyMode)mode, modifiers, key, model)));
        Assert.Equal(before, File.ReadAllText(store.FilePath));
    }
}
