/*
 * Holds at most one recorded utterance with its texts for a limited time, three minutes by
 * default. Expiry is checked lazily on every read and also by a one-shot timer, so old samples are
 * zeroed even when nobody reads them. When an utterance is replaced, cleared or expires, its id is
 * kept with that reason, so a later lookup by that id fails with the reason. All state is guarded
 * by one lock, and callers get copies of the sample array.
 */
namespace FreeVoice.Engine;

public sealed record RecentUtterance(
    Guid Id,
    float[] Samples,
    string DeliveredText,
    string RecognizedText,
    DateTimeOffset CreatedAt);

public sealed record RecentUtteranceInfo(
    Guid Id,
    string DeliveredText,
    string RecognizedText,
    DateTimeOffset CreatedAt);

public sealed class RecentUtteranceStore(TimeSpan? ttl = null, Func<DateTimeOffset>? now = null) : IDisposable
{
    private readonly TimeSpan ttl = ttl ?? TimeSpan.FromMinutes(3);
    private readonly Func<DateTimeOffset> now = now ?? (() => DateTimeOffset.UtcNow);
    private readonly object sync = new();
    /// <summary>
    /// Keeps reasons for the last 8 retired ids in insertion order.
    /// </summary>
    private readonly OrderedDictionary<Guid, string> retired = [];
    private RecentUtterance? stored;
    private System.Threading.Timer? purge;

    public RecentUtterance? Current
    {
        get
        {
            lock (sync)
            {
                Expire();
                // Clones the samples so callers cannot alter or see the zeroing of the stored
                // array.
                return stored is null ? null : stored with { Samples = (float[])stored.Samples.Clone() };
            }
        }
    }

    public RecentUtteranceInfo? CurrentInfo
    {
        get
        {
            lock (sync)
            {
                Expire();
                return stored is null ? null : new RecentUtteranceInfo(
                    stored.Id, stored.DeliveredText, stored.RecognizedText, stored.CreatedAt);
            }
        }
    }

    public bool HoldsSamples
    {
        get
        {
            lock (sync)
            {
                Expire();
                return stored is not null;
            }
        }
    }

    /// <summary>
    /// Called inside the lock with each sample copy that Lookup hands out.
    /// </summary>
    internal Action<float[]>? SnapshotCreated { get; set; }

    public Guid Record(float[] samples, string deliveredText, string? recognizedText = null)
    {
        lock (sync)
        {
            // Retiring first zeroes the previous samples and disposes its timer.
            Retire("replaced");
            stored = new RecentUtterance(
                Guid.NewGuid(), (float[])samples.Clone(), deliveredText,
                recognizedText ?? deliveredText, now());
            Guid id = stored.Id;
            purge = new System.Threading.Timer(_ =>
            {
                lock (sync)
                {
                    // The id check stops a late timer from retiring a newer utterance.
                    if (stored?.Id == id)
                    {
                        Retire("expired");
                    }
                }
            }, null, ttl, System.Threading.Timeout.InfiniteTimeSpan);
            return id;
        }
    }

    public void Validate(Guid? id = null)
    {
        lock (sync)
        {
            RequireCurrent(id);
        }
    }

    private RecentUtterance RequireCurrent(Guid? id)
    {
        Expire();
        if (stored is not null && (id is null || id == stored.Id))
        {
            return stored;
        }

        // The message is the stored retire reason for a known id, "none" when no id was given, and
        // "replaced" for an id that is not stored or has been dropped from the retired list.
        throw new InvalidOperationException(
            id is { } requested && retired.TryGetValue(requested, out var reason)
                ? reason : id is null ? "none" : "replaced");
    }

    public RecentUtterance Lookup(Guid? id = null)
    {
        lock (sync)
        {
            RecentUtterance current = RequireCurrent(id);
            RecentUtterance snapshot = current with { Samples = (float[])current.Samples.Clone() };
            SnapshotCreated?.Invoke(snapshot.Samples);
            return snapshot;
        }
    }

    public void Clear(string reason = "cleared")
    {
        lock (sync)
        {
            Retire(reason);
        }
    }

    private void Expire()
    {
        if (stored is not null && now() - stored.CreatedAt >= ttl)
        {
            Retire("expired");
        }
    }

    private void Retire(string reason)
    {
        purge?.Dispose();
        purge = null;
        if (stored is null)
        {
            return;
        }

        // When a 9th entry is added, the oldest is removed.
        retired[stored.Id] = reason;
        if (retired.Count > 8)
        {
            retired.Remove(retired.Keys.First());
        }

        // Zeroes the stored array in place.
        Array.Clear(stored.Samples);
        stored = null;
    }

    public void Dispose()
    {
        // Disposing retires the current utterance with the reason "cleared".
        Clear();
    }
}
