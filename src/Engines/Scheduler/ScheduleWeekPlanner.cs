using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenbeTro.Engines.Scheduler
{
    // Pure seven-day planning for other-day copies. Rows of the target day that are neither edited
    // nor at a replaced time are kept, the incoming row is added, and the day is sorted by time;
    // on an equal time the incoming row sorts after the kept rows.
    public static class ScheduleWeekPlanner
    {
        /// <summary>
        /// Stable sort: rows with equal times keep list order, so the incoming row, added last,
        /// ends after kept rows at that time.
        /// </summary>
        public static List<T> PlanDay<T>(IEnumerable<T>? day, Func<T, (int Hour, int Minute)> timeOf,
            Func<T, bool> isEdited, IReadOnlyCollection<(int Hour, int Minute)> replacedTimes, T incoming)
        {
            // replacedTimes.Contains runs once per row, so a large collection of times is best
            // passed as a set.
            var next = (day ?? Enumerable.Empty<T>())
                .Where(row => !isEdited(row) && !replacedTimes.Contains(timeOf(row)))
                .ToList();
            next.Add(incoming);
            return next.OrderBy(row => timeOf(row).Hour).ThenBy(row => timeOf(row).Minute).ToList();
        }

        // Plans and returns the whole week before callers clear or mutate any live day, so one
        // creation failure leaves every day untouched.
        public static List<T>[] PlanWeek<T>(IReadOnlyList<IEnumerable<T>> week,
            Func<T, (int Hour, int Minute)> timeOf, Func<T, bool> isEdited,
            IReadOnlyCollection<(int Hour, int Minute)> replacedTimes, Func<int, T> createForDay)
        {
            // The plan has one entry per week entry; createForDay gets the index, not a DayOfWeek.
            var plan = new List<T>[week.Count];
            for (int day = 0; day < week.Count; day++)
            {
                // If createForDay throws, the exception leaves here before any plan is returned.
                plan[day] = PlanDay(week[day], timeOf, isEdited, replacedTimes, createForDay(day));
            }
            return plan;
        }
    }
}
