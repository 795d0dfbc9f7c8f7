using ZenbeTro.Services.SoundAlarm;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 22: the sound alarm, once per charging cycle at the target while no charger is linked.</summary>
public class SoundAlarmTests
{
    private static SoundAlarmPollStep Poll(uint level, bool charging, bool latched, bool bleUp = false, bool grace = false)
        => SoundAlarmTilePolicy.PollStep(true, level, charging, 90, bleUp, grace, latched);

    [Fact]
    public void AlarmSoundsOnceAtTheTargetAndRearmsAfterUnplugging()
    {
        Assert.Equal(SoundAlarmTileKind.Monitoring, SoundAlarmTilePolicy.Evaluate(true, false, true, 85, 90).Kind);
        var below = Poll(85, charging: true, latched: false);
        Assert.False(below.Due);

        var reached = Poll(90, charging: true, latched: below.CycleLatched);
        Assert.True(reached.Due);
        var tile = SoundAlarmTilePolicy.Evaluate(true, false, true, 90, 90);
        Assert.Equal(SoundAlarmTileKind.TargetReached, tile.Kind);
        Assert.Equal("90% • Unplug Now", tile.Subtitle);

        Assert.False(Poll(92, charging: true, latched: reached.CycleLatched).Due);
        var unplugged = Poll(92, charging: false, latched: true);
        Assert.False(unplugged.CycleLatched);
        Assert.True(Poll(90, charging: true, latched: unplugged.CycleLatched).Due);
    }

    [Fact]
    public void LinkedChargerSilencesTheAlarmForTheWholeCycle()
    {
        var linked = Poll(95, charging: true, latched: false, bleUp: true);
        Assert.False(linked.Due);
        Assert.True(linked.CycleLatched);
        Assert.True(linked.RestartGrace);
        Assert.False(Poll(95, charging: true, latched: linked.CycleLatched).Due);
        Assert.False(Poll(95, charging: true, latched: false, grace: true).Due);
    }

    [Fact]
    public void MissingReadingKeepsTheLatch()
    {
        var step = SoundAlarmTilePolicy.PollStep(false, 0, false, 90, false, false, cycleLatched: true);
        Assert.Equal(new SoundAlarmPollStep(false, true, false), step);
    }

    [Fact]
    public void TileShowsPowerControlsWhileTheEngineRunsOrTheAlarmIsOff()
    {
        Assert.Equal(SoundAlarmTileKind.Power, SoundAlarmTilePolicy.Evaluate(true, true, true, 95, 90).Kind);
        Assert.Equal(SoundAlarmTileKind.Power, SoundAlarmTilePolicy.Evaluate(false, false, true, 95, 90).Kind);
        Assert.Equal(SoundAlarmTileKind.Ready, SoundAlarmTilePolicy.Evaluate(true, false, true, uint.MaxValue, 90).Kind);
    }

    [Theory]
    [InlineData(72.5, 70)]
    [InlineData(77.5, 80)]
    [InlineData(30, 50)]
    [InlineData(120, 100)]
    [InlineData(double.NaN, 90)]
    public void TargetsSnapToTheSelectableSteps(double value, int target)
    {
        Assert.Equal(target, OfflineAlarmTargetPolicy.SnapTarget(value));
    }

    [Fact]
    public void ControlledChargerTargetWinsOverTheLegacyTarget()
    {
        var state = new OfflineAlarmTargetState(0, 0, 85);
        Assert.Equal(85, OfflineAlarmTargetPolicy.Effective(state));

        state = OfflineAlarmTargetPolicy.ObserveConnectedDevice(state, 0xA1, 80);
        Assert.Equal(80, OfflineAlarmTargetPolicy.Effective(state));
        // The same charger seen again keeps its target; another charger is adopted.
        Assert.Equal(state, OfflineAlarmTargetPolicy.ObserveConnectedDevice(state, 0xA1, 95));
        Assert.Equal(95, OfflineAlarmTargetPolicy.ObserveConnectedDevice(state, 0xB2, 95).ControlledTarget);
        // An out-of-range live limit is ignored.
        Assert.Equal(state, OfflineAlarmTargetPolicy.ObserveConnectedDevice(state, 0xB2, 40));

        Assert.Equal(75, OfflineAlarmTargetPolicy.SetOfflineTarget(state, 74).ControlledTarget);
        Assert.Equal(75, OfflineAlarmTargetPolicy.SetOfflineTarget(new OfflineAlarmTargetState(0, 0, 85), 74).LegacyTarget);
    }

    [Fact]
    public void NormalizeDropsAHalfStoredCharger()
    {
        var normalized = OfflineAlarmTargetPolicy.Normalize(new OfflineAlarmTargetState(0xA1, 0, 83));
        Assert.Equal(new OfflineAlarmTargetState(0, 0, 85), normalized);
    }
}
