using ZenbeTro.Services.Fleet;
using ZenbeTro.Services.History;
using ZenbeTro.Stubs;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 19: the Fleet link, against the Fleet stand-in.</summary>
public sealed class FleetTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("zenbetro-fleet-").FullName;
    private readonly FleetServer fleet = new();

    /// <summary>The link file kept in the clear; DPAPI is Windows-only.</summary>
    private sealed class ClearProtection : IFleetLinkProtection
    {
        public Task<byte[]> ProtectAsync(byte[] clear) => Task.FromResult((byte[])clear.Clone());
        public Task<byte[]> UnprotectAsync(byte[] protectedBytes) => Task.FromResult((byte[])protectedBytes.Clone());
    }

    private FleetLinkSession Session(ChargeEventStore? history = null) =>
        new(new FleetClient(new HttpClient(new LoopbackRewrite(fleet.Port)) { BaseAddress = FleetEndpoints.Production },
            folder, new ClearProtection()), history ?? new ChargeEventStore(folder));

    private static Dictionary<string, object> Status(int limit) => new()
    {
        ["platform"] = "windows", ["connected"] = true, ["charging"] = true, ["watts"] = 45, ["charge_limit"] = limit,
    };

    [Fact]
    public async Task PairReportTakeTheDesiredLimitAndUploadChargeEvents()
    {
        var history = new ChargeEventStore(folder);
        using var session = Session(history);
        Assert.True(await session.PairAsync(fleet.CreatePairingCode(), CancellationToken.None));
        var device = fleet.Find(session.Link.DeviceId);
        Assert.Equal(device.Key, session.Link.DeviceKey);

        fleet.SetDesiredLimit(device.Id, 75);
        var answer = await session.StatusAsync(Status(80), CancellationToken.None);
        Assert.Equal(75, answer.GetProperty("desired_limit").GetInt32());
        answer = await session.StatusAsync(Status(75), CancellationToken.None);
        Assert.False(answer.TryGetProperty("desired_limit", out _));

        var now = DateTimeOffset.UtcNow;
        history.Record(new ChargeEvent(now.AddMinutes(-30), ChargeEventKind.ChargingStarted, 40, 75, false));
        history.Record(new ChargeEvent(now.AddMinutes(-5), ChargeEventKind.ChargingStopped, 75, 75, false));
        Assert.Equal(2, await session.UploadChargeEventsAsync(CancellationToken.None));
        Assert.Equal(["started", "stopped"], device.Events.Select(e => e.GetProperty("kind").GetString()));
        // The cursor keeps whole milliseconds; the newest event is not sent again.
        Assert.Equal(0, await session.UploadChargeEventsAsync(CancellationToken.None));
        Assert.Equal(1, (await session.DeviceSummaryAsync(CancellationToken.None)).Charging);

        // The link survives a restart: a new session loads it from the folder.
        using var reloaded = Session();
        Assert.True(await reloaded.LoadAsync());
        Assert.Equal(device.Id, reloaded.Link.DeviceId);
    }

    [Fact]
    public async Task ACodeUsedOnceIsRefusedTheSecondTime()
    {
        var code = fleet.CreatePairingCode();
        using (var first = Session())
            Assert.True(await first.PairAsync(code, CancellationToken.None));
        using var second = Session();

        var error = await Assert.ThrowsAsync<FleetException>(() => second.PairAsync(code, CancellationToken.None));

        Assert.Contains("expired or was already used", error.Message);
        Assert.False(second.IsLinked);
    }

    [Fact]
    public async Task ARemovedPcIsToldItsLinkWasRevoked()
    {
        using var session = Session();
        await session.PairAsync(fleet.CreatePairingCode(), CancellationToken.None);
        fleet.Revoke(session.Link.DeviceId);

        var error = await Assert.ThrowsAsync<FleetException>(() => session.StatusAsync(Status(80), CancellationToken.None));

        Assert.True(error.Revoked);
    }

    public void Dispose()
    {
        fleet.Dispose();
        Directory.Delete(folder, true);
    }
}
