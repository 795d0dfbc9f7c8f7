using System.Globalization;
using ZenbeTro.Services.History;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 16: the charge history, recorded by ChargeEventStore and shown by ChargeHistoryPresentation.</summary>
public sealed class HistoryTests : IDisposable
{
    private static readonly DateTimeOffset Noon = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly string folder = Path.Combine(Path.GetTempPath(), "zenbetro-history-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    private static ChargeEvent Started(DateTimeOffset at, int level) => new(at, ChargeEventKind.ChargingStarted, level, 80, false);
    private static ChargeEvent Stopped(DateTimeOffset at, int level, bool lowPower = false) => new(at, ChargeEventKind.ChargingStopped, level, 80, lowPower);

    [Fact]
    public void RecordedChargeIsKeptOnDiskAndShownAsTheDay()
    {
        var store = new ChargeEventStore(folder);
        Assert.True(store.Record(Started(Noon.AddHours(-3), 62)));
        store.AddPowerSample(Noon.AddHours(-3).AddMinutes(1), 20.0, 3.0, 95);
        store.AddPowerSample(Noon.AddHours(-2), 20.0, 2.0, null);
        Assert.True(store.Record(Stopped(Noon.AddHours(-1).AddMinutes(-30), 80)));

        // A fresh store over the same folder reads back both events and the closed session's
        // measurements.
        var events = new ChargeEventStore(folder).Events;
        Assert.Equal(2, events.Count);
        var stats = events[1].Session;
        Assert.NotNull(stats);
        Assert.Equal(2, stats!.Samples);
        Assert.Equal(2.5, stats.AvgAmps, 3);

        var summary = ChargeHistoryPresentation.Summary(events, Noon);
        Assert.NotNull(summary);
        Assert.Equal("1 charge", summary!.ChargesTitle);
        Assert.Equal("1h 30m", summary.ChargesTime);
        Assert.Equal("2 discharges", summary.DischargesTitle);

        var sessions = ChargeSessions.Sessions(events, Noon, ChargeHistoryPresentation.Span);
        var charge = ChargeHistoryPresentation.ToRow(sessions[1], Noon, TimeZoneInfo.Utc, CultureInfo.InvariantCulture);
        Assert.Equal("Charging", charge.Title);
        Assert.Equal("1h 30m", charge.DurationText);
        Assert.Equal("09:00 – 10:30 · 62% → 80%", charge.Detail);
        Assert.Equal("20.0 V · 2.50 A (50.0 W)", charge.Measurements![0].Value);
    }

    [Fact]
    public void RepeatOfTheLastKindIsNotRecorded()
    {
        var store = new ChargeEventStore(folder);
        var changes = 0;
        store.Changed += () => changes++;
        Assert.True(store.Record(Started(Noon, 40)));
        Assert.False(store.Record(Started(Noon.AddMinutes(5), 45)));
        Assert.Single(new ChargeEventStore(folder).Events);
        Assert.Equal(1, changes);
    }

    [Fact]
    public void CorruptFilesStartEmpty()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, ChargeEventStore.FileName), "{not json");
        File.WriteAllText(Path.Combine(folder, ChargeEventStore.CursorFileName), "[1,2");
        var store = new ChargeEventStore(folder);
        Assert.Empty(store.Events);
        Assert.Null(store.UploadedThrough("device"));
        Assert.True(store.Record(Started(Noon, 50)));
    }

    [Fact]
    public void UploadCursorIsKeptPerDevice()
    {
        new ChargeEventStore(folder).SetUploadedThrough("device-a", Noon);
        var reopened = new ChargeEventStore(folder);
        Assert.Equal(Noon, reopened.UploadedThrough("device-a"));
        Assert.Null(reopened.UploadedThrough("device-b"));
    }

    [Fact]
    public void DecodeDropsBadEntriesAndClampsLevels()
    {
        var log = ChargeEventLog.Decode(
            "[{\"at\":1000,\"kind\":\"started\",\"level\":130,\"target\":-5,\"lowPower\":false}," +
            "{\"at\":2000,\"kind\":\"paused\",\"level\":50,\"target\":80,\"lowPower\":false}," +
            "{\"at\":-1,\"kind\":\"stopped\",\"level\":50,\"target\":80,\"lowPower\":false}]");
        var only = Assert.Single(log.Events);
        Assert.Equal(100, only.BatteryLevel);
        Assert.Equal(0, only.Target);
    }

    [Fact]
    public void EventsPastTheRetentionAreDropped()
    {
        var log = new ChargeEventLog();
        log.Record(Started(Noon.AddDays(-40), 20));
        log.Record(Stopped(Noon.AddDays(-1), 80));
        log.Record(Started(Noon, 60));
        Assert.Equal(2, log.Events.Count);
        Assert.Equal(Noon.AddDays(-1), log.Events[0].Date);
    }

    [Fact]
    public void SessionsCollapseRepeatsAndIgnoreTheFuture()
    {
        var events = new[]
        {
            Stopped(Noon.AddHours(-4), 80, lowPower: true),
            Stopped(Noon.AddHours(-3), 78),
            Started(Noon.AddHours(-2), 70),
            Stopped(Noon.AddHours(1), 90),
        };
        var sessions = ChargeSessions.Sessions(events, Noon, TimeSpan.FromHours(24));
        Assert.Equal(3, sessions.Count);
        Assert.True(sessions[0].IsOngoing);
        Assert.Equal(ChargeSession.SessionKind.Charging, sessions[0].Kind);
        Assert.Equal(Noon.AddHours(-4), sessions[1].Start);
        Assert.True(sessions[1].Buffered);
        Assert.Null(sessions[2].Start);
        Assert.Equal("Buffered discharge",
            ChargeHistoryPresentation.ToRow(sessions[1], Noon, TimeZoneInfo.Utc, CultureInfo.InvariantCulture).Title);
    }

    [Fact]
    public void EmptyDayHasNoSummary()
    {
        Assert.Null(ChargeHistoryPresentation.Summary(new[] { Started(Noon.AddHours(2), 40) }, Noon));
    }

    [Theory]
    [InlineData(0, "1m")]
    [InlineData(3599, "59m")]
    [InlineData(3600, "1h")]
    [InlineData(5400, "1h 30m")]
    public void DurationsRoundToMinutes(double seconds, string text)
    {
        Assert.Equal(text, ChargeHistoryPresentation.Duration(TimeSpan.FromSeconds(seconds)));
    }

    [Fact]
    public void MissingMeasurementsReadAsNotAvailable()
    {
        Assert.Empty(ChargeHistoryPresentation.Measure(null, CultureInfo.InvariantCulture));
        var stats = new ChargeSessionStats(3, 12.0, 1.5, null, null, null, null, null, "degraded_health");
        var measured = ChargeHistoryPresentation.Measure(stats, CultureInfo.InvariantCulture);
        Assert.False(measured[1].Available);
        Assert.Equal(ChargeHistoryPresentation.NotAvailable, measured[2].Value);
        Assert.Equal("Degraded health", measured[3].Value);
        Assert.Equal("3", measured[4].Value);
    }
}
