/*
 * Immutable record pairing two outcome flags with a reason string.
 */
using System.Windows;

namespace FreeVoice.Platform;

public sealed record DeliveryResult(bool Delivered, bool Copied, string Reason);
