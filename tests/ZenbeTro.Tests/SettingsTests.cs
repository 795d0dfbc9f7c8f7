using Newtonsoft.Json.Linq;
using ZenbeTro.Engines.Scheduler;
using ZenbeTro.Settings;
using ZenbeTro.Settings.Structures;
using Xunit;
using ScheduleRow = ZenbeTro.DeviceSettingsStructure.ScheduleTimeStructure;

namespace ZenbeTro.Tests;

/// <summary>
/// Jobs 5, 7, 8, 13 and 24: the charge limit written offline, the allowed drop, the saved week,
/// the hardware-mode settings and the settings page's values, each on a temp folder.
/// </summary>
public sealed class SettingsTests : IDisposable
{
    private const ulong Address = 0xA1B2C3D4E5F6;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zenbetro-settings-" + Guid.NewGuid().ToString("N"));
    private static readonly LocalProfileTarget Stored = new(LocalProfileSource.StoredKnown, Address);

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    private SettingsManager DeviceOnDisk(Action<DeviceSettingsStructure>? edit = null)
    {
        var manager = new SettingsManager(folder);
        var settings = new DeviceSettingsStructure { DeviceAddress = Address, ChargeLimit = 80 };
        edit?.Invoke(settings);
        Assert.True(manager.TrySaveSettings(settings));
        return manager;
    }

    private DeviceSettingsStructure Reread() =>
        new SettingsManager(folder).ReadStoredDeviceProfile(Address).Settings;

    [Fact]
    public void OfflineChargeLimitIsWrittenToTheDevicesFile()
    {
        var manager = DeviceOnDisk();

        Assert.Equal(LocalProfileWriteOutcome.Changed, manager.SaveOfflineChargeLimit(Stored, Stored, 70, DateTime.Now));
        Assert.Equal(70, Reread().ChargeLimit);
        Assert.Equal(LocalProfileWriteOutcome.Unchanged, manager.SaveOfflineChargeLimit(Stored, Stored, 70, DateTime.Now));
    }

    [Fact]
    public void OfflineChargeLimitIsRefusedOutOfRangeOnAnotherTargetOrAForeignFile()
    {
        var manager = DeviceOnDisk();
        var other = new LocalProfileTarget(LocalProfileSource.StoredKnown, Address + 1);

        Assert.Equal(LocalProfileWriteOutcome.OutOfRange, manager.SaveOfflineChargeLimit(Stored, Stored, 101, DateTime.Now));
        Assert.Equal(LocalProfileWriteOutcome.NotEditable,
            manager.SaveOfflineChargeLimit(Stored with { Source = LocalProfileSource.Live }, Stored, 70, DateTime.Now));
        Assert.Equal(LocalProfileWriteOutcome.Stale, manager.SaveOfflineChargeLimit(Stored, other, 70, DateTime.Now));
        Assert.Equal(LocalProfileWriteOutcome.Missing, manager.SaveOfflineChargeLimit(other, other, 70, DateTime.Now));

        File.WriteAllText(Path.Combine(folder, $"{Address + 1}.chg"), "{\"DeviceAddress\": 5, \"ChargeLimit\": 80}");
        Assert.Equal(LocalProfileWriteOutcome.Mismatched, manager.SaveOfflineChargeLimit(other, other, 70, DateTime.Now));
        Assert.Equal(80, Reread().ChargeLimit);
    }

    [Fact]
    public void TheDialShowsTheProfilesLimitOrTheFreshInstallOneAndNothingWhenUnavailable()
    {
        Assert.Equal(70, MainChargeLimitPolicy.DisplayFor(LocalProfileSource.StoredKnown, 70, null));
        Assert.Equal(70, MainChargeLimitPolicy.DisplayFor(LocalProfileSource.Live, 70, null));
        Assert.Null(MainChargeLimitPolicy.DisplayFor(LocalProfileSource.StoredKnown, 140, null));
        Assert.Equal(MainChargeLimitPolicy.FreshInstallLimit, MainChargeLimitPolicy.DisplayFor(LocalProfileSource.FreshDefaults, 70, 140));
        Assert.Null(MainChargeLimitPolicy.DisplayFor(LocalProfileSource.Unavailable, 70, 80));
        Assert.False(MainChargeLimitPolicy.IsEditable(LocalProfileSource.Unavailable));
        Assert.True(MainChargeLimitPolicy.IsButtonTarget(3, 4));
        Assert.False(MainChargeLimitPolicy.IsButtonTarget(4, 3));
    }

    [Fact]
    public void ALimitBelowTheNextTopUpBecomesThatRowsBaseLimit()
    {
        var manager = DeviceOnDisk(s => s.WeekScheduleArray[3].Add(
            new ScheduleRow { Day = 3, Hour = 7, Minute = 0, TopupLevel = 95, Active = true }));

        Assert.Equal(LocalProfileWriteOutcome.Changed, manager.SaveOfflineChargeLimit(Stored, Stored, 75, DateTime.Now));
        Assert.Equal(75, Reread().WeekScheduleArray[3][0].BaseLimit);
    }

    [Fact]
    public void AllowedDropIsSavedAndBoundedByTheLimit()
    {
        var manager = DeviceOnDisk();

        Assert.Equal(LocalProfileWriteOutcome.Changed, manager.SaveOfflineLocalFields(Address, null, 8));
        Assert.Equal(8, Reread().AllowedChargeDrop);
        Assert.Equal(50, AllowedChargeDropPolicy.MaximumFor(85));
        Assert.Equal(30, AllowedChargeDropPolicy.MaximumFor(40));
        Assert.Equal(AllowedChargeDropPolicy.FallbackMaximum, AllowedChargeDropPolicy.MaximumFor(null));
        Assert.Equal(19, AllowedChargeDropPolicy.ControlMaximumFor(20));
        Assert.Equal(1, AllowedChargeDropPolicy.ControlMaximumFor(0));
    }

    [Fact]
    public void AllowedDropStepsStopAtTheFloorAndTheMaximum()
    {
        Assert.Equal(1, AllowedChargeDropPolicy.Step(1, -1, 10));
        Assert.Equal(10, AllowedChargeDropPolicy.Step(10, +1, 10));
        Assert.Equal(4, AllowedChargeDropPolicy.Step(3, +1, 10));
        Assert.Equal(1, AllowedChargeDropPolicy.ResetTarget(0));
        Assert.Equal(3, AllowedChargeDropPolicy.Snap(2.5, 50));
        Assert.Equal(50, AllowedChargeDropPolicy.Snap(99, 50));
    }

    [Fact]
    public void EditedWeekIsSavedAndAStaleEditorIsRefused()
    {
        var manager = DeviceOnDisk();
        var opened = Reread();
        var expectedWeek = JToken.FromObject(opened.WeekScheduleArray);
        opened.WeekScheduleArray[2].Add(new ScheduleRow { Day = 2, Hour = 7, Minute = 30, TopupLevel = 90, Active = true });

        Assert.True(manager.TrySaveSchedule(opened, expectedEnabled: true, expectedWeek));
        var saved = Reread().WeekScheduleArray[2];
        Assert.Equal((7, 30), (saved.Single().Hour, saved.Single().Minute));

        // The same editor saving again still expects the empty week it opened: refused.
        opened.WeekScheduleArray[2].Add(new ScheduleRow { Day = 2, Hour = 9, Minute = 0, TopupLevel = 90, Active = true });
        Assert.False(manager.TrySaveSchedule(opened, expectedEnabled: true, expectedWeek));
        Assert.False(manager.TrySaveSchedule(opened, expectedEnabled: false, null));
        Assert.Single(Reread().WeekScheduleArray[2]);
    }

    [Fact]
    public void ASchedulerAlreadyOnOrAPauseAlreadySetIsSavedAsIs()
    {
        var manager = DeviceOnDisk();

        // Top Up Now turns on a scheduler that is on already.
        Assert.True(manager.TrySaveSchedule(Reread(), expectedEnabled: true, null));
        Assert.True(manager.TrySaveSchedulerPause(Address, null, null));
    }

    [Fact]
    public void SaveIsRecheckedAgainstTheRowsOnDisk()
    {
        var seven = new ScheduleRowState(1, 0, null, 7, 0, 90, null, false);
        var eight = new ScheduleRowState(1, 1, null, 8, 0, 90, null, false);
        var opened = new[] { seven };
        var addedSince = new[] { seven, eight };
        var move = new ScheduleSaveRequest(1, 8, 0, false, false);

        Assert.Equal(ScheduleSaveVerdict.Saveable, ScheduleEditRevalidation.Verify(move, seven, opened, opened).Verdict);
        var conflict = ScheduleEditRevalidation.Verify(move, seven, opened, addedSince);
        Assert.Equal(ScheduleSaveVerdict.Conflict, conflict.Verdict);
        Assert.True(conflict.AddedSinceOpened);
        Assert.Equal(ScheduleSaveVerdict.SourceRemoved,
            ScheduleEditRevalidation.Verify(move, seven, opened, new[] { eight }).Verdict);
        var withId = seven with { Id = Guid.NewGuid() };
        Assert.Equal(ScheduleSaveVerdict.SourceChanged,
            ScheduleEditRevalidation.Verify(move, withId, new[] { withId }, new[] { withId with { TopUpLevel = 80 } }).Verdict);
    }

    [Fact]
    public void HardwareModeSettingsSurviveARestart()
    {
        var manager = new JsonSettingsManager(folder);
        var settings = manager.Load();
        settings.HardwareMode.IsHardwareLimiterEnabled = true;
        settings.HardwareMode.LowPowerThreshold = 5.5;
        settings.HardwareMode.SmartModePercentage = 25;
        settings.HardwareMode.HardwareLimiterMode = 2;
        manager.Save(settings);

        var reloaded = new JsonSettingsManager(folder).Settings.HardwareMode;
        Assert.True(reloaded.IsHardwareLimiterEnabled);
        Assert.Equal(5.5, reloaded.LowPowerThreshold);
        Assert.Equal(25, reloaded.SmartModePercentage);
        Assert.Equal(2, reloaded.HardwareLimiterMode);
    }

    [Fact]
    public void SettingsPageValuesAreSavedAndReadBack()
    {
        var manager = new JsonSettingsManager(folder);

        Assert.True(manager.TrySetSetting("ScanTimeoutSeconds", 25));
        Assert.True(manager.TrySetSetting("EnablePowerRampUp", false));

        var reloaded = new JsonSettingsManager(folder).Settings;
        Assert.Equal(25, reloaded.ScanTimeoutSeconds);
        Assert.False(reloaded.EnablePowerRampUp);
    }

    [Fact]
    public void AFailedWriteLeavesTheSettingsInMemoryAsTheyWere()
    {
        Directory.CreateDirectory(Path.Combine(folder, "appsettings.json"));
        var manager = new JsonSettingsManager(folder);

        Assert.False(manager.TrySetSetting("ScanTimeoutSeconds", 25));
        Assert.Equal(10, manager.Settings.ScanTimeoutSeconds);
    }

    [Fact]
    public void AGroupOfSettingsWithOneBadPathChangesNothing()
    {
        var manager = new JsonSettingsManager(folder);

        Assert.True(manager.TrySetSettings(new (string, object)[] { ("HardwareMode.RemeasureTimeMinutes", 30) }));
        Assert.False(manager.TrySetSettings(new (string, object)[]
        {
            ("HardwareMode.RemeasureTimeMinutes", 45), ("HardwareMode.NoSuchSetting", 1),
        }));
        Assert.Equal(30, new JsonSettingsManager(folder).Settings.HardwareMode.RemeasureTimeMinutes);
    }

    [Fact]
    public void ACorruptSettingsFileIsBackedUpAndReadAsDefaults()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "appsettings.json"), "{ not json");

        var settings = new JsonSettingsManager(folder).Settings;

        Assert.Equal(60, settings.HardwareMode.RemeasureTimeMinutes);
        Assert.Single(Directory.GetFiles(folder, "appsettings.json.backup_*"));
    }
}
