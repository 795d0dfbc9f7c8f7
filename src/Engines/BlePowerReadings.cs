using System.Runtime.CompilerServices;

namespace ZenbeTro.Engines;

/// <summary>
/// The newest USB power report from the specific BLE link that owns each
/// heartbeat. Older generations, other links of the same generation, and
/// reports no newer than the current one are ignored.
/// </summary>
internal sealed class BlePowerReadings
{
    /// <param name="Amps">The current reported by the link.</param>
    /// <param name="Volts">The voltage reported by the link.</param>
    internal sealed record Sample(ulong Address, long Generation, DateTime ArrivedUtc, double Amps, double Volts)
    {
        /// <summary>Amps × volts.</summary>
        internal double Watts => Amps * Volts;

        /// <summary>Freshness RELATIVE to the heartbeat interval: the reading must fall inside the window derived from it.</summary>
        internal bool IsFreshAt(DateTime nowUtc, int heartbeatSeconds)
        {
            // A negative age, from a clock step backwards, counts as not fresh.
            var age = nowUtc - ArrivedUtc;
            return age >= TimeSpan.Zero && age < BleHeartbeatPolicy.PowerReadingWindow(heartbeatSeconds);
        }
    }

    private Sample? latest;

    /// <summary>
    /// Lock-free keep-newest: a newer generation always wins; within a generation only the same
    /// address with a strictly later arrival replaces it, so the first link to report owns that
    /// generation.
    /// </summary>
    internal void Record(Sample incoming)
    {
        Sample? current;
        do
        {
            current = Volatile.Read(ref latest);
            if (current is not null && (incoming.Generation < current.Generation
                    || (incoming.Generation == current.Generation
                        && (incoming.Address != current.Address
                            || incoming.ArrivedUtc <= current.ArrivedUtc))))
                return;
        }
        // Retries if another thread swapped in a sample between the read and the compare-exchange,
        // re-checking against that newer sample.
        while (!ReferenceEquals(
            Interlocked.CompareExchange(ref latest, incoming, current),
            current));
    }

    /// <summary>
    /// Null unless the newest sample belongs to exactly this address and generation; an older
    /// sample for the link is never returned once another has replaced it.
    /// </summary>
    internal Sample? ForLink(ulong address, long generation)
    {
        var sample = Volatile.Read(ref latest);
        return sample is null
            || sample.Address != address
            || sample.Generation != generation
            ? null
            : sample;
    }
}
