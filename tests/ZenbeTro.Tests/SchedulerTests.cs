using ZenbeTro.Engines;
using ZenbeTro.Engines.Scheduler;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Jobs 8 and 9: editing the week and running it.</summary>
public class SchedulerTests
{
    private static readonly ScheduleSlot[] Week =
    {
        new(1, 0, 7, 30),
        new(3, 0, 22, 0),
        new(5, 0, -1, -1), // an unsaved editor row
    };

    [Fact]
    public void ASecondScheduleAtTheSameTimeOfDayIsRefused()
    {
        Assert.Equal(1, ScheduleConflictRules.FindConflictDay(1, 7, 30, false, Week, null));
        Assert.Null(ScheduleConflictRules.FindConflictDay(1, 7, 45, false, Week, null));
    }

    [Fact]
    public void EditingARowDoesNotConflictWithItself()
    {
        var origin = new ScheduleEditOrigin(1, 0, 7, 30);
        Assert.Null(ScheduleConflictRules.FindConflictDay(1, 7, 30, false, Week, origin));
    }

    [Fact]
    public void ApplyingToAllDaysReportsTheFirstConflictingDay()
    {
        Assert.Equal(3, ScheduleConflictRules.FindConflictDay(0, 22, 0, true, Week, null));
        // Moving the 07:30 rows of every day: their old copies are skipped.
        Assert.Null(ScheduleConflictRules.FindConflictDay(0, 7, 30, true, Week, new ScheduleEditOrigin(0, 0, 7, 30)));
        // Placeholder rows never conflict.
        Assert.Null(ScheduleConflictRules.FindConflictDay(5, -1, -1, false, Week, null));
    }

    [Fact]
    public void RemovingTheLastRealRowTurnsTheSchedulerOff()
    {
        Assert.True(ScheduleTimeRules.TurnsOffAfterRemoval(true, false, true));
        Assert.False(ScheduleTimeRules.TurnsOffAfterRemoval(true, true, true));
        Assert.False(ScheduleTimeRules.IsValidTime(24, 0));
    }

    [Fact]
    public void CopyingARowToADayReplacesTheEditedAndSameTimeRowsAndSortsByTime()
    {
        var day = new List<(int Hour, int Minute, string Name)>
        {
            (6, 0, "kept"), (8, 0, "edited"), (9, 0, "replaced"), (7, 0, "same time kept"),
        };
        var planned = ScheduleWeekPlanner.PlanDay<(int Hour, int Minute, string Name)>(day, r => (r.Hour, r.Minute), r => r.Name == "edited",
            new HashSet<(int, int)> { (9, 0) }, (7, 0, "incoming"));

        Assert.Equal(new[] { "kept", "same time kept", "incoming" }, planned.Select(r => r.Name));
    }

    [Fact]
    public void AFailedCopyLeavesTheWholeWeekUntouched()
    {
        var week = Enumerable.Range(0, 7).Select(_ => new List<(int Hour, int Minute)> { (6, 0) }).ToArray();

        Assert.Throws<InvalidOperationException>(() => ScheduleWeekPlanner.PlanWeek<(int Hour, int Minute)>(
            week, r => r, _ => false, Array.Empty<(int, int)>(),
            d => d == 4 ? throw new InvalidOperationException() : (7, 0)));
        Assert.All(week, d => Assert.Equal(new[] { (6, 0) }, d));
    }

    [Fact]
    public void TopUpStartsWhenTheChargeLeadIsReachedAndRunsUntilGraceEnds()
    {
        // 40 min of charging plus a 5 min buffer: the top-up starts 45 min ahead.
        Assert.False(DesktopChargingPolicy.ShouldStartTopUp(2701, 2400, 300, 3600));
        Assert.True(DesktopChargingPolicy.ShouldStartTopUp(2700, 2400, 300, 3600));
        Assert.True(DesktopChargingPolicy.ShouldStartTopUp(-3600, 2400, 300, 3600));
        Assert.False(DesktopChargingPolicy.ShouldStartTopUp(-3601, 2400, 300, 3600));
        Assert.Equal(300, DesktopChargingPolicy.SecondsUntilChargeStarts(3000, 2400, 300));
    }

    [Fact]
    public void NextWeeklyOccurrenceKeepsTheServedTimeOnlyWithinGrace()
    {
        var monday10 = new DateTime(2024, 1, 1, 10, 0, 0); // a Monday, wall-clock time
        var monday9 = new DateTime(2024, 1, 1, 9, 0, 0);

        Assert.Equal(monday9.AddDays(7), DesktopChargingPolicy.NextWeeklyOccurrence(monday10, 1, 9, 0));
        Assert.Equal(monday9, DesktopChargingPolicy.NextWeeklyOccurrence(monday10, 1, 9, 0, graceSeconds: 7200));
        Assert.Equal(new DateTime(2024, 1, 3, 9, 0, 0), DesktopChargingPolicy.NextWeeklyOccurrence(monday10, 3, 9, 0));
    }

    [Fact]
    public void RecurringHoldEndsOutOfGraceAndSwitchesOnlyToALaterUnpinnedOccurrence()
    {
        var target = new DateTime(2024, 1, 1, 9, 0, 0);
        var now = target.AddMinutes(30);

        Assert.Equal(DesktopChargingPolicy.RecurringHoldAction.End,
            DesktopChargingPolicy.StepRecurringHold(now, target, null, false, 600));
        Assert.Equal(DesktopChargingPolicy.RecurringHoldAction.Switch,
            DesktopChargingPolicy.StepRecurringHold(now, target, now.AddHours(1), false, 3600));
        Assert.Equal(DesktopChargingPolicy.RecurringHoldAction.Keep,
            DesktopChargingPolicy.StepRecurringHold(now, target, now.AddHours(1), true, 3600));
    }
}
