using ZenbeTro.Engines;
using ZenbeTro.Engines.Passthrough;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 11: power mode (Basic / Full PD / Half PD), per-device Half-Power and its resume.</summary>
public class PowerModeTests
{
    private static DeviceSettingsStructure Laptop(int mode = (int)PowerMode.FullPD) => new()
    {
        DeviceAddress = 0xABC,
        StringServiceUUID = "0000ffd6-0000-1000-8000-00805f9b34fb",
        HasPowerDeliveryCapability = true,
        PowerDeliveryMode = mode,
    };

    [Fact]
    public void HalfPowerIsSentAndKeptOnALaptopAndUndoneBackToItsMode()
    {
        var settings = Laptop();

        var on = PerDeviceHalfPower.Apply(settings, enabled: true, paused: false, halfActive: false);
        Assert.Equal(new[] { "AT+PDMO2", "AT+HALF1" }, on.Commands);
        Assert.True(settings.HalfPowerModeOnly);
        Assert.Equal((int)PowerMode.FullPD, settings.PowerModeBeforeHalfPower);

        var off = PerDeviceHalfPower.Apply(settings, enabled: false, paused: false, halfActive: true);
        Assert.Equal(new[] { "AT+HALF0" }, off.Commands);
        Assert.False(settings.HalfPowerModeOnly);
        Assert.Null(settings.PowerModeBeforeHalfPower);
        Assert.Equal((int)PowerMode.FullPD, settings.PowerDeliveryMode);
    }

    [Fact]
    public void HalfPowerIsRefusedForANonLaptopAndDeferredWhilePaused()
    {
        var desktop = Laptop();
        desktop.StringServiceUUID = "0000ffe1-0000-1000-8000-00805f9b34fb";
        Assert.False(PerDeviceHalfPower.Apply(desktop, true, false, false).Changed);
        Assert.False(desktop.HalfPowerModeOnly);

        var paused = Laptop();
        var change = PerDeviceHalfPower.Apply(paused, true, paused: true, halfActive: false);
        Assert.True(change.Changed);
        Assert.Empty(change.Commands);
        Assert.True(paused.HalfPowerModeOnly);
    }

    [Fact]
    public void LeavingHalfPdRestoresTheRecordedModeAndBasicSkipsPdmo1WhileBuffered()
    {
        Assert.Equal(new[] { "AT+HALF0", "AT+PDMO1" },
            PerDeviceHalfPower.DisableTransition(3, 1, paused: false, halfActive: true).Commands);
        Assert.Equal(new[] { "AT+HALF0" },
            PerDeviceHalfPower.DisableTransition(3, 1, paused: false, halfActive: true, bufferedDischarge: true).Commands);
        Assert.Equal(1, PerDeviceHalfPower.DisableTransition(3, 1, false, true).PowerDeliveryMode);
        // Enabling twice keeps the original restore mode.
        Assert.Equal(2, PerDeviceHalfPower.EnableTransition(3, 2, true, false).RestoreMode);
    }

    [Fact]
    public void ResumeNegotiatesPdOnlyForAPdTargetWithSupplyOrAKnownLaptop()
    {
        Assert.Equal(PowerModeResumeRules.ResumePath.PdNegotiation, PowerModeResumeRules.PathFor(PowerMode.HalfPD, true, false));
        Assert.Equal(PowerModeResumeRules.ResumePath.PdNegotiation, PowerModeResumeRules.PathFor(PowerMode.FullPD, false, true));
        Assert.Equal(PowerModeResumeRules.ResumePath.Basic, PowerModeResumeRules.PathFor(PowerMode.FullPD, false, false));
        Assert.Equal(PowerModeResumeRules.ResumePath.Basic, PowerModeResumeRules.PathFor(PowerMode.Basic, true, true));
        Assert.Null(PowerModeResumeRules.ResumeAppliedMode(PowerMode.Basic, PowerMode.FullPD, laptopService: true));
        Assert.Equal(PowerMode.Basic, PowerModeResumeRules.ResumeAppliedMode(PowerMode.Basic, PowerMode.Basic, laptopService: true));
    }

    [Fact]
    public async Task PendingHalfPdResumeWritesHalfPowerBeforePdmo2AndStopsAtARefusedWrite()
    {
        var plan = new PendingResumePlan(PowerMode.HalfPD, LivePdSupply: true, KnownCapableLaptop: false,
            SendPdmo1ForBasic: false, Laptop: true, Firmware: 20, HalfPowerOnly: false, HalfPowerActive: false,
            PassthroughResume: new[] { "AT+PIO21" });
        var sent = new List<string>();

        var outcome = await PendingPowerModeResume.RunAsync(plan, c => { sent.Add(c); return Task.FromResult(true); },
            () => Task.FromResult<PowerMode?>(null));
        Assert.Equal(new PendingResumeOutcome(true, PowerMode.HalfPD), outcome);
        Assert.Equal(new[] { "AT+HALF1", "AT+PIO21", "AT+PDMO2" }, sent);

        var refused = await PendingPowerModeResume.RunAsync(plan, c => Task.FromResult(c != "AT+PIO21"),
            () => Task.FromResult<PowerMode?>(null));
        Assert.False(refused.Proceed);
    }

    [Fact]
    public void WritesGoOnlyToTheSameChargerOnTheSameLinkAndHalfOnlyRefusesOtherModes()
    {
        var target = new PowerModeTarget(0xABC, 7);

        Assert.True(PowerModeHandoffRules.MayWrite(target, new PowerModeLinkState(0xABC, 7, true)));
        Assert.False(PowerModeHandoffRules.MayWrite(target, new PowerModeLinkState(0xABC, 8, true)));
        Assert.False(PowerModeHandoffRules.MayWrite(target, new PowerModeLinkState(0xABD, 7, true)));
        Assert.False(PowerModeHandoffRules.MayWrite(target, new PowerModeLinkState(0xABC, 7, false)));
        Assert.False(PowerModeHandoffRules.MayWriteUserStep(target, new PowerModeLinkState(0xABC, 7, true), deferredNow: true));
        Assert.True(PowerModeHandoffRules.IsRefusedByHalfPowerOnly(PowerMode.FullPD, true));
        Assert.False(PowerModeHandoffRules.IsRefusedByHalfPowerOnly(PowerMode.HalfPD, true));
    }
}
