using ZenbeTro.Engines;
using ZenbeTro.Settings;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Jobs 5, 6 and 7: the charge limit, charging to it and the allowed drop.</summary>
public class ChargeControlTests
{
    [Fact]
    public void ChargesBelowTheLimitAndStopsAtIt()
    {
        var below = DesktopChargingPolicy.DecideCharge(70, true, false, false, 80, 5, 2);
        var at = DesktopChargingPolicy.DecideCharge(80, true, false, false, 80, 5, 2);

        Assert.True(below.WantsCharge);
        Assert.False(at.WantsCharge);
        Assert.True(at.TargetReached);
    }

    [Fact]
    public void TheBufferedHoldIsRestoredDuringItsPauseOnlyOnTheCapturedLink()
    {
        var captured = new PowerModeTarget(0xABC, 7);
        var live = new PowerModeLinkState(0xABC, 7, true);

        Assert.True(PowerModeHandoffRules.MayRestoreBufferedHold(captured, live, ownershipCurrent: true));
        Assert.False(PowerModeHandoffRules.MayRestoreBufferedHold(captured, live with { Link = 8 }, ownershipCurrent: true));
        Assert.False(PowerModeHandoffRules.MayRestoreBufferedHold(captured, live, ownershipCurrent: false));
    }

    [Fact]
    public void RechargeStartsOnlyBelowLimitLessAllowedDrop()
    {
        var atRestartLevel = DesktopChargingPolicy.DecideCharge(75, false, false, false, 80, 5, 2);
        var belowRestartLevel = DesktopChargingPolicy.DecideCharge(74, false, false, false, 80, 5, 2);

        Assert.False(atRestartLevel.WantsCharge);
        Assert.True(belowRestartLevel.WantsCharge);
        Assert.True(belowRestartLevel.RestartStart);
        Assert.Equal("Will resume below 75%", DesktopChargingPolicy.ResumeDetail(80, 5));
    }

    [Fact]
    public void ChargeLimitStepsSnapToTheGridAndBounds()
    {
        Assert.Equal(85, ChargeLimitStepRules.Snap(82.5, 5, 50, 100));
        Assert.Equal(90, ChargeLimitStepRules.Snap(93, 5, 50, 90));
        Assert.Equal(50, ChargeLimitStepRules.Snap(20, 5, 50, 100));
        Assert.Equal((80, 90), ChargeLimitStepRules.MergeBurst((80, 85), 85, 90));
        Assert.Equal((85, 90), ChargeLimitStepRules.MergeBurst(null, 85, 90));
    }

    [Fact]
    public void AStepDuringADragIsRefusedAndAPendingEditIsFlushedFirst()
    {
        Assert.Equal(ChargeLimitStepRules.StepAction.Refuse, ChargeLimitStepRules.Decide(true, true));
        Assert.Equal(ChargeLimitStepRules.StepAction.FlushThenStep, ChargeLimitStepRules.Decide(false, true));
        Assert.Equal(ChargeLimitStepRules.StepAction.Step, ChargeLimitStepRules.Decide(false, false));
    }

    [Fact]
    public void ManualLimitsOutside0To100AreRefusedOrClamped()
    {
        Assert.False(DesktopChargingPolicy.IsAcceptableManualLimit(101));
        Assert.False(DesktopChargingPolicy.IsAcceptableManualLimit(-1));
        Assert.Equal(100u, DesktopChargingPolicy.EffectiveManualLimit(140));
        Assert.Equal(0u, DesktopChargingPolicy.EffectiveManualLimit(-5));
    }

    [Fact]
    public void UnknownLevelDecidesNothing()
    {
        var decision = DesktopChargingPolicy.DecideCharge(null, true, true, true, 80, 5, 2);
        Assert.Null(decision.WantsCharge);
    }

    [Fact]
    public void FullPackStopsCharging()
    {
        var decision = DesktopChargingPolicy.DecideCharge(100, true, false, false, 100, 5, 2);
        Assert.False(decision.WantsCharge);
        Assert.True(decision.Full);
    }

    [Fact]
    public void InitialDecisionChargesUpToTheLimitUnlessABufferedHoldIsApplied()
    {
        var initial = DesktopChargingPolicy.DecideCharge(78, false, false, true, 80, 5, 2);
        var held = DesktopChargingPolicy.DecideCharge(78, true, false, true, 80, 5, 2, bufferedHoldApplied: true);

        Assert.True(initial.InitialStart);
        Assert.False(held.WantsCharge);
        Assert.False(held.InitialStart);
    }

    [Fact]
    public void SchedulerStartUsesItsOwnDrop()
    {
        var decision = DesktopChargingPolicy.DecideCharge(77, false, true, false, 80, 10, 2);
        Assert.True(decision.SchedulerStart);
        Assert.False(decision.RestartStart);
    }

    [Fact]
    public void ADropLargerThanTheLimitRestartsOnlyAtZero()
    {
        Assert.Equal(0, DesktopChargingPolicy.RestartLevel(3, 5));
        Assert.Equal("Will resume at 0%", DesktopChargingPolicy.ResumeDetail(3, 5));
        Assert.Equal("Charge limit is 0%", DesktopChargingPolicy.ResumeDetail(0, 5));
        Assert.True(DesktopChargingPolicy.DecideCharge(0, false, false, false, 3, 5, 2).RestartStart);
        Assert.False(DesktopChargingPolicy.DecideCharge(1, false, false, false, 3, 5, 2).WantsCharge);
    }
}
