namespace FreeVoice.Windows;

/// <summary>
/// Id follows InputDevicePreference: null is automatic, "" the system default, else an endpoint
/// id. Missing marks a saved device that is not connected now.
/// </summary>
public sealed record DevicePickerOption(string Label, string? Id, bool Missing);
