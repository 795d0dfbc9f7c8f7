using ZenbeTro.Engines;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 17: the power profiler's recording of the charger's output.</summary>
public class ProfilerTests
{
    private static readonly DateTimeOffset T0 = new(2024, 1, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ReadingsAreIntegratedIntoMinuteSamples()
    {
        var recorder = new ExternalPowerRecorder();
        recorder.Start();

        Assert.True(recorder.Observe(T0, 10, 20, 0.5, out _, out _));
        Assert.True(recorder.Observe(T0.AddSeconds(30), 14, 20, 0.7, out var index, out var sample));
        Assert.Equal(0, index);
        Assert.Equal(0.1, sample.WattHours, 9);
        Assert.Equal(12, sample.Watts);
        Assert.True(recorder.Observe(T0.AddSeconds(65), 14, 20, 0.7, out index, out sample));
        Assert.Equal((1, 65L, 14.0), (index, sample.Duration, sample.Watts));
    }

    [Fact]
    public void LowPowerOrAGapStopsTheRecordingWithAReason()
    {
        var recorder = new ExternalPowerRecorder(TimeSpan.FromSeconds(70));
        recorder.Start();
        recorder.Observe(T0, 10, 20, 0.5, out _, out _);

        Assert.False(recorder.Observe(T0.AddSeconds(71), 10, 20, 0.5, out _, out _));
        Assert.False(recorder.IsRecording);
        Assert.Contains("interrupted", recorder.StopReason);

        recorder.Start();
        Assert.False(recorder.Observe(T0, 0.1, 20, 0.01, out _, out _));
        Assert.Contains("below 0.2 W", recorder.StopReason);
    }

    [Fact]
    public void APauseIsSkippedRatherThanIntegratedAndBadReadingsAreIgnored()
    {
        var recorder = new ExternalPowerRecorder(TimeSpan.FromSeconds(70));
        recorder.Start();
        recorder.Observe(T0, 10, 20, 0.5, out _, out _);
        recorder.Pause();
        Assert.False(recorder.Observe(T0.AddSeconds(10), 10, 20, 0.5, out _, out _));
        recorder.Resume();

        Assert.True(recorder.Observe(T0.AddSeconds(300), 10, 20, 0.5, out _, out var sample));
        Assert.Equal(0, sample.Duration);
        Assert.False(recorder.Observe(T0.AddSeconds(300), 10, 20, 0.5, out _, out _));
        Assert.False(recorder.Observe(T0.AddSeconds(301), double.NaN, 20, 0.5, out _, out _));
        Assert.True(recorder.IsRecording);
    }
}
