using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenbeTro.Engines.Scheduler
{
    // Pure rules for live scheduler rows. Hours outside 0-23, minutes outside 0-59 (including -1
    // sentinels) are unsaved editor placeholders, not schedules.
    public static class ScheduleTimeRules
    {
        // Strict real-time check for the hour/minute UI and the TimeSpan bridge.
        public static bool IsValidTime(int hour, int minute)
            => hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59;

        // Whether any row in a seven-day structure carries a real time.
        public static bool HasAnyRealRow<T>(IEnumerable<IEnumerable<T>> week, Func<T, (int Hour, int Minute)> timeOf)
            => week != null && week.Any(day => day != null && day.Any(row => row != null && IsRealTime(timeOf(row))));

        // Turn-off rule for removals: removing the last live schedule while the scheduler is on
        // disables it, since an enabled scheduler with nothing runnable is false state.
        public static bool TurnsOffAfterRemoval(bool hadRealBefore, bool hasRealAfter, bool schedulerEnabled)
            => hadRealBefore && !hasRealAfter && schedulerEnabled;

        private static bool IsRealTime((int Hour, int Minute) time)
            => IsValidTime(time.Hour, time.Minute);
    }
}
