namespace FreeVoice.Platform;

/// <summary>
/// Why InputDevicePolicy.Choose picked (or failed to pick) a device; the name is reported in the
/// no-signal diagnostics.
/// </summary>
public enum InputDeviceChoiceReason { Explicit, ExplicitMissing, SystemDefault, DefaultMissing, CommunicationsDefault, KnownSilentUniquePhysicalAlternative, NoAvailableDefault }

/// <summary>
/// Automatic is 0 so a missing preference follows the communications and system defaults.
/// </summary>
public enum InputDeviceSelectionMode { Automatic, SystemDefault, Explicit }

public enum InputHardwareKind { Physical, Network, Unknown }
