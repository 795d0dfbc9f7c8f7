/*
 * Builds a one-line scheduler status text from a device profile: unavailable, disabled, or a
 * status followed by the local day, time and top-up percentage of the soonest active schedule
 * entry.
 */
using ZenbeTro.Engines.Scheduler;
using System;

namespace ZenbeTro.Engines;

/// <summary>Formats scheduler status for tray and widget.</summary>
internal static class SchedulerSummary
{
    /// <summary>Describes disabled state, status, next local time, and percentage.</summary>
    internal static string Describe(
        DeviceSettingsStructure profile,
        DateTime now,
        string status = "Enabled")
    {
        if (profile == null)
        {
            return "Schedule unavailable";
        }
        if (!profile.ChargingSchedulerEnabled)
        {
            return "Disabled · Open Schedule";
        }
        // An active pause replaces the caller's status text, including one the caller passed in.
        if (SchedulerSkipRules.ActivePause(
            profile, profile.DeviceAddress, now) != null)
        {
            status = "Paused";
        }

        (DateTime UtcDue, int Percent)? next = null;
        var week = profile.WeekScheduleArray;
        // Only the first seven day arrays are scanned, and the loop index d is passed as the day
        // number.
        for (int d = 0; week != null && d < Math.Min(ScheduleConflictRules.DaysInWeek, week.Length); d++)
        {
            var entries = week[d];
            if (entries == null)
            {
                continue;
            }
            foreach (var item in entries)
            {
                if (item == null ||
                    !item.Active ||
                    !ScheduleTimeRules.IsValidTime(item.Hour, item.Minute))
                {
                    continue;
                }
                var due = DesktopChargingPolicy.NextWeeklyOccurrence(
                    now.AddTicks(1), d, item.Hour, item.Minute);
                // The earliest due time wins. Because the comparison is strict, a tie keeps the
                // entry found first, meaning the lower day and then the earlier list position.
                if (next == null || due < next.Value.UtcDue)
                {
                    next = (due, item.TopupLevel);
                }
            }
        }
        if (next == null)
        {
            return $"{status} · No upcoming schedule";
        }
        var local = DesktopChargingPolicy.ScheduleDisplayTime(next.Value.UtcDue);
        return
            $"{status} · {local:ddd} {local:t} · {next.Value.Percent}%";
    }
}
