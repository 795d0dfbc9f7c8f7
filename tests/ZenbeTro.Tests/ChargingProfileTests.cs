using ZenbeTro.Helpers;
using ZenbeTro.Settings;
using Xunit;

namespace ZenbeTro.Tests;

/// <summary>Job 17: the charging profile chart.</summary>
public class ChargingProfileTests
{
    private static Dictionary<int, ChargingProfileSample> Profile() => new()
    {
        [50] = new ChargingProfileSample { Watts = 40, WattHours = 20, ChargerVolts = 20 },
        [10] = new ChargingProfileSample { Watts = 20 },
        [30] = new ChargingProfileSample { Amps = 1.5 },
        [101] = new ChargingProfileSample { Watts = 5 },
        [-1] = new ChargingProfileSample { Watts = 5 },
    };

    [Fact]
    public void PowerSeriesIsPlottedAgainstChargeLevelWithItsAxes()
    {
        var points = ChargingProfileChartPresentation.BuildPoints(Profile(), ChargingProfileSeries.Power);
        var axes = ChargingProfileChartPresentation.Compute(points);

        Assert.Equal(new[] { new ChargingProfilePoint(10, 20), new ChargingProfilePoint(50, 40) }, points);
        Assert.Equal(new ChargingProfileAxis(10, 50, 10), axes.X);
        Assert.Equal(18, axes.Y.Min, 9);
        Assert.Equal(42, axes.Y.Max, 9);
        Assert.Equal(new double[] { 10, 20, 30, 40, 50 }, ChargingProfileChartPresentation.TickValues(axes.X));
        Assert.Equal("Power, Watts (W), from 10% to 50% charge, 2 points.",
            ChargingProfileChartPresentation.Summary(ChargingProfileSeries.Power, points));
    }

    [Fact]
    public void AverageMahNeedsEnergyAndChargerVoltage()
    {
        var points = ChargingProfileChartPresentation.BuildPoints(Profile(), ChargingProfileSeries.AverageMah);
        Assert.Equal(new[] { new ChargingProfilePoint(50, 1000) }, points);
    }

    [Fact]
    public void FewOrAllZeroPointsAreNotChartable()
    {
        var flat = new[] { new ChargingProfilePoint(10, 0), new ChargingProfilePoint(20, 0) };

        Assert.False(ChargingProfileChartPresentation.HasChartableData(flat));
        Assert.False(ChargingProfileChartPresentation.HasChartableData(new[] { new ChargingProfilePoint(10, 4) }));
        Assert.Equal(ChargingProfileChartPresentation.EmptyText,
            ChargingProfileChartPresentation.Summary(ChargingProfileSeries.Current, flat));
        Assert.Equal(new ChargingProfileAxes(new ChargingProfileAxis(0, 1, 1), new ChargingProfileAxis(0, 1, 0.1)),
            ChargingProfileChartPresentation.Compute(null));
    }

    [Fact]
    public void ChargeLevelAxisStaysWithin0To100()
    {
        Assert.Equal(new ChargingProfileAxis(99, 100, 1), ChargingProfileChartPresentation.ChargeLevelAxis(100, 100));
        Assert.Equal(new ChargingProfileAxis(0, 100, 20), ChargingProfileChartPresentation.ChargeLevelAxis(12, 87));
        Assert.Equal(new double[] { 0 }, ChargingProfileChartPresentation.TickValues(new ChargingProfileAxis(0, 1, 0)));
    }
}
