/*
 * Captures the exact control engine, Bluetooth link, settings object, scheduler and live
 * local-profile target of a connected device, then rechecks that identity before each step of a
 * manual charge-limit change. Capture runs first, and its result is later passed to IsCurrent,
 * ResumeFromHardwareMode or Commit, which compare it with the current App and VariablesSingleton
 * instances. Commit saves the new limit, rechecks, then clears the fleet stop, records the change
 * for sound alarms, hands the limit to the control manager and may leave hardware limiter mode.
 */
namespace ZenbeTro.Pages;

using System;
using ZenbeTro.Common;
using ZenbeTro.Dialogs;
using ZenbeTro.Services.Firmware;
using ZenbeTro.Settings;

/// <summary>Exact local-profile/runtime identity captured for one settings-page limit attempt.</summary>
internal readonly record struct ConnectedLimitCapture(
    ControlEngine Engine,
    BluetoothEngine Bluetooth,
    LocalProfileTarget Target,
    DeviceSettingsStructure Settings,
    SchedulerEngine Scheduler);

internal static class ConnectedChargeLimitCommit
{
    /// <summary>Capture only a verified connected target. Missing engine/profile/target metadata
    /// yields no capture.</summary>
    internal static ConnectedLimitCapture? Capture()
    {
        var engine = App.ControlEngine;
        var bluetooth = App.BluetoothEngine;
        var settings = VariablesSingleton.Instance.settings;
        // A stopped engine, a missing or disconnected link, or absent settings all mean no
        // capture.
        if (engine?.IsRunning != true || bluetooth?.IsConnected != true || settings == null) return null;
        var target = OfflineLocalProfileAccess.ReadLocalProfile(App.SettingsManager, App.JsonSettingsManager).Target;
        // The profile target must be live, with a nonzero address equal to the settings' device
        // address; a target address of 5 with a settings address of 7 yields null.
        if (target.Source != LocalProfileSource.Live || target.Address == 0 || settings.DeviceAddress != target.Address)
            return null;
        return new ConnectedLimitCapture(engine, bluetooth, target, settings, App.SchedulerEngine);
    }

    /// <summary>
    /// The reference checks fail if any singleton was replaced since capture. The generation check
    /// fails after a reconnect, even to the same address, and the profile target is reread so any
    /// change to it also fails.
    /// </summary>
    private static bool SameIdentity(ConnectedLimitCapture captured) =>
        ReferenceEquals(captured.Engine, App.ControlEngine)
        && ReferenceEquals(captured.Bluetooth, App.BluetoothEngine)
        && ReferenceEquals(captured.Settings, VariablesSingleton.Instance.settings)
        && ReferenceEquals(captured.Scheduler, App.SchedulerEngine)
        && captured.Engine.IsRunning
        && captured.Bluetooth.IsConnected
        && !captured.Bluetooth.Disconnecting
        && captured.Bluetooth.currentDeviceAddress == captured.Target.Address
        && captured.Bluetooth.ConnectionGeneration == captured.Target.LinkGeneration
        && captured.Settings.DeviceAddress == captured.Target.Address
        && OfflineLocalProfileAccess.ReadLocalProfile(
            App.SettingsManager, App.JsonSettingsManager).Target == captured.Target;

    internal static bool IsCurrent(ConnectedLimitCapture captured, bool requireManualSwitchOff = false)
    {
        // A firmware update in progress through either path blocks commits and hardware-mode
        // exits.
        if (!SameIdentity(captured) || FirmwareUpdateGate.IsUpdating || FirmwareUpdateWindow.UpdateRunning)
            return false;
        return !requireManualSwitchOff || !captured.Engine.ManualSwitchState().ModeEnabled;
    }

    internal static void ResumeFromHardwareMode(ConnectedLimitCapture captured)
    {
        // The exit task is started without being awaited, so its result never reaches the caller.
        if (captured.Engine.HardwareLimiterActiveReport == true && IsCurrent(captured, requireManualSwitchOff: true))
            _ = captured.Engine.ExitHardwareLimiterForExplicitLimitAsync("manualChargeLimit");
    }

    /// <summary>Commits a manual limit, checking the captured target and firmware-write identity
    /// immediately before every side effect.</summary>
    internal static bool Commit(ConnectedLimitCapture captured, int previous, int target,
        IControlManager control, bool requireManualSwitchOff = false)
        => Commit(captured, previous, target, control, out _, requireManualSwitchOff);

    internal static bool Commit(ConnectedLimitCapture captured, int previous, int target,
        IControlManager control, out bool persisted, bool requireManualSwitchOff = false)
    {
        persisted = false;
        // Previous must equal the stored limit, so a change made elsewhere since the page read it
        // (stored 85, previous 80) rejects the commit.
        if (control == null || target is < 0 or > 100 || !IsCurrent(captured, requireManualSwitchOff)
            || captured.Settings.ChargeLimit != previous)
            return false;
        // An unchanged limit saves nothing and returns false, but still lets the device leave
        // hardware limiter mode.
        if (previous == target)
        {
            ResumeFromHardwareMode(captured);
            return false;
        }

        // Persist before firmware mutation and revalidate immediately after the disk write so a
        // disconnect, firmware start, or generation change cannot leave a mismatched pair behind.
        captured.Settings.ChargeLimit = target;
        bool saved;
        try { saved = App.SettingsManager.TrySaveSettings(captured.Settings); } catch (Exception) { saved = false; }
        if (!saved)
        {
            // The rollback happens only if the same settings object still holds target and the
            // identity still matches, so a newer value or a replaced object is not overwritten.
            if (ReferenceEquals(captured.Settings, VariablesSingleton.Instance.settings)
                && captured.Settings.ChargeLimit == target && SameIdentity(captured))
                captured.Settings.ChargeLimit = previous;
            return false;
        }
        // If the identity changed after a successful save, the method returns false and persisted
        // stays false, although the new limit was already written.
        if (!IsCurrent(captured, requireManualSwitchOff))
            return false;

        persisted = true;
        ZenbeTro.Services.Fleet.FleetController.ClearStopForDevice(captured.Target.Address);
        ZenbeTro.Services.SoundAlarm.SoundAlarmSettings.Current.RecordManualChange(
            captured.Target.Address, target);
        var outcome = control.CommitManualChargeLimit(previous, target);
        ResumeFromHardwareMode(captured);
        // Every outcome but a state mismatch counts as success because the limit is already saved.
        return outcome.Outcome is not SchedulerEngine.ManualLimitCommitOutcome.StateMismatch;
    }
}
