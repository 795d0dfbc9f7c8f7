/*
 * Keeps running sums of voltage and current for a charge session and turns them into averages on
 * demand. AddPower filters and throttles readings, Snapshot divides the sums into a stats record,
 * and Reset clears everything for the next session. Encode and Decode persist the raw sums with
 * the last sample time and health, so a restored accumulator keeps throttling and averaging where
 * it stopped.
 */
using System.Text.Json;

namespace ZenbeTro.Services.History;

// The running averages behind a charge session's summary.
internal sealed class ChargeSessionAccumulator
{
    // One reading per ten seconds.
    internal static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(10);

    private int samples;
    private double sumVolts;
    private double sumAmps;
    private DateTimeOffset? lastSampleAt;
    private double? healthPct;

    // Only finite, non-negative readings count, and no more than one per SampleInterval.
    internal bool AddPower(DateTimeOffset at, double volts, double amps, double? healthPct)
    {
        if (!IsReading(volts) || !IsReading(amps)) return false;
        // A reading earlier than the last one is not throttled, so a clock that steps back still
        // admits samples; with the last at 12:00:00, a reading at 12:00:07 is dropped and one at
        // 12:00:10 counts.
        if (lastSampleAt is { } last && at >= last && at - last < SampleInterval) return false;
        samples++;
        sumVolts += volts;
        sumAmps += amps;
        lastSampleAt = at;
        // A missing or invalid health value keeps the previous one rather than clearing it.
        if (healthPct is { } percent && IsHealth(percent)) this.healthPct = percent;
        return true;
    }

    internal void Reset()
    {
        samples = 0; sumVolts = sumAmps = 0;
        lastSampleAt = null;
        healthPct = null;
    }

    /// <summary>
    /// No samples gives null, which also avoids dividing by zero; temperature and thermal fields
    /// stay null because nothing here collects them.
    /// </summary>
    internal ChargeSessionStats? Snapshot() =>
        samples == 0 ? null
            : new ChargeSessionStats(samples, sumVolts / samples, sumAmps / samples,
                null, null, null,
                healthPct, healthPct is null ? null : ChargeSessionStats.MeasuredHealth, null);

    private static bool IsReading(double value) => double.IsFinite(value) && value >= 0;
    private static bool IsHealth(double value) => double.IsFinite(value) && value > 0;

    // The sums are all the averages need; persisting means would drift each time they were
    // recombined.
    internal string Encode() => JsonSerializer.Serialize(
        new Saved(samples, sumVolts, sumAmps, lastSampleAt, healthPct));

    internal static ChargeSessionAccumulator Decode(string? json)
    {
        var accumulator = new ChargeSessionAccumulator();
        if (string.IsNullOrWhiteSpace(json)) return accumulator;
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(json);
            // A negative count, a negative or non-finite sum, or samples without a last sample
            // time discards the whole saved state.
            if (saved is null || saved.Samples < 0 || saved.SumVolts < 0 || saved.SumAmps < 0 ||
                !double.IsFinite(saved.SumVolts) || !double.IsFinite(saved.SumAmps) ||
                saved.Samples > 0 && saved.LastSampleAt is null) return accumulator;
            accumulator.samples = saved.Samples;
            accumulator.sumVolts = saved.SumVolts;
            accumulator.sumAmps = saved.SumAmps;
            accumulator.lastSampleAt = saved.LastSampleAt;
            accumulator.healthPct = saved.HealthPct is { } percent && IsHealth(percent) ? percent : null;
            return accumulator;
        }
        catch (JsonException) { return accumulator; }
    }

    private sealed record Saved(
        int Samples,
        double SumVolts,
        double SumAmps,
        DateTimeOffset? LastSampleAt,
        double? HealthPct);
}
