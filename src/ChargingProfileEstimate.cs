using System;
using System.Collections.Generic;
using ZenbeTro.Settings;

namespace ZenbeTro;

/// <summary>
/// Predicts charging time between battery percentages.
///
/// Each 1% step uses the recorded duration for that level when it is plausible
/// (between 1 second and 1 hour). Otherwise it uses a fixed default profile of
/// seconds-per-1% that grows as the battery fills.
/// </summary>
internal static class ChargingProfileEstimate
{
    public static long SecondsBetweenLevels(
        int fromLevel,
        int toLevel,
        IReadOnlyDictionary<int, ChargingProfileSample>? samples)
    {
        long total = 0;
        var from = Math.Clamp(fromLevel, 0, 100);
        var to = Math.Clamp(toLevel, 0, 100);

        // Each step is keyed by its starting level, so 20 to 22 sums levels 20 and 21. When the
        // clamped from is at or above to, the loop never runs and the result is 0.
        for (var level = from; level < to; level++)
        {
            double? observed = null;
            // Missing, null or implausible samples fall back to the default profile per level.
            if (samples != null &&
                samples.TryGetValue(level, out var sample) &&
                sample?.DurationSeconds is { } d &&
                d is >= 1.0 and <= 3600.0)
            {
                observed = d;
            }

            // Away-from-zero rounding turns 2.5 seconds into 3.
            var estimate = observed.HasValue
                ? (long)Math.Round(observed.Value, MidpointRounding.AwayFromZero)
                : DefaultSecondsPerPercent(level);

            total += estimate;
        }

        return total;
    }

    private static int DefaultSecondsPerPercent(int level)
    {
        // With no samples, 0 to 100 totals 15030 seconds.
        return level switch
        {
            < 70 => 80,
            < 80 => 90,
            < 85 => 110,
            < 88 => 160,
            < 90 => 250,
            < 92 => 340,
            < 94 => 560,
            < 96 => 800,
            _ => 900,
        };
    }
}
