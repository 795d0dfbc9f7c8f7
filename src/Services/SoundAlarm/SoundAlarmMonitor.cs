using System;
using System.Timers;
using System.Windows;
using ZenbeTro.Helpers;

namespace ZenbeTro.Services.SoundAlarm;

/// <summary>
/// Sound alarm: plays a short beep once per charging cycle when the battery
/// reaches its charge target while charging without a connected device.
///
/// Observation only — it never writes to the device. The tile is hidden while
/// the BLE control engine is running.
///
/// Only the battery percentage is polled. While BLE is connected the alarm
/// stays silent, and a reconnect grace period follows.
/// </summary>
public static class SoundAlarmMonitor
{
    private const int PollMilliseconds = 3000;
    private static readonly TimeSpan ReconnectGrace = TimeSpan.FromSeconds(30);
    private static readonly object Gate = new();

    private static System.Timers.Timer? _timer;
    private static Action<string, string>? _toast;
    private static DateTime _reconnectGraceUntilUtc = DateTime.MinValue;
    private static bool _cycleLatched;

    public static void Start(Action<string, string>? toast = null)
    {
        lock (Gate)
        {
            if (_timer != null) return;
            _toast = toast;
            // The grace starts at launch so a BLE link that connects shortly after start-up does
            // not leave a window for a false beep.
            _reconnectGraceUntilUtc = DateTime.UtcNow + ReconnectGrace;
            // System.Timers raises Elapsed on pool threads and can overlap slow polls, hence the
            // Gate around shared state.
            _timer = new System.Timers.Timer(PollMilliseconds) { AutoReset = true };
            _timer.Elapsed += (_, _) => Poll();
            _timer.Start();
        }
    }

    /// <summary>True while the BLE control engine is connected — normal
    /// Sysanix control, which alarm logic defers to.</summary>
    public static bool BleLinkSuppressesSound => App.BluetoothEngine?.IsConnected == true;

    /// <summary>True while the BLE control engine owns the dashboard.</summary>
    public static bool ControlEngineOwnsDashboard => App.ControlEngine?.IsRunning == true;

    public static SoundAlarmTile CurrentTile()
    {
        var battery = BatteryEngine.ReadSnapshot();
        return SoundAlarmTilePolicy.Evaluate(
            SoundAlarmSettings.Current.Enabled,
            ControlEngineOwnsDashboard,
            battery.IsCharging,
            battery.IsValid ? battery.Percent : uint.MaxValue,
            SoundAlarmSettings.Current.EffectiveTargetPercent);
    }

    private static void Poll()
    {
        try
        {
            // Runs before the Enabled check so the controlled device is tracked even while the
            // alarm is off.
            ObserveConnectedDevice();

            var settings = SoundAlarmSettings.Current;
            if (!settings.Enabled) return;

            var battery = BatteryEngine.ReadSnapshot();
            int target = settings.EffectiveTargetPercent;
            bool bleUp = BleLinkSuppressesSound;
            uint level = battery.Percent;

            bool alert;
            lock (Gate)
            {
                // Latch and grace are read and written under one lock so overlapping polls cannot
                // both decide to alert.
                var step = SoundAlarmTilePolicy.PollStep(
                    battery.IsValid,
                    level,
                    battery.IsCharging,
                    target,
                    bleUp,
                    DateTime.UtcNow < _reconnectGraceUntilUtc,
                    _cycleLatched);
                _cycleLatched = step.CycleLatched;
                if (step.RestartGrace) _reconnectGraceUntilUtc = DateTime.UtcNow + ReconnectGrace;
                alert = step.Due;
            }

            // The beep and toast run outside the lock so a slow sound or UI call never blocks
            // other polls.
            if (alert) Alert(level, target);
        }
        catch (Exception ex)
        {
            // Every failure is swallowed and logged; an exception escaping a timer callback would
            // otherwise be lost or end the process.
            LoggingHelper.Log("Sound alarm: check failed: " + ex.Message, "SoundAlarmMonitor");
        }
    }

    /// <summary>
    /// Record only a BLE address that already has our trusted settings. Never
    /// create a device file from an unknown address.
    /// </summary>
    private static void ObserveConnectedDevice()
    {
        if (!BleLinkSuppressesSound) return;
        ulong address = App.GetCurrentDeviceAddressAsULong();
        // A device already recorded as controlled is skipped, so its stored target is not
        // rewritten on each poll.
        if (address == 0 || SoundAlarmSettings.Current.IsLastAssociatedDevice(address)) return;
        SoundAlarmSettings.Current.ObserveConnectedDevice(address, LiveChargeLimit(address));
    }

    private static int? LiveChargeLimit(ulong address)
    {
        var live = VariablesSingleton.Instance.settings;
        // Prefers the in-memory settings for the connected device, and only reads a settings file
        // that already exists.
        if (live?.DeviceAddress == address) return live.ChargeLimit;
        var manager = App.SettingsManager;
        if (manager == null || !manager.SettingsFileExists(address)) return null;
        return manager.FindSettingsByDeviceAddress(address)?.ChargeLimit;
    }

    private static void Alert(uint level, int target)
    {
        // Log only values — never a device address or serial.
        LoggingHelper.Log($"Sound alarm: {level}% reached target {target}% while charging without a Sysanix", "SoundAlarmMonitor");
        try
        {
            // Sound failure is logged but does not stop the toast.
            System.Media.SystemSounds.Exclamation.Play();
        }
        catch (Exception ex)
        {
            LoggingHelper.Log("Sound alarm: could not play sound: " + ex.Message, "SoundAlarmMonitor");
        }
        _toast?.Invoke(
            "Target reached",
            $"Battery is at {level}%. Unplug the charger to protect battery health.");
    }
}
