/*
 * Picks the capture device for a stored preference from the current device list and the two role
 * defaults, and reports why. Explicit and SystemDefault modes only look up their own ID. Automatic
 * mode tries the communications default and then the system default, skipping any ID in
 * knownSilentIds. It falls back to a lone physical device only when a default was skipped because
 * it was listed as silent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FreeVoice.Platform
{
    public sealed record InputDeviceChoice(AudioDevice? Device, InputDeviceChoiceReason Reason);
    public static class InputDevicePolicy
    {
        public static InputDeviceChoice Choose(InputDevicePreference preference, IReadOnlyList<AudioDevice> devices, string? systemDefaultId, string? communicationsDefaultId, IReadOnlySet<string>? knownSilentIds = null)
        {
            // IDs are compared exactly and the first matching device wins; a null ID or one not in
            // the list gives null.
            AudioDevice? Lookup(string? id) => id == null ? null : devices.FirstOrDefault(d => d.Id == id);
            bool Eligible(AudioDevice? device) => device is not null && knownSilentIds?.Contains(device.Id) != true;
            if (preference.Mode == InputDeviceSelectionMode.Explicit)
            { var d = Lookup(preference.DeviceId); return new(d, d is null ? InputDeviceChoiceReason.ExplicitMissing : InputDeviceChoiceReason.Explicit); }
            var def = Lookup(systemDefaultId);
            if (preference.Mode == InputDeviceSelectionMode.SystemDefault)
                return new(def, def is null ? InputDeviceChoiceReason.DefaultMissing : InputDeviceChoiceReason.SystemDefault);
            // Any mode other than the three handled ones throws here, after the system default has
            // already been looked up.
            if (preference.Mode != InputDeviceSelectionMode.Automatic) throw new ArgumentOutOfRangeException(nameof(preference));
            var comms = Lookup(communicationsDefaultId);
            if (Eligible(comms)) return new(comms, InputDeviceChoiceReason.CommunicationsDefault);
            if (Eligible(def)) return new(def, InputDeviceChoiceReason.SystemDefault);
            // Reached only when neither default is usable. The fallback runs only if at least one
            // default ID is listed as silent, not when both defaults are simply absent.
            if ((systemDefaultId is not null && knownSilentIds?.Contains(systemDefaultId) == true) ||
                (communicationsDefaultId is not null && knownSilentIds?.Contains(communicationsDefaultId) == true))
            {
                AudioDevice[] physical = devices.Where(d => Eligible(d) &&
                    d.InputMetadata is { IsPhysicalSpeechInput: true, IsMuted: false, VolumeScalar: > 0 }).ToArray();
                // Zero or several candidates give no pick, so no choice between two physical
                // microphones is made here.
                if (physical.Length == 1) return new(physical[0], InputDeviceChoiceReason.KnownSilentUniquePhysicalAlternative);
            }
            return new(null, InputDeviceChoiceReason.NoAvailableDefault);
        }
        public static bool FollowsDefaultRole(InputDevicePreference preference, bool communications) =>
            preference.Mode == InputDeviceSelectionMode.Automatic || (!communications && preference.Mode == InputDeviceSelectionMode.SystemDefault);
    }
}
