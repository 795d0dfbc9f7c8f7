using System;

namespace ZenbeTro.Engines;

/// <summary>Two independent countdowns armed as sleep begins.</summary>
internal readonly record struct SleepChargeTimers(
    long OffSeconds, long OnSeconds);

/// <summary>Pure planning rules for an overnight sleep window.</summary>
internal static class SleepChargePlanRules
{
    /// <summary>Resume level: limit less tolerated overnight drain.</summary>
    internal static int ResumeLevel(int limit, int allowedDrop) =>
        Math.Max(0, limit - allowedDrop);

    /// <summary>Converts SoC span and drain into two timer seconds.</summary>
    internal static bool TryCompute(
        int soc,
        int resume,
        double drainPctPerHour,
        long onSecondsToLimit,
        long maxTimerSeconds,
        out SleepChargeTimers timers)
    {
        timers = default;
        // No off timer when charge is already at or below the resume level.
        if (soc <= resume)
        {
            return false;
        }
        // Example: soc 80, resume 70, drain 2 %/h gives 10 / 2 * 3600 = 18000 seconds, capped at
        // maxTimerSeconds.
        var off = Math.Min(
            (long)((soc - resume) / drainPctPerHour * 3600),
            maxTimerSeconds);
        var on = Math.Min(onSecondsToLimit, maxTimerSeconds);
        // A drain rate so high that the span rounds down to zero seconds, or a non-positive on
        // time, yields no plan.
        if (off <= 0 || on <= 0)
        {
            return false;
        }
        timers = new SleepChargeTimers(off, on);
        return true;
    }
}
