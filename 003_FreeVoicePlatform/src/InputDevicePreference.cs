/*
 * Maps the stored selected-device string to a selection mode and back. Null means Automatic, an
 * empty string means SystemDefault, and any other value is an explicit endpoint ID, so
 * FromSelectedDeviceId and SelectedDeviceId round-trip.
 */
using System;

namespace FreeVoice.Platform
{
    public sealed record InputDevicePreference(InputDeviceSelectionMode Mode, string? DeviceId = null)
    {
        public static InputDevicePreference FromSelectedDeviceId(string? id) => id switch
        {
            null => new(InputDeviceSelectionMode.Automatic),
            "" => new(InputDeviceSelectionMode.SystemDefault),
            _ => new(InputDeviceSelectionMode.Explicit, id)
        };
        public string? SelectedDeviceId => Mode switch
        {
            InputDeviceSelectionMode.Automatic => null,
            InputDeviceSelectionMode.SystemDefault => "",
            InputDeviceSelectionMode.Explicit when !string.IsNullOrEmpty(DeviceId) => DeviceId,
            _ => throw new ArgumentException("Explicit input preference requires an endpoint ID")
        };
    }
}
