using ZenbeTro.Settings;
using ZenbeTro.Settings.Structures;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>
/// Job 3: the known chargers the Known Devices dialog lists, from the app settings' history and
/// the device files, and the ones it forgets, each on a temp folder.
/// </summary>
public sealed class KnownDevicesTests : IDisposable
{
    private const ulong First = 0xA1B2C3D4E5F6, Second = 0xA1B2C3D4E5F7;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zenbetro-known-" + Guid.NewGuid().ToString("N"));
    private readonly SettingsManager devices;
    private readonly JsonSettingsManager app;

    public KnownDevicesTests()
    {
        devices = new SettingsManager(Path.Combine(folder, "SysanixSettings"));
        app = new JsonSettingsManager(folder);
        foreach (var address in new[] { First, Second })
            Assert.True(devices.TrySaveSettings(new DeviceSettingsStructure { DeviceAddress = address, ChargeLimit = 80 }));
    }

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    private Dictionary<ulong, DateTimeOffset?> Listed(JsonSettingsManager manager) =>
        manager.ReadKnownDeviceHistory(devices.ReadKnownDeviceAddresses);

    [Fact]
    public void ConnectedChargersAreListedAndAForgottenOneIsGoneFromDisk()
    {
        var connectedAt = DateTimeOffset.UtcNow;
        Assert.True(app.TryRecordManagedConnection(First, connectedAt.AddHours(-1)));
        Assert.True(app.TryRecordManagedConnection(Second, connectedAt));
        Assert.Equal(new[] { First, Second }, Listed(app).Keys.Order());
        Assert.Equal(connectedAt, Listed(app)[Second]);

        Assert.True(app.TryForgetKnownDevices(new[] { First }, devices.ReadKnownDeviceAddresses));

        var reread = new JsonSettingsManager(folder);
        Assert.Equal(new[] { Second }, Listed(reread).Keys);
        Assert.False(reread.CanUseKnownDevicePreference(First));
    }

    [Fact]
    public void WithoutAHistoryTheDeviceFilesAreListedAndForgettingStartsOne()
    {
        File.WriteAllText(Path.Combine(devices.SettingsDirectory, $"0{First}.chg"), "{}");

        Assert.Equal(new DateTimeOffset?[] { null, null }, Listed(app).OrderBy(e => e.Key).Select(e => e.Value));
        Assert.True(app.CanUseKnownDevicePreference(First));

        Assert.True(app.TryForgetKnownDevices(new[] { Second, 42UL }, devices.ReadKnownDeviceAddresses));
        Assert.Equal(new[] { First }, new JsonSettingsManager(folder).Settings.KnownDeviceHistory.Keys);
        Assert.False(app.CanUseKnownDevicePreference(Second));
    }

    [Fact]
    public void ForgettingTheLastChargerStopsTheStartupReconnectAndDropsItsFleetFacts()
    {
        Assert.True(app.TrySetSetting("BluetoothAddress", First));
        Assert.True(app.TryRecordManagedConnection(First, DateTimeOffset.UtcNow));
        app.RecordFleetDeviceInfo(First, () => new Dictionary<string, string> { ["FWVR"] = "21" });
        Assert.Equal(First, app.ReadStartupReconnectAddress());
        Assert.Equal("21", app.ReadFleetDeviceInfo(First)["FWVR"]);

        Assert.True(app.TryForgetKnownDevices(new[] { First }, devices.ReadKnownDeviceAddresses));

        var reread = new JsonSettingsManager(folder);
        Assert.Equal(0UL, reread.Settings.BluetoothAddress);
        Assert.Equal(0UL, reread.ReadStartupReconnectAddress());
        Assert.Empty(reread.Settings.LastManagedFleetDeviceInfo);
    }
}
