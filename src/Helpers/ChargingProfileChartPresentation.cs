namespace ZenbeTro.Helpers;

// Pure presentation math for the charging-profile charts: axis ranges, ticks, series extraction and
// the accessibility summary, kept free of UI types so the numbers can be computed without a window.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZenbeTro.Settings;

public static class ChargingProfileChartPresentation
{
    /// <summary>
    /// Fewer than two points cannot draw a line, so HasChartableData and Summary treat such a
    /// profile as empty.
    /// </summary>
    public const int MinimumUsablePoints = 2;
    public const int MaxChargeLevel = 100;
    public const int ValueLabelCount = 10;
    /// <summary>
    /// Y padding as a share of the data span; also doubles as the placeholder Y step when there is
    /// nothing to plot.
    /// </summary>
    public const double ValuePaddingFraction = 0.1;

    /// <summary>
    /// Candidate charge-level steps in ascending order; ChargeLevelStep relies on that order to
    /// return the finest step that fits.
    /// </summary>
    private static readonly double[] ChargeLevelSteps = { 1, 2, 5, 10, 20, 25, 50 };

    public const string EmptyText = "No charging data recorded yet.";
    public const string ChargeLevelAxisLabel = "Charge Level (%)";

    // Series offered by the multi-select UI, in display order.
    public static IReadOnlyList<ChargingProfileSeries> SeriesInOrder { get; } = Array.AsReadOnly(new[]
    {
        ChargingProfileSeries.Power,
        ChargingProfileSeries.Current,
        ChargingProfileSeries.Capacity,
        ChargingProfileSeries.AverageMah,
        ChargingProfileSeries.Temperature,
        ChargingProfileSeries.Duration,
    });

    // Legend/readout title for a series.
    public static string Title(ChargingProfileSeries series) => series switch
    {
        ChargingProfileSeries.Power => "Power",
        ChargingProfileSeries.Current => "Current",
        ChargingProfileSeries.Capacity => "Capacity",
        ChargingProfileSeries.AverageMah => "Avg mAh",
        ChargingProfileSeries.Temperature => "Temp",
        ChargingProfileSeries.Duration => "Duration",
        _ => series.ToString(),
    };

    // Y-axis label / headline unit for a series.
    public static string AxisLabel(ChargingProfileSeries series) => series switch
    {
        ChargingProfileSeries.Power => "Watts (W)",
        ChargingProfileSeries.Current => "Amps (A)",
        ChargingProfileSeries.Capacity => "Watt-hours (Wh)",
        ChargingProfileSeries.AverageMah => "Milliamp-hours (mAh)",
        ChargingProfileSeries.Temperature => "Thermal level (0 normal – 3 critical)",
        ChargingProfileSeries.Duration => "Seconds (s)",
        _ => string.Empty,
    };

    // The summarised value for one sample, or null when that quantity wasn't reported.
    public static double? ValueFor(ChargingProfileSample? sample, ChargingProfileSeries series) => sample is null
        ? null
        : series switch
        {
            ChargingProfileSeries.Power => Finite(sample.Watts),
            ChargingProfileSeries.Current => Finite(sample.Amps),
            ChargingProfileSeries.Capacity => Finite(sample.WattHours),
            ChargingProfileSeries.AverageMah => Finite(sample.WattHours) is double wattHours
                                                && Finite(sample.ChargerVolts) is { } volts && volts > 0
                ? Finite((wattHours / volts) * 1000.0)
                : null,
            ChargingProfileSeries.Temperature => Finite(sample.ThermalLevel),
            ChargingProfileSeries.Duration => Finite(sample.DurationSeconds),
            _ => null,
        };

    // Plot points derived from a profile's samples for one series, sorted ascending by charge level.
    // Negative keys are skipped; levels above 100 are dropped when chargePercent is on.
    public static IReadOnlyList<ChargingProfilePoint> BuildPoints(
        IReadOnlyDictionary<int, ChargingProfileSample>? samples, ChargingProfileSeries series, bool chargePercent = true)
    {
        if (samples is null || samples.Count == 0)
        {
            return Array.Empty<ChargingProfilePoint>();
        }

        // Keys are visited in ascending order so the result is sorted by charge level; skipped
        // keys and unreported values just leave gaps.
        var points = new List<ChargingProfilePoint>(samples.Count);
        foreach (var pair in samples.OrderBy(p => p.Key))
        {
            var level = pair.Key;
            // The upper bound applies only to the charge-percent axis; index keys may run past
            // 100.
            if (level < 0 || (chargePercent && level > MaxChargeLevel))
            {
                continue;
            }

            var value = ValueFor(pair.Value, series);
            if (value is not null)
            {
                points.Add(new ChargingProfilePoint(level, value.Value));
            }
        }

        return points;
    }

    public static bool HasChartableData(IReadOnlyList<ChargingProfilePoint>? points)
    {
        if (points is null || points.Count < MinimumUsablePoints)
        {
            return false;
        }

        // A flatline of all-zero values carries no signal; treat it the same as an empty profile.
        for (var i = 0; i < points.Count; i++)
        {
            var value = points[i].Value;
            if (value != 0d)
            {
                return true;
            }
        }

        return false;
    }

    // Axis ranges covering the point set. chargePercent selects the charge-level X axis (true) or an
    // index X axis (false). Y gets fractional padding, floored at 0 when all values are non-negative.
    public static ChargingProfileAxes Compute(IReadOnlyList<ChargingProfilePoint>? points, bool chargePercent = true)
    {
        if (points is null || points.Count == 0)
        {
            // Placeholder 0..1 ranges so callers never divide by a zero span when no points exist.
            return new ChargingProfileAxes(new ChargingProfileAxis(0, 1, 1), new ChargingProfileAxis(0, 1, ValuePaddingFraction));
        }

        var minLevel = int.MaxValue;
        var maxLevel = int.MinValue;
        var minValue = double.PositiveInfinity;
        var maxValue = double.NegativeInfinity;
        foreach (var p in points)
        {
            minLevel = Math.Min(minLevel, p.ChargeLevel);
            maxLevel = Math.Max(maxLevel, p.ChargeLevel);
            minValue = Math.Min(minValue, p.Value);
            maxValue = Math.Max(maxValue, p.Value);
        }

        return new ChargingProfileAxes(
            chargePercent ? ChargeLevelAxis(minLevel, maxLevel) : IndexAxis(minLevel, maxLevel),
            ValueAxis(minValue, maxValue, (minValue >= 0d)));
    }

    // Axis range for a sequence-index X axis, without padding and clamped at 0. The step is a 1/2/5/10
    // multiple of a power of ten, at least 1, sized to roughly a quarter of the data span.
    public static ChargingProfileAxis IndexAxis(double dataMin, double dataMax)
    {
        // A quarter of the span, never below 1. Example: 0..37 gives span 9.25, magnitude 1,
        // normalized 9.25, so the step is 10.
        var span = Math.Max(1, (dataMax - dataMin) / 4);
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(span)));
        var normalized = span / magnitude;
        // ValueLabelCount (10) stands in for the top rung of the 1/2/5/10 ladder here.
        var niceStep = (normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : ValueLabelCount) * magnitude;
        niceStep = Math.Max(1, niceStep);

        // Example with step 10 and data 3..37: min 0, max 40.
        var min = Math.Max(0, Math.Floor(dataMin / niceStep) * niceStep);
        var max = Math.Ceiling(dataMax / niceStep) * niceStep;
        // Equal data bounds on a step multiple (e.g. 20..20) collapse the range, so one step is
        // added.
        if (max <= min)
        {
            max = min + niceStep;
        }

        return new ChargingProfileAxis(min, max, niceStep);
    }

    // Range + step-aligned bounds for the charge-level axis: the finest fixed step giving at most 5 labels,
    // with min/max aligned to that step and kept within 0..100. The span is treated as at least 1%.
    public static ChargingProfileAxis ChargeLevelAxis(double dataMin, double dataMax)
    {
        var step = ChargeLevelStep(Math.Max(dataMax - dataMin, 1));
        // Example: data 12..87 has span 75, quarter 18.75, step 20; min 0, max 100 after the
        // clamp.
        var min = Math.Max(0, Math.Floor(dataMin / step) * step);
        var max = Math.Min(MaxChargeLevel, Math.Ceiling(dataMax / step) * step);
        // A single level at 100 gives min = max = 100, so the range grows downward to stay within
        // 0..100.
        if (max <= min)
        {
            if (min + step <= MaxChargeLevel) max = min + step;
            else min = max - step;
        }

        return new ChargingProfileAxis(min, max, step);
    }

    // Axis spanning exactly the visible viewport, with a step chosen for the visible span.
    public static ChargingProfileAxis ViewportAxis(double viewMin, double viewMax, bool chargePercent = true)
        => new(viewMin, viewMax, chargePercent
            ? ChargeLevelStep(viewMax - viewMin)
            : IndexAxis(viewMin, viewMax).Step);

    // Y range plus a fractional pad (never negative where floorAtZero), with the step sized so the padded
    // span holds ValueLabelCount labels.
    public static ChargingProfileAxis ValueAxis(double dataMin, double dataMax, bool floorAtZero)
    {
        if (!double.IsFinite(dataMin) || !double.IsFinite(dataMax))
        {
            return new ChargingProfileAxis(0, 1, ValuePaddingFraction);
        }

        if (dataMax < dataMin)
        {
            (dataMin, dataMax) = (dataMax, dataMin);
        }

        var span = dataMax - dataMin;
        // A flat series has no span, so the pad becomes 10% of its value, at least 0.5. Example:
        // all values 4 give 3.6..4.4.
        var pad = span > 0 ? span * ValuePaddingFraction : Math.Max(Math.Abs(dataMax) * ValuePaddingFraction, 0.5);
        var min = dataMin - pad;
        var max = dataMax + pad;
        if (floorAtZero && min < 0)
        {
            min = 0;
        }

        if (max <= min)
        {
            max = min + 1;
        }

        // Ten labels over the padded range means nine intervals.
        return new ChargingProfileAxis(min, max, (max - min) / (ValueLabelCount - 1));
    }

    // Finest fixed charge-level step whose resulting span holds at most 5 labels (span/step ≤ 4).
    public static double ChargeLevelStep(double span)
    {
        var quarter = span / 4.0;
        foreach (var step in ChargeLevelSteps)
        {
            if (step >= quarter)
            {
                return step;
            }
        }

        // Spans above 200 fall through to the coarsest step, so more than 5 labels can result.
        return ChargeLevelSteps[^1];
    }

    // Tick values across an axis at its step. Computed from an integer count + index multiply so the
    // ticks are exact and never accumulate floating-point drift.
    public static IReadOnlyList<double> TickValues(ChargingProfileAxis axis)
    {
        // The negated comparisons also catch NaN steps and bounds.
        if (!(axis.Step > 0) || !(axis.Max >= axis.Min))
        {
            return new[] { axis.Min };
        }

        // Rounding the count absorbs floating-point error in span/step; each tick is computed from
        // its index, so errors do not add up.
        var count = (int)Math.Round((axis.Max - axis.Min) / axis.Step);
        var ticks = new List<double>(count + 1);
        for (var i = 0; i <= count; i++)
        {
            // Rounding to 10 places removes residue such as 0.30000000000000004 before labelling.
            ticks.Add(Math.Round(axis.Min + (i * axis.Step), ValueLabelCount));
        }

        return ticks;
    }

    // Gridline positions: every multiple of the step within the axis range, independent of the axis floor.
    public static IReadOnlyList<double> GridTicks(ChargingProfileAxis axis)
    {
        if (!(axis.Step > 0) || !(axis.Max >= axis.Min))
        {
            return new[] { axis.Min };
        }

        var ticks = new List<double>();
        // The 1e-9 tolerances keep a bound that sits on a step multiple from being lost to
        // floating-point error at either end.
        for (var value = Math.Ceiling((axis.Min / axis.Step) - 1e-9) * axis.Step; value <= axis.Max + (axis.Step * 1e-9); value += axis.Step)
        {
            ticks.Add(Math.Round(value, ValueLabelCount));
        }

        return ticks;
    }

    // Normalises an axis value to 0..1 (0 = axis Min, 1 = axis Max) for mapping onto the dimension.
    public static double Normalise(double value, ChargingProfileAxis axis)
    {
        var span = axis.Max - axis.Min;
        // A zero or inverted span maps everything to 0 rather than dividing by zero.
        return span > 0 ? (value - axis.Min) / span : 0;
    }

    // Tick label: whole number when the step is >= 1, otherwise enough decimal places to express it.
    public static string FormatTick(double value, double step)
    {
        // Fixed per-step precision (>= 1 -> 0dp, >= 0.1 -> 1dp, else 2dp), so every tick on an axis
        // reads with the same precision.
        var decimals = step >= 1 ? 0 : step >= 0.1 ? 1 : 2;
        // Invariant culture gives the same decimal separator whatever the user's locale.
        return value.ToString("F" + decimals, CultureInfo.InvariantCulture);
    }

    // Accessibility summary for the rendered chart.
    public static string Summary(ChargingProfileSeries series, IReadOnlyList<ChargingProfilePoint>? points)
    {
        if (!HasChartableData(points))
        {
            return EmptyText;
        }

        // points are sorted ascending, so the first and last give the charted range; the null
        // check in HasChartableData covers the !.
        return $"{Title(series)}, {AxisLabel(series)}, from {points![0].ChargeLevel}% to {points[^1].ChargeLevel}% charge, {points.Count} points.";
    }

    private static double? Finite(double? value) => value is double d && double.IsFinite(d) ? value : null;
}
