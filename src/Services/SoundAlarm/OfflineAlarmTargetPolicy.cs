/*
 * Holds the sound alarm's target as an immutable state of controlled device address, that device's
 * target and a legacy target, and each method returns a new state instead of mutating one. A
 * device counts as controlled only when its address is nonzero and its target lies within 50–100;
 * otherwise the legacy target applies. Observing a connected device adopts its live limit, while a
 * manual change overwrites the controlled pair directly.
 */
using System;

namespace ZenbeTro.Services.SoundAlarm;

/// <summary>Controlled device address and target, plus the legacy target.</summary>
public readonly record struct OfflineAlarmTargetState(
    ulong ControlledAddress,
    int ControlledTarget,
    int LegacyTarget);

/// <summary>
/// Pure rules for the sound alarm target: which device is controlled and
/// which target applies.
/// </summary>
public static class OfflineAlarmTargetPolicy
{
    public const int MinTarget = 50;
    public const int MaxTarget = 100;
    public const int TargetStep = 5;
    public const int DefaultTarget = 90;

    public static bool IsDeviceTarget(int value)
        => value >= MinTarget && value <= MaxTarget;

    /// <summary>Round to the nearest step and clamp to the selectable range.</summary>
    public static int SnapTarget(double value)
    {
        if (double.IsNaN(value)) return DefaultTarget;
        // Rounds to the nearest multiple of 5 with midpoint-to-even rounding, e.g. 88 → 17.6 → 18
        // → 90, while 82.5 → 16.5 → 16 → 80.
        double snapped = Math.Round(value / TargetStep) * TargetStep;
        // Clamps out-of-range input, e.g. 120 becomes 100 and 30 becomes 50.
        return (int)Math.Min(MaxTarget, Math.Max(MinTarget, snapped));
    }

    public static bool HasControlledDevice(OfflineAlarmTargetState state)
        => state.ControlledAddress != 0 && IsDeviceTarget(state.ControlledTarget);

    public static int Effective(OfflineAlarmTargetState state)
        => HasControlledDevice(state) ? state.ControlledTarget : state.LegacyTarget;

    public static OfflineAlarmTargetState Normalize(OfflineAlarmTargetState state)
    {
        int legacy = SnapTarget(state.LegacyTarget);
        // Drops a zero address or out-of-range controlled target entirely, leaving (0, 0, legacy).
        if (!HasControlledDevice(state)) return new OfflineAlarmTargetState(0, 0, legacy);
        return state with { LegacyTarget = legacy };
    }

    public static OfflineAlarmTargetState ObserveConnectedDevice(
        OfflineAlarmTargetState state,
        ulong address,
        int? liveLimit)
    {
        if (address == 0 || liveLimit is not int limit || !IsDeviceTarget(limit)) return state;
        // An already controlled device keeps its stored target, so a later manual or offline
        // change is not replaced by the live limit.
        if (address == state.ControlledAddress && IsDeviceTarget(state.ControlledTarget)) return state;
        return state with { ControlledAddress = address, ControlledTarget = limit };
    }

    public static OfflineAlarmTargetState RecordManualChange(
        OfflineAlarmTargetState state,
        ulong address,
        int target)
    {
        if (address == 0 || !IsDeviceTarget(target)) return state;
        return state with { ControlledAddress = address, ControlledTarget = target };
    }

    public static OfflineAlarmTargetState SetOfflineTarget(OfflineAlarmTargetState state, double value)
    {
        int target = SnapTarget(value);
        // Writes to whichever target Effective currently reads.
        if (!HasControlledDevice(state)) return state with { LegacyTarget = target };
        return state with { ControlledTarget = target };
    }
}
