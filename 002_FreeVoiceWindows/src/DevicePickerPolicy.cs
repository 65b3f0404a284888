namespace FreeVoice.Windows;

/// <summary>
/// The microphone picker's choices: automatic, the system default, then the connected devices. A
/// saved device that is not connected is still listed, so the picker shows what is saved.
/// </summary>
public sealed class DevicePickerPolicy
{
    public DevicePickerPolicy(IEnumerable<DevicePickerOption> options, string? selectedDeviceId)
    {
        List<DevicePickerOption> all = [new("自动选择", null, false), new("系统默认麦克风", "", false), .. options.Where(o => !string.IsNullOrEmpty(o.Id))];
        if (!string.IsNullOrEmpty(selectedDeviceId) && all.All(o => o.Id != selectedDeviceId)) all.Add(new("原麦克风（未连接）", selectedDeviceId, true));
        Options = all;
        SelectedIndex = all.FindIndex(o => o.Id == selectedDeviceId);
    }
    public IReadOnlyList<DevicePickerOption> Options { get; }
    public int SelectedIndex { get; private set; }
    /// <summary>
    /// The index moves only after save returned; a throwing save leaves the selection as it was.
    /// </summary>
    public void Select(int index, Action<string?> save)
    {
        save(Options[index].Id);
        SelectedIndex = index;
    }
}
