/*
 * Finds the first day on which a proposed time collides with an existing valid slot, ignoring the
 * slot being edited. FindConflictDay checks either the single validation day or each day from 0
 * through 6. For every day it checks, HasConflictOnDay scans the whole week list.
 */
using System.Collections.Generic;

namespace ZenbeTro.Engines.Scheduler;

public readonly record struct ScheduleSlot(
    int Day,
    int Index,
    int Hour,
    int Minute);

public readonly record struct ScheduleEditOrigin(
    int Day,
    int Index,
    int Hour,
    int Minute);

public static class ScheduleConflictRules
{
    public const int DaysInWeek = 7;

    public static int? FindConflictDay(
        int validationDay,
        int hour,
        int minute,
        bool applyToAllDays,
        IReadOnlyList<ScheduleSlot> week,
        ScheduleEditOrigin? origin)
    {
        // For a whole-week save, days are checked in order from 0 to 6, so the lowest conflicting
        // day is returned.
        if (applyToAllDays)
        {
            for (var day = 0; day < DaysInWeek; day++)
            {
                if (HasConflictOnDay(
                    day, hour, minute, applyToAllDays, week, origin))
                {
                    return day;
                }
            }
            return null;
        }
        return HasConflictOnDay(
            validationDay, hour, minute, applyToAllDays, week, origin)
            ? validationDay
            : null;
    }

    private static bool HasConflictOnDay(
        int day,
        int hour,
        int minute,
        bool applyToAllDays,
        IReadOnlyList<ScheduleSlot> week,
        ScheduleEditOrigin? origin)
    {
        foreach (var slot in week)
        {
            if (slot.Day != day || !ScheduleTimeRules.IsValidTime(slot.Hour, slot.Minute))
            {
                continue;
            }

            // The edited slot is skipped by its day and index. In whole-week mode, any slot at the
            // origin's old time is skipped too, so re-saving 07:30 for all days does not conflict
            // with the 07:30 slots already on other days.
            if (origin != null &&
                (slot.Day == origin.Value.Day && slot.Index == origin.Value.Index ||
                 applyToAllDays &&
                 slot.Hour == origin.Value.Hour &&
                 slot.Minute == origin.Value.Minute))
            {
                continue;
            }
            if (slot.Hour == hour && slot.Minute == minute)
            {
                return true;
            }
        }
        return false;
    }
}
