/*
 * Describes an input target by session, window handle, process, runtime id and editable/sensitive
 * flags, and lets only one caller claim its delivery.
 */
using System;
using System.Text.Json.Serialization;
using System.Threading;

namespace FreeVoice.Platform;

public sealed class InputTarget(Guid sessionId, nint window, uint processId, int[] runtimeId, bool isEditable, bool isSensitive, string reason)
{
    [JsonIgnore] public nint Window { get; } = window;
    /// <summary>
    /// The nint handle is excluded from JSON, so serializers see it through this long copy instead.
    /// </summary>
    public long WindowValue => Window;
    public Guid SessionId { get; } = sessionId;
    public uint ProcessId { get; } = processId;
    public int[] RuntimeId { get; } = runtimeId;
    public bool IsEditable { get; } = isEditable;
    public bool IsSensitive { get; } = isSensitive;
    public string Reason { get; } = reason;
    int deliveryAttempted;

    /// <summary>
    /// Interlocked.Exchange sets the flag to 1 atomically, so only the first of any concurrent
    /// callers reads 0 and gets true.
    /// </summary>
    internal bool TryConsume() => Interlocked.Exchange(ref deliveryAttempted, 1) == 0;
}
