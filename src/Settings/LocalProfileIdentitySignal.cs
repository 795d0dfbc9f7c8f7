using System.Threading;

namespace ZenbeTro.Settings;

/// <summary>
/// A coalescing request flag. Only one dispatch is queued at a time: a burst of notifications
/// collapses into a single wakeup that performs one read.
/// </summary>
public sealed class LocalProfileIdentitySignal
{
    private int _pending;

    /// <summary>True when the caller is the one that must queue the dispatch.</summary>
    public bool TryRequest() =>
        Interlocked.Exchange(ref _pending, 1) == 0;

    /// <summary>Clears the request, so a change arriving afterwards re-arms one more pass.</summary>
    public void Consume() =>
        Interlocked.Exchange(ref _pending, 0);

    public bool IsPending => Volatile.Read(ref _pending) == 1;
}
