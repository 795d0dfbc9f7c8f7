/*
 * Decides whether a schedule slot's base limit applies at a given moment and battery percent, and
 * whether charging is currently being held at that base.
 */
using System;

namespace ZenbeTro.Engines;

/// <summary>One internally chronological status slot with its relation to the base.</summary>
readonly record struct ChargingStatusOccurrence(DateTime At, int TopUp, int? Base)
{
    internal int? EnforcedBase(DateTime now, uint percent,
        int baseWindowSeconds, int estimationBuffer)
    {
        if (Base is not int baseLimit || percent > TopUp
            || !DesktopChargingPolicy.InBaseWindow(now, At, baseWindowSeconds))
            return null;
        // If the battery sits exactly at the top-up value and the slot is no further away than the
        // zero-offset top-up lead time, the base is released and null is returned.
        return percent == TopUp
            && (At - now).TotalSeconds
                <= DesktopChargingPolicy.TopUpLeadSeconds(0, estimationBuffer)
            ? null : baseLimit;
    }

    internal bool IsMaintainingBase(DateTime now, uint percent, bool skipped,
        bool topUpActive, int baseWindowSeconds, int estimationBuffer)
        => !skipped && !topUpActive
            && EnforcedBase(now, percent, baseWindowSeconds, estimationBuffer)
                is int limit && percent >= limit;
}
