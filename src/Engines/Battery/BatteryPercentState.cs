namespace ZenbeTro.Engines.Battery;

/// <summary>
/// LastKnownPercent is Unknown (uint.MaxValue) until the first valid reading, and it survives later
/// failures.
/// </summary>
public readonly record struct BatteryPercentState(bool HasCurrentPercent, uint LastKnownPercent)
{
    public const uint Unknown = uint.MaxValue;

    public static readonly BatteryPercentState Initial = new(false, Unknown);

    public BatteryPercentState Apply(BatteryPowerSnapshot snapshot)
    {
        if (!snapshot.NativeSucceeded) {
            // No fresh reading: keep the previous state, including the last
            // known percent, across transient read failures.
            return this;
        }
        if (!snapshot.IsValid) {
            // Fresh but semantically rejected (e.g., percent above 100): there
            // is no trustworthy current reading; the previous last-known
            // percent is kept.
            return new BatteryPercentState(false, LastKnownPercent);
        }

        return new BatteryPercentState(true, snapshot.Percent);
    }

    public bool TryGetCurrent(out uint percent)
    {
        // If there is no current reading, 0 is returned rather than the stale last-known value.
        percent = HasCurrentPercent ? LastKnownPercent : 0;
        return HasCurrentPercent;
    }
}
