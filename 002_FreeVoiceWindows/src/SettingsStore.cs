/*
 * Persists user preferences as JSON in settings.json, under local app data or a test directory.
 * Load and Save both run Validate, so an invalid record is never written and a bad file throws
 * instead of being silently replaced. RecoverWithBackup is the explicit path that keeps a copy and
 * writes defaults. The gateway forwards every member straight to AudioCaptureService.
 */
using System.Text.Json;
using FreeVoice.Platform;

namespace FreeVoice.Windows;

public sealed record AppSettings
{
    public HotkeyMode Mode { get; init; }
    public HotkeyChord Chord { get; init; } = HotkeyChord.Default;
    public string? DeviceId { get; init; }
    public string? ModelDirectory { get; init; }
    public bool PublicDictionary { get; init; } = true;
    public bool Welcomed { get; init; }
}

public sealed class SettingsStore(string? testDirectory = null)
{
    public string Directory { get; } = testDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FreeVoice");
    public string FilePath => Path.Combine(Directory, "settings.json");

    public AppSettings Load()
    {
        // A missing file is not an error; defaults apply, with Chord set to HotkeyChord.Default
        // and PublicDictionary true.
        if (!File.Exists(FilePath)) return new();
        var fileInfo = new FileInfo(FilePath);
        // Files over 64 KiB are rejected before they are read.
        if (fileInfo.Length > 64 * 1024) throw new InvalidDataException("偏好文件损坏，已保留原文件");
        var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? throw new InvalidDataException("偏好文件损坏，已保留原文件");
        Validate(settings);
        return settings;
    }
    public static void Validate(AppSettings value)
    {
        var invalidModelDirectory = value.ModelDirectory is not null
            && !Path.IsPathFullyQualified(value.ModelDirectory);
        // ModelDirectory may be null but not empty or relative. DeviceId may be at most 1024
        // characters. The chord must pass HotkeyKeyPolicy.
        if (!Enum.IsDefined(value.Mode) || HotkeyKeyPolicy.Error(value.Chord) is not null ||
            value.DeviceId?.Length > 1024 || value.ModelDirectory == "" || invalidModelDirectory)
            throw new InvalidDataException("偏好配置无效，已保留原文件；请恢复后再保存。");
    }
    public void RecoverWithBackup()
    {
        if (File.Exists(FilePath))
            File.Copy(FilePath, $"{FilePath}.invalid-{DateTime.UtcNow:yyyyMMddHHmmss}", false);
        Save(new());
    }
    public void Save(AppSettings settings)
    {
        Validate(settings);
        System.IO.Directory.CreateDirectory(Directory);
        // Writes to a uniquely named temp file and then moves it over the target, so a failed
        // write leaves the old file intact. The finally block removes the temp file only if the
        // move did not happen.
        var temp = FilePath + "." + Guid.NewGuid() + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(settings)); File.Move(temp, FilePath, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

public sealed class AudioCaptureGateway(AudioCaptureService service) : IAudioCaptureGateway
{
    public string? SelectedDeviceId { get => service.SelectedDeviceId; set => service.SelectedDeviceId = value; }
    public IReadOnlyList<AudioDevice> Devices => service.Devices;
    public event Action<AudioFailure>? Failure { add => service.Failure += value; remove => service.Failure -= value; }
    public Task StartAsync(CancellationToken ct = default) => service.StartAsync(ct);
    public Task<float[]> StopAsync(CancellationToken ct = default) => service.StopAsync(ct);
    public Task ClearCapturedAudioAsync(CancellationToken ct = default) => service.ClearCapturedAudioAsync(ct);
    public void Dispose() => service.Dispose();
}
