using ZenbeTro.Engines;
using Xunit;
using ScheduleRow = ZenbeTro.DeviceSettingsStructure.ScheduleTimeStructure;

namespace ZenbeTro.Tests;

/// <summary>Job 9: running the week, the scheduler's hold state machine.</summary>
public class SchedulerHoldTests
{
    // Monday 1 January 2024, wall-clock times; a top-up at 07:00 to 90 %, 30 min of charging,
    // a 5 min buffer and an hour of grace.
    private static readonly DateTime Monday = new(2024, 1, 1);
    private const int Grace = 3600, Buffer = 300;

    private static (int Day, ScheduleRow Row)[] Week(bool oneTime = false) =>
        new[] { (1, new ScheduleRow { Day = 1, Hour = 7, Minute = 0, TopupLevel = 90, Active = true, OneTime = oneTime }) };

    private static SchedulerHold.Outcome Step((int Day, ScheduleRow Row)[] rows, SchedulerHold.State state,
        DateTime now, uint battery, bool forcedStopped = false, bool edited = false) =>
        SchedulerHold.Evaluate(rows, state, now, battery, Grace, Buffer, null, forcedStopped, false, edited, _ => 1800);

    private static readonly SchedulerHold.State Idle = new(false, false, null, null);

    [Fact]
    public void TopUpStartsAtTheLeadTimeAndHoldsUntilGraceEnds()
    {
        var rows = Week();

        Assert.Equal(SchedulerHold.Trigger.None, Step(rows, Idle, Monday.AddHours(6), 60).Trigger);
        var started = Step(rows, Idle, Monday.AddHours(6.5), 60);
        Assert.Equal(SchedulerHold.Trigger.Start, started.Trigger);
        Assert.Equal(new SchedulerHold.State(true, false, Monday.AddHours(7), 90), started.State);
        Assert.Equal(Monday.AddHours(8), started.HoldEnd);

        var ended = Step(rows, started.State, Monday.AddHours(8).AddMinutes(1), 90);
        Assert.Equal(SchedulerHold.Ended.Recurring, ended.Ended);
        Assert.False(ended.State.Active);
        Assert.Equal(Monday.AddHours(7), ended.Retired);
    }

    [Fact]
    public void NoTopUpAtOrAboveTheLevelWhenStoppedOrAfterAnEdit()
    {
        var rows = Week();

        Assert.False(Step(rows, Idle, Monday.AddHours(6.5), 90).State.Active);
        Assert.False(Step(rows, Idle, Monday.AddHours(6.5), 60, forcedStopped: true).State.Active);
        var running = Step(rows, Idle, Monday.AddHours(6.5), 60).State;
        Assert.True(Step(rows, running, Monday.AddHours(6.6), 95).State.Active);
        Assert.False(Step(rows, running, Monday.AddHours(6.6), 95, edited: true).State.Active);
    }

    [Fact]
    public void AOneTimeEntryPinsItsDateAndRetiresOnceFinished()
    {
        var rows = Week(oneTime: true);

        var started = Step(rows, Idle, Monday.AddHours(6.5), 60);
        Assert.True(started.Pinned);
        Assert.True(started.State.OneTime);
        Assert.Equal(Monday.AddHours(7), rows[0].Row.EngagedOccurrence);

        var finished = Step(rows, started.State, Monday.AddHours(7.5), 92);
        Assert.Equal(SchedulerHold.Ended.OneTime, finished.Ended);
        Assert.Same(rows[0].Row, Assert.Single(finished.Expired));
    }
}
