using FreeVoice.Platform;

namespace FreeVoice.Platform.Tests;

public class DeviceChoiceTests
{
    // Metadata as EndpointInputMetadataReader builds it: the kind comes from Classify.
    static AudioDevice Device(string id, string? enumerator = "USB", uint formFactor = 4, bool muted = false, float volume = 0.5f) =>
        new(id, id, false) { InputMetadata = new(formFactor, null, enumerator, InputDeviceMetadata.Classify(enumerator, formFactor)) { IsMuted = muted, VolumeScalar = volume } };

    [Theory]
    // Explicit and SystemDefault keep their device even when it is known-silent.
    [InlineData("usb", "def", null, "usb", "usb", InputDeviceChoiceReason.Explicit)]
    [InlineData("gone", "def", null, "", null, InputDeviceChoiceReason.ExplicitMissing)]
    [InlineData("", "def", null, "def", "def", InputDeviceChoiceReason.SystemDefault)]
    [InlineData("", "missing", null, "", null, InputDeviceChoiceReason.DefaultMissing)]
    [InlineData(null, "def", "comms", "", "comms", InputDeviceChoiceReason.CommunicationsDefault)]
    [InlineData(null, "def", "comms", "comms", "def", InputDeviceChoiceReason.SystemDefault)]
    // The silent default's only usable physical alternative; net, muted and silent-volume endpoints don't count.
    [InlineData(null, "def", "comms", "def,comms", "usb", InputDeviceChoiceReason.KnownSilentUniquePhysicalAlternative)]
    // With two physical alternatives (def and usb) none is guessed.
    [InlineData(null, "comms", null, "comms", null, InputDeviceChoiceReason.NoAvailableDefault)]
    // A default absent from the list is not a silent one, so no fallback is guessed.
    [InlineData(null, "missing", null, "", null, InputDeviceChoiceReason.NoAvailableDefault)]
    public void ChoosesByPreference(string? selected, string systemDefault, string? communications, string silent, string? expected, InputDeviceChoiceReason reason)
    {
        AudioDevice[] devices = [Device("def"), Device("comms", "SWD"), Device("usb"), Device("net", "USB", 0), Device("muted", muted: true), Device("quiet", volume: 0), Device("swd", "SWD")];
        var choice = InputDevicePolicy.Choose(InputDevicePreference.FromSelectedDeviceId(selected), devices, systemDefault, communications, silent.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet());
        Assert.Equal((expected, reason), (choice.Device?.Id, choice.Reason));
    }

    [Theory]
    [InlineData(@"{1}.USB\VID_046D&PID_0825&MI_02\7&1F4C3B1&0&0002", @"USB\VID_046D&PID_0825&MI_02\7&1F4C3B1&0&0002")]
    [InlineData(@"HDAUDIO\FUNC_01\4&1", @"HDAUDIO\FUNC_01\4&1")]
    [InlineData(@"{1}.USB\VID_046D", null)]
    [InlineData(@"{1}.USB\VID 046D\7&1", null)]
    [InlineData(@"{2}.USB\VID_046D\7&1", null)]
    public void ControllerIdBecomesInstanceId(string raw, string? expected) => Assert.Equal(expected, ControllerInstanceIdPolicy.CompatibilityCandidate(raw));

    [Theory]
    [InlineData("usb", 4u, InputHardwareKind.Physical)]
    [InlineData("USB", 0u, InputHardwareKind.Network)]
    [InlineData("SWD", 4u, InputHardwareKind.Unknown)]
    [InlineData(null, null, InputHardwareKind.Unknown)]
    public void ClassifiesHardware(string? enumerator, uint? formFactor, InputHardwareKind kind) => Assert.Equal(kind, InputDeviceMetadata.Classify(enumerator, formFactor));
}
