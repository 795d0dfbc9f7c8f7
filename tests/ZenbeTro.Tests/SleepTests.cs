using ZenbeTro.Engines;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 31: the overnight sleep plan.</summary>
public class SleepTests
{
    [Fact]
    public void SleepPlanTurnsDrainIntoOffAndOnTimers()
    {
        int resume = SleepChargePlanRules.ResumeLevel(limit: 80, allowedDrop: 10);
        Assert.Equal(70, resume);
        Assert.True(SleepChargePlanRules.TryCompute(80, resume, 2.0, 1200, 36000, out var timers));
        Assert.Equal(18000, timers.OffSeconds);
        Assert.Equal(1200, timers.OnSeconds);
    }

    [Fact]
    public void NoPlanAtOrBelowTheResumeLevel()
    {
        Assert.False(SleepChargePlanRules.TryCompute(70, 70, 2.0, 1200, 36000, out _));
        Assert.Equal(0, SleepChargePlanRules.ResumeLevel(5, 10));
    }

    [Fact]
    public void TimersAreCappedAndAZeroTimerGivesNoPlan()
    {
        Assert.True(SleepChargePlanRules.TryCompute(80, 70, 0.5, 99999, 36000, out var capped));
        Assert.Equal(new SleepChargeTimers(36000, 36000), capped);
        Assert.False(SleepChargePlanRules.TryCompute(80, 70, 2.0, 0, 36000, out _));
        Assert.False(SleepChargePlanRules.TryCompute(71, 70, 1e9, 1200, 36000, out _));
    }
}
