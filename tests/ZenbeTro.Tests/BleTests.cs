using ZenbeTro.Engines;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 32: the heartbeat that notices a lost link, and its STAT response deadline.</summary>
public class BleTests
{
    private DateTime now = new(2024, 1, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void AnUnansweredPollRunsOutAfterTheDeadline()
    {
        var deadline = new StatResponseDeadline(() => now, BleHeartbeatPolicy.ResponseDeadline);

        Assert.True(BleHeartbeatPolicy.TryStartPoll(deadline, 3, 3, true, out var armed));
        Assert.NotNull(armed);
        now = now.AddSeconds(15);
        Assert.Equal(TimeSpan.FromSeconds(5), deadline.Remaining(armed!.Value));
        now = now.AddSeconds(10);
        Assert.Equal(TimeSpan.Zero, deadline.Remaining(armed.Value));

        deadline.OnReply();
        Assert.False(deadline.IsArmed);
    }

    [Fact]
    public void APollFromAnotherLinkOrADroppedLinkIsNotSent()
    {
        var deadline = new StatResponseDeadline(() => now, BleHeartbeatPolicy.ResponseDeadline);

        Assert.False(BleHeartbeatPolicy.TryStartPoll(deadline, 2, 3, true, out var stale));
        Assert.False(BleHeartbeatPolicy.TryStartPoll(deadline, 3, 3, false, out _));
        Assert.Null(stale);
        Assert.False(deadline.IsArmed);
    }

    [Fact]
    public void OnePollOwnsTheDeadlineAndAResetOrphansIt()
    {
        var deadline = new StatResponseDeadline(() => now, BleHeartbeatPolicy.ResponseDeadline);
        var first = deadline.ArmIfIdle();

        Assert.True(BleHeartbeatPolicy.TryStartPoll(deadline, 3, 3, true, out var second));
        Assert.Null(second);
        deadline.Reset();
        Assert.Null(deadline.Remaining(first!.Value));
        Assert.False(deadline.Withdraw(first.Value));
        var rearmed = deadline.ArmIfIdle();
        Assert.True(deadline.Withdraw(rearmed!.Value));
    }

    [Fact]
    public void AnAnsweredPollCannotWithdrawTheNextPollsWindow()
    {
        var deadline = new StatResponseDeadline(() => now, BleHeartbeatPolicy.ResponseDeadline);
        var first = deadline.ArmIfIdle();
        deadline.OnReply();
        var second = deadline.ArmIfIdle();

        Assert.False(deadline.Withdraw(first!.Value));
        Assert.Null(deadline.Remaining(first.Value));
        Assert.Equal(BleHeartbeatPolicy.ResponseDeadline, deadline.Remaining(second!.Value));
    }

    [Fact]
    public void StoredHeartbeatSecondsResolveIntoRangeAndSetTheReadingWindow()
    {
        Assert.Equal(3, BleHeartbeatPolicy.Resolve(0));
        Assert.Equal(60, BleHeartbeatPolicy.Resolve(90));
        Assert.Equal(5, BleHeartbeatPolicy.Resolve(5));
        Assert.Equal(TimeSpan.FromSeconds(9), BleHeartbeatPolicy.PowerReadingWindow(0));
        Assert.Equal(TimeSpan.FromSeconds(36), BleHeartbeatPolicy.PowerReadingWindow(30));
        Assert.False(DeviceConnectionPolicy.MayTransmit(4, 5, true));
    }
}
