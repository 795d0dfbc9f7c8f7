using System;
using System.Collections.Generic;

namespace ZenbeTro.Engines.Passthrough;

internal readonly record struct HalfPowerChange(
    bool Changed, bool Enabled, int PowerDeliveryMode,
    int? RestoreMode, IReadOnlyList<string> Commands);

internal readonly record struct HalfPowerCandidate(
    ulong Address, string ServiceUuid, bool AlreadyEnabled);

internal readonly record struct HalfPowerMigrationPlan(
    IReadOnlyList<ulong> Addresses, bool ClearLegacyFlag, bool MarkDone);

/// <summary>
/// Pure per-device Half-Power policy: decides the model update and the
/// device commands for enabling, disabling and migrating Half-Power.
/// </summary>
internal static class PerDeviceHalfPower
{
    internal const string Half0 = "AT+HALF0";
    internal const string Half1 = "AT+HALF1";
    internal const string Pdmo1 = "AT+PDMO1";
    internal const string Pdmo2 = "AT+PDMO2";

    internal static bool IsEligible(DeviceSettingsStructure? settings) =>
        settings is not null && LaptopGate.IsLaptopServiceText(settings.StringServiceUUID);

    internal static bool IsEnabled(DeviceSettingsStructure? settings) =>
        IsEligible(settings) && settings!.HalfPowerModeOnly;

    // Enable records the mode to restore unless the current mode is already
    // Half-Power (3). Commands are sent only when not paused and PD capable.
    internal static HalfPowerChange EnableTransition(
        int mode,
        int? restoreMode,
        bool pdCapable,
        bool paused)
    {
        // When already at mode 3, the existing restore target is kept, so enabling twice cannot
        // overwrite it with 3 and lose the original mode.
        int? nextRestore = mode == (int)PowerMode.HalfPD ? restoreMode : mode;
        IReadOnlyList<string> commands = Array.Empty<string>();
        if (!paused && pdCapable)
            commands = new[] { Pdmo2, Half1 };
        // The model always changes, even while paused or without PD, so only the device commands
        // are deferred.
        return new HalfPowerChange(true, true, mode, nextRestore, commands);
    }

    // Disable restores the mode recorded before Half-Power. Commands are sent
    // only when not paused and the conversion is active; a buffered discharge
    // skips the PDMO1 step.
    internal static HalfPowerChange DisableTransition(
        int mode,
        int? restoreMode,
        bool paused,
        bool halfActive,
        bool bufferedDischarge = false)
    {
        // A restore value is applied only from mode 3; in any other mode the current mode is kept,
        // and the restore slot is always cleared.
        int resumed = mode == (int)PowerMode.HalfPD && restoreMode.HasValue
            ? restoreMode.Value
            : mode;
        IReadOnlyList<string> commands = Array.Empty<string>();
        if (!paused && halfActive)
        {
            // Only modes 1 and 2 produce commands; any other resumed mode yields an empty batch
            // even while Half-Power is active.
            if (resumed == (int)PowerMode.Basic)
                commands = bufferedDischarge ? new[] { Half0 } : new[] { Half0, Pdmo1 };
            else if (resumed == (int)PowerMode.FullPD)
                commands = new[] { Half0 };
        }
        return new HalfPowerChange(true, false, resumed, null, commands);
    }

    /// <summary>
    /// Applies the Half-Power setting to an eligible device and returns the
    /// change with the commands to send. Returns an unchanged result for
    /// ineligible devices or when the setting already matches.
    /// </summary>
    internal static HalfPowerChange Apply(
        DeviceSettingsStructure? settings,
        bool enabled,
        bool paused,
        bool halfActive,
        bool canAttemptPd = false)
    {
        // Returns the current stored values with Changed false, so callers can tell a no-op from a
        // change that merely has no commands.
        if (settings is null || !IsEligible(settings) || settings.HalfPowerModeOnly == enabled)
        {
            return new HalfPowerChange(
                false,
                settings?.HalfPowerModeOnly ?? false,
                settings?.PowerDeliveryMode ?? 0,
                settings?.PowerModeBeforeHalfPower,
                Array.Empty<string>());
        }

        HalfPowerChange change = enabled
            ? EnableTransition(
                settings.PowerDeliveryMode,
                settings.PowerModeBeforeHalfPower,
                settings.HasPowerDeliveryCapability || canAttemptPd,
                paused)
            : DisableTransition(
                settings.PowerDeliveryMode,
                settings.PowerModeBeforeHalfPower,
                paused,
                halfActive,
                settings.BufferedDischargeWhilePaused);
        // Settings are written only after the transition is computed, because the transition reads
        // the old mode and restore values.
        settings.HalfPowerModeOnly = enabled;
        settings.PowerDeliveryMode = change.PowerDeliveryMode;
        settings.PowerModeBeforeHalfPower = change.RestoreMode;
        return change;
    }

    internal static HalfPowerMigrationPlan PlanLegacyMigration(
        bool legacyGlobalFlag,
        bool alreadyMigrated,
        IEnumerable<HalfPowerCandidate> devices)
    {
        // Once migrated, nothing is cleared or marked, so a second run is a no-op.
        if (alreadyMigrated)
            return new HalfPowerMigrationPlan(Array.Empty<ulong>(), false, false);
        if (!legacyGlobalFlag)
            return new HalfPowerMigrationPlan(Array.Empty<ulong>(), false, true);

        var activations = new List<ulong>();
        bool sawLaptop = false;
        foreach (HalfPowerCandidate device in devices)
        {
            if (!LaptopGate.IsLaptopServiceText(device.ServiceUuid))
                continue;
            sawLaptop = true;
            // Devices that already have Half-Power enabled need no activation.
            if (!device.AlreadyEnabled)
                activations.Add(device.Address);
        }
        // No identified laptop: leave the flag and marker untouched so a
        // later launch can migrate.
        if (!sawLaptop)
            return new HalfPowerMigrationPlan(Array.Empty<ulong>(), false, false);

        // Already-enabled laptops count toward sawLaptop but are not re-activated, so the list can
        // be empty while the flag is still cleared.
        return new HalfPowerMigrationPlan(activations, true, true);
    }
}
