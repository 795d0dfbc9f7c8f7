/*
 * Snaps slider values to a grid of ticks counted from the minimum and keeps them within range.
 * Step moves one tick from the snapped value, and CanStep reports whether that move changes
 * anything.
 */
using System;

namespace ZenbeTro.Settings;

public static class SchedulerSliderPolicy
{
    public static double Quantize(double value, double minimum, double maximum, double tick)
    {
        var clamped = Math.Min(Math.Max(value, minimum), maximum);
        if (tick <= 0) return clamped;
        // Rounds to the nearest tick, with halves going up: minimum 0, tick 5 and value 7.5 give 2
        // steps, so 10.
        var steps = Math.Round((clamped - minimum) / tick, MidpointRounding.AwayFromZero);
        // Clamped again because rounding can pass an off-grid maximum: maximum 13 and tick 5 round
        // 2.6 steps up to 15, which becomes 13.
        return Math.Min(Math.Max(minimum + steps * tick, minimum), maximum);
    }

    public static double Step(double current, int direction, double minimum, double maximum, double tick)
    {
        var value = Quantize(current, minimum, maximum, tick);
        return tick <= 0 || direction == 0
            ? value
            : Math.Min(Math.Max(value + Math.Sign(direction) * tick, minimum), maximum);
    }

    public static bool CanStep(double current, int direction, double minimum, double maximum, double tick) =>
        Step(current, direction, minimum, maximum, tick) != Quantize(current, minimum, maximum, tick);
}
