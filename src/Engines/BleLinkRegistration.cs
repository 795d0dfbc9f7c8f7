/*
 * Ties a BLE source and receiver to their address and connection generation, and tests whether an
 * event still belongs to that installed link.
 */
namespace ZenbeTro.Engines;

internal sealed class BleLinkRegistration<TSource, TReceiver>(
    TSource source,
    TReceiver receiver,
    ulong address,
    long generation)
    where TSource : class
    where TReceiver : class
{
    public TSource Source { get; } = source;
    public TReceiver Receiver { get; } = receiver;
    public ulong Address { get; } = address;
    public long Generation { get; } = generation;
}

internal static class BleLinkRegistrationRules
{
    /// <summary>
    /// Uses reference checks, not equality: the snapshot must be the very instance installed, and
    /// the sender must be its source. A null snapshot fails, and a reconnect that bumps the
    /// generation makes the snapshot stale.
    /// </summary>
    internal static bool IsCurrent<TSource, TReceiver>(
        BleLinkRegistration<TSource, TReceiver>? snapshot,
        BleLinkRegistration<TSource, TReceiver>? installed,
        object? sender,
        bool connected,
        long connectionGeneration)
        where TSource : class
        where TReceiver : class
        => snapshot is not null
            && ReferenceEquals(snapshot, installed)
            && ReferenceEquals(sender, snapshot.Source)
            && connected
            && connectionGeneration == snapshot.Generation;
}
