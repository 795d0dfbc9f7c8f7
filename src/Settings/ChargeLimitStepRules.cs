using System;

namespace ZenbeTro.Settings
{
    // The decisions behind the charge limit field: how a raw percent snaps onto the device's
    // step grid, whether a step may run, and how a burst of steps folds into one edit.
    public static class ChargeLimitStepRules
    {
        /// <summary>
        /// Precedence comes from Decide: an open drag refuses even when a debounced edit is
        /// pending.
        /// </summary>
        public enum StepAction
        {
            Step,          // no drag: step immediately
            FlushThenStep, // a debounced edit is pending: flush it, then step
            Refuse         // a drag is open: stepping would write under the thumb
        }

        /// <summary>
        /// Values at or beyond a bound return that bound without rounding. For example, 82.5 with
        /// step 5 snaps to 85 because 16.5 rounds away to 17, and 93 with step 5 between 50 and 90
        /// returns 90 directly. Step must be nonzero.
        /// </summary>
        public static int Snap(double value, int step, int minimum, int maximum)
        {
            if (value <= minimum) return minimum;
            if (value >= maximum) return maximum;
            // Round half away from zero, then pin to the device's own bounds.
            int snapped = (int)(Math.Round(value / step, MidpointRounding.AwayFromZero) * step);
            return Math.Clamp(snapped, minimum, maximum);
        }

        public static StepAction Decide(bool pointerDragOpen, bool pendingDebouncedEdit)
            => pointerDragOpen
                ? StepAction.Refuse
                : (pendingDebouncedEdit ? StepAction.FlushThenStep : StepAction.Step);

        // A burst of notches folds into one edit: it keeps the burst's first original and its latest target.
        public static (int original, int target) MergeBurst((int original, int target)? burst,
                                                            int previous, int target)
            => burst is { } merged ? (merged.original, target) : (previous, target);
    }
}
