/*
 * Describes one audio input endpoint, sorts it into a hardware kind, and screens raw controller
 * instance IDs. Classify derives HardwareKind from the controller enumerator and form factor, and
 * IsPhysicalSpeechInput combines that kind with form factor 4, 5 or 6.
 */
using System;
using System.Linq;

namespace FreeVoice.Platform
{
    public sealed record InputDeviceMetadata(
        uint? EndpointFormFactor,
        string? ControllerDeviceId,
        string? EnumeratorName,
        InputHardwareKind HardwareKind,
        int? PropertyError = null,
        uint? PnpError = null)
    {
        public bool? IsMuted { get; init; }
        public float? VolumeScalar { get; init; }
        public string? ControllerInstanceId { get; init; }
        public string? InstanceIdSource { get; init; }
        public bool IsPhysicalSpeechInput => HardwareKind == InputHardwareKind.Physical && EndpointFormFactor is 4u or 5u or 6u;
        /// <summary>
        /// A form factor of 0 gives Network whatever the enumerator is. Otherwise the enumerator is
        /// matched case-insensitively, so "usb" counts as Physical, while a null or unlisted
        /// enumerator gives Unknown.
        /// </summary>
        public static InputHardwareKind Classify(string? controllerEnumerator, uint? formFactor) =>
            formFactor == 0 ? InputHardwareKind.Network :
            controllerEnumerator?.ToUpperInvariant() is "USB" or "PCI" or "HDAUDIO" or "BTHENUM" or "BTHHFENUM"
                ? InputHardwareKind.Physical
                : InputHardwareKind.Unknown;
    }

    public static class ControllerInstanceIdPolicy
    {
        /// <summary>
        /// Example: "{1}.A\B\C" loses its prefix and returns "A\B\C", while "A\B" has only two
        /// parts and returns null.
        /// </summary>
        public static string? CompatibilityCandidate(string? raw)
        {
            if (raw == null) return null;
            var s = raw.StartsWith("{1}.", StringComparison.Ordinal) ? raw.Substring(4) : raw;
            if (s.Length == 0 || s.Length > 200 || s.Any(c => char.IsWhiteSpace(c) || c == '\0' || c == '{' || c == '}' || c == '/')) return null;
            var p = s.Split('\\');
            return p.Length == 3 && p.All(part => part.Length > 0) ? s : null;
        }
    }
}
