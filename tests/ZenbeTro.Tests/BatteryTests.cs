using ZenbeTro.Engines;
using ZenbeTro.Engines.Battery;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 4: battery level, charging state and the charging-status card.</summary>
public class BatteryTests
{
    [Fact]
    public void ReadingOnExternalPowerGivesLevelChargingStateAndSource()
    {
        // AC online, flags high + charging, 76 %.
        var snapshot = BatteryPowerSnapshot.Parse(true, 1, 8 | 1, 76);

        Assert.True(snapshot.IsValid);
        Assert.True(snapshot.IsCharging);
        Assert.Equal(AcLineState.Online, snapshot.Line);
        Assert.Equal("76%", snapshot.PercentText);
        Assert.True(BatteryPercentState.Initial.Apply(snapshot).TryGetCurrent(out uint level));
        Assert.Equal(76u, level);
    }

    [Fact]
    public void ChargingStatusTextBecomesTitleSubtitleAndTint()
    {
        var text = ChargingStatusPresentation.ChargingMessage(80, false, 0, DateTime.Now);
        var card = ChargingStatusPresentation.FromText(text);

        Assert.Equal("Charging (→80%)", text);
        Assert.Equal("Charging", card.Title);
        Assert.Equal("(→80%)", card.Subtitle);
        Assert.Equal(ChargingStatusTint.Green, card.Tint);
        Assert.Equal(ChargingStatusTint.Orange, ChargingStatusPresentation.FromText("Charging paused\nTarget Reached: 80%").Tint);
        Assert.Equal(ChargingStatusTint.Blue, ChargingStatusPresentation.FromText("something else").Tint);
    }

    [Fact]
    public void FailedAndOutOfRangeReadingsKeepTheLastKnownPercent()
    {
        var state = BatteryPercentState.Initial.Apply(BatteryPowerSnapshot.Parse(true, 0, 1, 64));

        var afterFailure = state.Apply(BatteryPowerSnapshot.Parse(false, 0, 0, 0));
        Assert.Equal(state, afterFailure);

        var afterUnknown = state.Apply(BatteryPowerSnapshot.Parse(true, 0, 1, 255));
        Assert.False(afterUnknown.TryGetCurrent(out _));
        Assert.Equal(64u, afterUnknown.LastKnownPercent);
    }

    [Fact]
    public void NoSystemBatteryIsNeverChargingNorValid()
    {
        // A desktop: flags carry "no system battery" (128) next to the charging bit.
        var desktop = BatteryPowerSnapshot.Parse(true, 1, 128 | 8, 255);
        Assert.False(desktop.HasSystemBattery);
        Assert.False(desktop.IsCharging);
        Assert.False(desktop.IsValid);
        Assert.Null(desktop.ObservedCharging);
        Assert.True(desktop.ObservedExternalPower);

        var unknownFlags = BatteryPowerSnapshot.Parse(true, 255, 255, 50);
        Assert.Equal(AcLineState.Unknown, unknownFlags.Line);
        Assert.False(unknownFlags.IsValid);
        Assert.Null(unknownFlags.ObservedExternalPower);
    }

    [Fact]
    public void AcLineChangeIsReportedOnlyBetweenKnownStates()
    {
        var line = new ConfirmedAcLine();

        Assert.True(line.Observe(AcLineState.Online, out var first));
        Assert.Equal(AcLineState.Unknown, first);
        Assert.False(line.Observe(AcLineState.Unknown, out var kept));
        Assert.Equal(AcLineState.Online, kept);
        Assert.False(line.Observe(AcLineState.Online, out _));
        Assert.True(line.Observe(AcLineState.Offline, out var previous));
        Assert.Equal(AcLineState.Online, previous);
    }

    [Fact]
    public void ABatteryThatCannotBeReadReportsNoCapacityOrWear()
    {
        // Job 15. This machine has no battery class driver, so the SetupAPI read fails.
        Assert.ThrowsAny<Exception>(() => BatteryInfoExtern.GetBatteryInformation());
        var info = new BatteryInfo();
        Assert.Equal(0, info.DesignMaxChargeCapacity);
        Assert.Equal(0, info.MaxChargeCapacity);
        Assert.Equal(0, info.Degradation);
    }
}
