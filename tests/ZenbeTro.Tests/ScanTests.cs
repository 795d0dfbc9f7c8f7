using ZenbeTro.Engines;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>
/// Job 2: a scan run finds a laptop charger, the advertisements are screened as BLEScanEngine
/// screens them, and the control engine's attach to the picked charger is confirmed.
/// </summary>
public class ScanTests
{
    private const ulong Charger = 0xA1B2C3D4E5F6;
    private static readonly Guid LaptopService = new("0000ffd6-0000-1000-8000-00805f9b34fb");
    private static readonly Guid OtherService = new("0000180f-0000-1000-8000-00805f9b34fb");

    private static ControlEngineAttachVerdict Attach(bool current = true, bool disposed = false, bool cancelled = false,
        bool exact = true, bool linked = true, ulong linkedTo = Charger, ulong target = Charger) =>
        ControlEngineAttachCheck.Evaluate(current, disposed, cancelled, exact, linked, linkedTo, target);

    [Fact]
    public void AChargerFoundInTheRunIsListedAndItsAttachIsConfirmed()
    {
        var run = new ScanRunLifecycle();
        var filter = new LaptopAdvertisementFilter();

        var generation = run.BeginRun();
        Assert.True(filter.Accepts(generation, Charger, null, new[] { LaptopService }));
        Assert.True(run.IsLive(generation));
        Assert.Equal(LaptopAdvertisementFilter.LaptopLabel, LaptopAdvertisementFilter.DisplayName(null));
        Assert.Equal("Desk charger", LaptopAdvertisementFilter.DisplayName("Desk charger"));
        Assert.Equal("Sysanix Laptop 2", LaptopAdvertisementFilter.DisplayName("Sysanix Laptop 2"));

        Assert.Equal(ControlEngineAttachVerdict.Ready, Attach());
    }

    [Fact]
    public void AFailedChargersPrintedAddressReadsBackToTheSameAddress()
    {
        Assert.True(BluetoothEngine.TryParseMac(BluetoothEngine.MacToHex(Charger), out var address));
        Assert.Equal(Charger, address);
    }

    [Fact]
    public void AnEndedOrSupersededRunIsNoLongerLive()
    {
        var run = new ScanRunLifecycle();
        var first = run.BeginRun();
        var second = run.BeginRun();
        Assert.False(run.IsLive(first));

        run.EndRun();
        Assert.False(run.IsLive(second));
        Assert.False(run.IsActive);
        var third = run.BeginRun();
        Assert.True(third > second + 1);
        Assert.True(run.IsLive(third));
    }

    [Fact]
    public void AForeignServiceRefusesTheAddressForTheRestOfTheRunEvenUnderTheLaptopName()
    {
        var filter = new LaptopAdvertisementFilter();

        Assert.False(filter.Accepts(1, Charger, "Sysanix Laptop", new[] { OtherService }));
        Assert.False(filter.Accepts(1, Charger, "Sysanix Laptop", Array.Empty<Guid>()));
        Assert.False(filter.Accepts(1, Charger + 1, "Sysanix Desk", null));
        Assert.True(filter.Accepts(1, Charger + 2, "sysanix laptop", null));

        // A new run screens the address over.
        Assert.True(filter.Accepts(2, Charger, "Sysanix Laptop", null));
    }

    [Fact]
    public void AQualifiedAddressKeepsItsClassForTheRun()
    {
        var filter = new LaptopAdvertisementFilter();

        Assert.True(filter.Accepts(1, Charger, null, new[] { OtherService, LaptopService }));
        Assert.True(filter.Accepts(1, Charger, null, new[] { OtherService }));
        Assert.False(filter.Accepts(2, Charger, null, new[] { OtherService }));
    }

    [Fact]
    public void AttachIsRefusedWithTheFirstReasonInOrder()
    {
        Assert.Equal(ControlEngineAttachVerdict.EngineReplaced, Attach(current: false, disposed: true, cancelled: true));
        Assert.Equal(ControlEngineAttachVerdict.EngineDisposed, Attach(disposed: true, cancelled: true));
        Assert.Equal(ControlEngineAttachVerdict.Cancelled, Attach(cancelled: true, target: 0));
        Assert.Equal(ControlEngineAttachVerdict.NoTarget, Attach(linked: false, target: 0));
        Assert.Equal(ControlEngineAttachVerdict.NotLinked, Attach(linked: false));
        Assert.Equal(ControlEngineAttachVerdict.WrongDevice, Attach(linkedTo: Charger + 1));
        // Without an exact-link requirement the link is not inspected.
        Assert.Equal(ControlEngineAttachVerdict.Ready, Attach(exact: false, linked: false, linkedTo: 0, target: 0));
    }
}
