namespace ZenbeTro.Engines;

/// <summary>
/// Trapezoidal interval watt-hours with freshness-gap quarantine. Zero is a sample and never
/// "missing". Pure, with all times supplied by the caller.
/// </summary>
public sealed class ChargingIntervalEnergy
{
    private readonly DateTime startUtc;
    private readonly TimeSpan tolerance;
    private readonly List<Sample> samples = new();

    /// <param name="cadenceSeconds">Heartbeat cadence in effect, resolved by
    /// <see cref="BleHeartbeatPolicy"/>.</param>
    public ChargingIntervalEnergy(DateTime startUtc, int cadenceSeconds)
    {
        this.startUtc = RequireUtc(startUtc, nameof(startUtc));
        // Tolerance is the resolved cadence plus the response deadline. Later gap and edge checks
        // compare against this combined value, so cadence alone is never enough.
        tolerance = TimeSpan.FromSeconds(BleHeartbeatPolicy.Resolve(cadenceSeconds)) + BleHeartbeatPolicy.ResponseDeadline;
    }

    /// <summary>Number of accepted samples (excludes rejected out-of-window/negative/non-finite ones).</summary>
    public int AcceptedCount => samples.Count;

    /// <summary>Latest accepted watts, or null when none.</summary>
    public double? LatestWatts => samples.Count == 0 ? null : samples[^1].Watts;

    /// <summary>Latest accepted sample timestamp, or null when none.</summary>
    public DateTime? LatestTimestampUtc => samples.Count == 0 ? null : samples[^1].AtUtc;

    /// <summary>Span between the first and last accepted in-window samples.</summary>
    public TimeSpan CoveredSpan(DateTime endUtc)
    {
        var inWindow = InWindow(endUtc);
        return inWindow.Count >= 2 ? inWindow[^1].AtUtc - inWindow[0].AtUtc : TimeSpan.Zero;
    }

    /// <returns>True when accepted; false when rejected (negative/non-finite/before the start/
    /// not after the latest sample).</returns>
    public bool Add(DateTime timestampUtc, double watts)
    {
        RequireUtc(timestampUtc, nameof(timestampUtc));
        if (!double.IsFinite(watts) || watts < 0)
        {
            return false;
        }
        if (timestampUtc < startUtc)
        {
            return false;
        }
        // Timestamps must strictly increase. An equal time would create a zero-width trapezoid,
        // and an earlier time would give a negative gap.
        if (samples.Count > 0 && timestampUtc <= samples[^1].AtUtc)
        {
            return false;
        }
        samples.Add(new Sample(timestampUtc, watts));
        return true;
    }

    /// <returns>The interval watt-hours over [start,end], or null when insufficient/partial
    /// coverage (no phantom fill inside a dropout gap larger than tolerance).</returns>
    public double? GetWattHours(DateTime endUtc)
    {
        RequireUtc(endUtc, nameof(endUtc));
        var inWindow = InWindow(endUtc);
        if (endUtc <= startUtc || inWindow.Count < 2)
        {
            return null;
        }
        var first = inWindow[0];
        var last = inWindow[^1];
        // The first sample bounds the left edge: starting later would silently drop the gap.
        if (first.AtUtc - startUtc > tolerance)
        {
            return null;
        }
        // The right edge is held at the last observed watts, bounded by tolerance.
        if (endUtc - last.AtUtc > tolerance)
        {
            return null;
        }
        // Half coverage gate: the bounded edge holds need two real samples covering at least half
        // the window, so they can never stand in for information.
        if (last.AtUtc - first.AtUtc < (endUtc - startUtc) / 2)
        {
            return null;
        }
        // Each edge is held flat at its nearest sample's watts. With start 0 s, a first sample of
        // 10 W at 2 s, and a last sample of 20 W at 58 s with end at 60 s, the edges add 10*2 +
        // 20*2 = 60 watt-seconds.
        double wattSeconds = first.Watts * (first.AtUtc - startUtc).TotalSeconds + last.Watts * (endUtc - last.AtUtc).TotalSeconds;
        for (int i = 1; i < inWindow.Count; i++)
        {
            var gap = inWindow[i].AtUtc - inWindow[i - 1].AtUtc;
            // A dropout longer than tolerance voids the whole interval. Filling the gap with an
            // estimate would invent energy.
            if (gap > tolerance)
            {
                return null;
            }
            // This is the trapezoid step. For 10 W and 20 W three seconds apart, it adds 15 * 3 =
            // 45 watt-seconds. A zero-watt sample still counts as a real point here.
            wattSeconds += (inWindow[i - 1].Watts + inWindow[i].Watts) / 2 * gap.TotalSeconds;
        }
        return wattSeconds / 3600.0;
    }

    private List<Sample> InWindow(DateTime endUtc)
    {
        // Samples after endUtc are left out, so the same accumulator can be queried at an earlier
        // end. Samples are ordered by time, so the filtered list stays sorted.
        return samples.Where(s => s.AtUtc <= endUtc).ToList();
    }

    /// <summary>
    /// Every time must be UTC. Mixing kinds would shift the intervals by the local offset.
    /// </summary>
    private static DateTime RequireUtc(DateTime value, string name)
    {
        if (value.Kind != DateTimeKind.Utc)
        {
            throw new ArgumentException("Times must be UTC.", name);
        }
        return value;
    }

    private readonly record struct Sample(DateTime AtUtc, double Watts);
}
