/*
 * Sealed records describe audio capture: devices, failures that may name a recovery device, stream
 * format, and per-packet byte counts; their value equality compares every property, init-only ones
 * included.
 */
namespace FreeVoice.Platform;

public sealed record AudioDevice(string Id, string Name, bool IsDefault)
{
    public bool IsSystemDefault { get; init; }
    public bool IsCommunicationsDefault { get; init; }
    public InputDeviceMetadata? InputMetadata { get; init; }
}

public sealed record AudioFailure(string Code, string Message)
{
    public string? DiagnosticDetail { get; init; }
    public AudioDevice? RecoveryDevice { get; init; }
}

public sealed record AudioCaptureFormat(string Encoding, string? SubFormat, int BitsPerSample, int Channels, int SampleRate, int BlockAlign);

/// <summary>
/// Each packet holds its whole format record, so packet equality also compares formats field by
/// field.
/// </summary>
public sealed record AudioPacketMetadata(int BytesRecorded, int BufferLength, AudioCaptureFormat Format);
