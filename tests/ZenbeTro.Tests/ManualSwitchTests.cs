using ZenbeTro.Engines.ManualSwitch;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 10: holding the output on or off by hand.</summary>
public class ManualSwitchTests
{
    private static WriteCheck LiveCheck() => new(
        EngineIsCaptured: true, Disposed: false, Connected: true,
        CapturedAddress: 0xABC, LiveAddress: 0xABC, CapturedGeneration: 4, CurrentGeneration: 4,
        ModeEnabled: true, FirmwareUpdating: false, CapturedLink: 9, LiveLink: 9);

    [Fact]
    public void ConnectedChargerWithTheLimiterOffCanBeSwitchedByHand()
    {
        var gate = ManualSwitchRules.AutoGateForEnable(capabilities: 1, autoReport: false);

        Assert.Equal(EnableRefusal.None, ManualSwitchRules.CanEnable(true, false, gate));
        Assert.True(ManualSwitchRules.MayWrite(LiveCheck()));
        Assert.Equal("AT+PIO21", ManualSwitchRules.PowerCommand(true));
        Assert.Equal("AT+PIO20", ManualSwitchRules.PowerCommand(false));
        Assert.Equal(ManualPrecedence.HoldAutomatic, ManualSwitchRules.Precedence(true, false));
        Assert.Equal("Enabled - Power ON", ManualSwitchRules.DetailText(true, true));
    }

    [Fact]
    public void EnablingIsRefusedInOrderOfTheFirstFailingCheck()
    {
        Assert.Equal(EnableRefusal.NotConnected, ManualSwitchRules.CanEnable(false, true, AutoEnableGate.Active));
        Assert.Equal(EnableRefusal.FleetStopped, ManualSwitchRules.CanEnable(true, true, AutoEnableGate.Clear));
        Assert.Equal(EnableRefusal.HardwareLimiterActive,
            ManualSwitchRules.CanEnable(true, false, ManualSwitchRules.AutoGateForEnable(1, true)));
        Assert.Equal(EnableRefusal.HardwareLimiterUnknown,
            ManualSwitchRules.CanEnable(true, false, ManualSwitchRules.AutoGateForEnable(null, null)));
        Assert.Equal(EnableRefusal.None,
            ManualSwitchRules.CanEnable(true, false, ManualSwitchRules.AutoGateForEnable(0, null)));
        Assert.NotEmpty(ManualSwitchRules.RefusalText(EnableRefusal.HardwareLimiterUnknown));
    }

    [Fact]
    public void AWriteIsRefusedOnceAnythingCapturedHasChanged()
    {
        Assert.False(ManualSwitchRules.MayWrite(LiveCheck() with { LiveLink = 10 }));
        Assert.False(ManualSwitchRules.MayWrite(LiveCheck() with { CapturedLink = 0, LiveLink = 0 }));
        Assert.False(ManualSwitchRules.MayWrite(LiveCheck() with { CurrentGeneration = 5 }));
        Assert.False(ManualSwitchRules.MayWrite(LiveCheck() with { LiveAddress = 0xABD }));
        Assert.False(ManualSwitchRules.MayWrite(LiveCheck() with { FirmwareUpdating = true }));
        Assert.False(ManualSwitchRules.MayWrite(LiveCheck() with { ModeEnabled = false }));
    }

    [Fact]
    public void AnExpectedFlipIsConsumedOnlyInItsDirectionWithin45Seconds()
    {
        var sent = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var flip = ManualSwitchRules.ArmFlip(false, true, sent);

        Assert.Null(ManualSwitchRules.ArmFlip(true, true, sent));
        Assert.True(ManualSwitchRules.ConsumesFlip(flip, true, sent.AddSeconds(44)));
        Assert.False(ManualSwitchRules.ConsumesFlip(flip, true, sent.AddSeconds(45)));
        Assert.False(ManualSwitchRules.ConsumesFlip(flip, false, sent.AddSeconds(1)));
    }

    [Fact]
    public void RemoteCommandsYieldToAnEnabledManualSwitch()
    {
        Assert.Equal(ManualPrecedence.FleetYields, ManualSwitchRules.Precedence(true, true));
        Assert.Equal(ManualPrecedence.Inactive, ManualSwitchRules.Precedence(false, true));
    }

    [Fact]
    public async Task ABoundWriteIsWrittenOnlyWhenClaimedAndConfirmed()
    {
        BoundSend link = (text, mayTransmit, onOutcome) =>
        {
            onOutcome(mayTransmit());
            return Task.CompletedTask;
        };

        var written = await BoundWriteAwaiter.SendAsync("AT+PIO21", link, () => true,
            TimeSpan.FromSeconds(5), CancellationToken.None);
        var refused = await BoundWriteAwaiter.SendAsync("AT+PIO21", link, () => false,
            TimeSpan.FromSeconds(5), CancellationToken.None);

        Assert.Equal(ManualWriteResult.Written, written);
        Assert.Equal(ManualWriteResult.NotWritten, refused);
    }

    [Fact]
    public async Task AClaimedWriteThatFailsOrTimesOutIsUnknown()
    {
        BoundSend failing = (text, mayTransmit, onOutcome) =>
        {
            if (mayTransmit()) onOutcome(false);
            return Task.CompletedTask;
        };
        BoundSend silent = (text, mayTransmit, onOutcome) =>
        {
            mayTransmit();
            return Task.CompletedTask;
        };

        Assert.Equal(ManualWriteResult.Unknown, await BoundWriteAwaiter.SendAsync("AT+PIO20", failing,
            () => true, TimeSpan.FromSeconds(5), CancellationToken.None));
        Assert.Equal(ManualWriteResult.Unknown, await BoundWriteAwaiter.SendAsync("AT+PIO20", silent,
            () => true, TimeSpan.FromMilliseconds(50), CancellationToken.None));
    }

    [Fact]
    public async Task ASendThatThrowsBeforeTheClaimIsNotWritten()
    {
        Exception? fault = null;
        BoundSend throwing = (text, mayTransmit, onOutcome) => throw new InvalidOperationException("link gone");

        var result = await BoundWriteAwaiter.SendAsync("AT+PIO21", throwing, () => true,
            TimeSpan.FromSeconds(5), CancellationToken.None, e => fault = e);

        Assert.Equal(ManualWriteResult.NotWritten, result);
        Assert.IsType<InvalidOperationException>(fault);
    }
}
