/*
 * Decides whether a scheduled top-up countdown notice should appear, and derives its wording and
 * tint. Present returns null in several cases: when paused, with no positive target, with an
 * unknown level, at or above the target, with no time left, or when the countdown falls outside
 * one to 28800 seconds.
 */
namespace ZenbeTro.Engines;

internal readonly record struct SchedulerNotice(long Seconds, bool InProgress)
{
    internal string Text => InProgress ? "Top-up in progress" : SchedulerNoticeRules.CountdownText(Seconds);

    internal SchedulerNoticeTint Tint => SchedulerNoticeRules.Tint(Seconds);
}

internal static class SchedulerNoticeRules
{
    internal const long MaxLeadSeconds = 28800; // 8 h

    internal static SchedulerNotice? Present(
        int targetLevel,
        long? secondsUntilStart,
        double secondsUntilTarget,
        uint? currentLevel,
        bool inProgress,
        bool paused)
    {
        if (paused || targetLevel <= 0 || currentLevel is not { } level ||
            (long)level >= targetLevel || secondsUntilTarget <= 0)
            return null;

        // While in progress, the remaining time to the target is rounded up, so 0.2 s becomes 1
        // and passes the check below. Otherwise a missing start time becomes 0 and is rejected.
        var countdown = inProgress
            ? (long)Math.Ceiling(secondsUntilTarget)
            : secondsUntilStart ?? 0;
        if (countdown <= 0 || countdown > MaxLeadSeconds) return null;

        return new SchedulerNotice(countdown, inProgress);
    }

    internal static string CountdownText(long seconds)
    {
        // 5400 seconds gives "Top-up starts in 1h 30m", and anything under 60 seconds gives "0m".
        var hours = seconds / 3600;
        var minutes = seconds % 3600 / 60;
        return hours > 0
            ? $"Top-up starts in {hours}h {minutes}m"
            : $"Top-up starts in {minutes}m";
    }

    /// <summary>
    /// The bounds are inclusive: 3600 gives Violet, 3601 gives Yellow and 7201 gives Blue.
    /// </summary>
    internal static SchedulerNoticeTint Tint(long seconds) =>
        seconds <= 3600 ? SchedulerNoticeTint.Violet :
        seconds <= 7200 ? SchedulerNoticeTint.Yellow :
        SchedulerNoticeTint.Blue;
}
