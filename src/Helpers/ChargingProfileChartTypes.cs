namespace ZenbeTro.Helpers;

/// <summary>A quantity the charging-profile chart can plot against charge level.</summary>
public enum ChargingProfileSeries
{
    Power,
    Current,
    Capacity,
    AverageMah,
    Temperature,
    Duration,
}

/// <summary>One plotted value at a charge level (or sample index).</summary>
public readonly record struct ChargingProfilePoint(int ChargeLevel, double Value);

/// <summary>An axis range and its tick step.</summary>
public readonly record struct ChargingProfileAxis(double Min, double Max, double Step);

/// <summary>The chart's X (charge level or index) and Y (value) axes.</summary>
public readonly record struct ChargingProfileAxes(ChargingProfileAxis X, ChargingProfileAxis Y);
