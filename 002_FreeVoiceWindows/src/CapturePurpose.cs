namespace FreeVoice.Windows;

/// <summary>
/// Why audio is captured: only Input is recognised and delivered; the other two hand the samples
/// back through SessionCoordinator.Captured. The test driver parses these names.
/// </summary>
public enum CapturePurpose { Input, MicrophoneTest, Calibration }
