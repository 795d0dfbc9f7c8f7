/*
 * Snapshot of what a poll was started against; Matches accepts a result only if the current target
 * still has the same nonzero address, the same engine and connection objects, and both generation
 * counters unchanged.
 */
namespace ZenbeTro.Services.Fleet {
    internal readonly record struct FleetPollTarget<TControl, TConnection>(
        TControl? Engine, TConnection? Connection, ulong Address,
        long LinkGeneration, long ManualGeneration)
        where TControl : class where TConnection : class {
        internal bool Matches(FleetPollTarget<TControl, TConnection>? current)
            => current is { } target && Address != 0 && Address == target.Address
                && ReferenceEquals(Engine, target.Engine)
                && ReferenceEquals(Connection, target.Connection)
                && LinkGeneration == target.LinkGeneration
                && ManualGeneration == target.ManualGeneration;
    }
}
