using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ZenbeTro.Settings;

/// <summary>
/// Clamp limits for the allowed charge drop setting.
/// </summary>
public static class AllowedChargeDropPolicy
{
    /// <summary>Editor-mutation ceiling.</summary>
    public const int Ceiling = 50;

    /// <summary>Limit margin kept by MaximumFor: Math.Min(ceiling, Math.Max(limit - 10, 0)).</summary>
    public const int LimitMargin = 10;

    /// <summary>Live-control limit margin: the control maximum is limit - 1.</summary>
    public const int ControlLimitMargin = 1;

    /// <summary>Maximum when the charge limit is unknown.</summary>
    public const int FallbackMaximum = 20;

    /// <summary>Lower bound of the live-control range (1..limit-1).</summary>
    public const int ControlFloor = 1;

    /// <summary>Reset default: Math.Min(3, editing maximum).</summary>
    public const int ResetDefault = 3;

    /// <summary>
    /// Maximum allowed charge-drop editor value for a charge limit. Unknown limit (null) is
    /// the FallbackMaximum. Known limit is Math.Min(Ceiling, Math.Max(limit - LimitMargin, 0)).
    /// </summary>
    public static int MaximumFor(int? limit)
    {
        if (limit == null)
        {
            return FallbackMaximum;
        }

        // Example: a limit of 85 gives min(75, 50) = 50, a limit of 40 gives 30, and a limit of 5
        // gives 0.
        return Math.Min(Math.Max(limit.Value - LimitMargin, 0), Ceiling);
    }

    /// <summary>
    /// Live control maximum for a charge limit: limit - 1, clamped 1..50.
    /// Unknown limit (null) is the FallbackMaximum.
    /// </summary>
    public static int ControlMaximumFor(int? limit)
    {
        if (limit == null)
        {
            return FallbackMaximum;
        }

        // Example: a limit of 85 gives min(84, 50) = 50, a limit of 20 gives 19, and a limit of 0
        // or 1 gives the floor of 1.
        return Math.Min(Math.Max(limit.Value - ControlLimitMargin, ControlFloor), Ceiling);
    }

    /// <summary>
    /// Value displayed for a stored value: Math.Min(stored, maximum).
    /// </summary>
    public static int Display(int stored, int maximum)
    {
        return Math.Min(stored, maximum);
    }

    /// <summary>
    /// Deterministic round-to-nearest (AwayFromZero) of value clamped 0..maximum.
    /// </summary>
    public static int Snap(double value, int maximum)
    {
        // Clamping happens before rounding, so 2.5 becomes 3, -4 becomes 0 and 99 with a maximum
        // of 50 becomes 50.
        return (int)Math.Round(Math.Min(Math.Max(0d, value), maximum), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Editing maximum used when reading a control: Math.Max(1, maximum).
    /// </summary>
    public static int EditingMaximum(int maximum)
    {
        // The result is never below 1, so a maximum of 0 from MaximumFor still leaves a usable
        // range.
        return Math.Max(1, maximum);
    }

    /// <summary>
    /// Steps the value by one: down stops at the control floor, up stops at the maximum.
    /// </summary>
    public static int Step(int current, int delta, int maximum)
    {
        if (delta < 0)
        {
            // Values already at or below the floor, including 0 or negatives, come back unchanged
            // and are not raised.
            if (current <= ControlFloor)
            {
                return current;
            }
            return Math.Max(ControlFloor, current - 1);
        }
        else if (current >= maximum)
        {
            return current;
        }
        else
        {
            return Math.Min(maximum, current + 1);
        }
    }

    /// <summary>
    /// Reset default: Math.Min(3, editing maximum).
    /// </summary>
    public static int ResetTarget(int maximum)
    {
        // Example: a maximum of 50 gives 3, a maximum of 2 gives 2, and a maximum of 0 gives 1.
        return Math.Min(ResetDefault, EditingMaximum(maximum));
    }

    /// <summary>
    /// Clamps a queued edit to the editing maximum: Math.Min(queued, editingMaximum).
    /// </summary>
    public static int ClampQueuedEdit(int queued, int editingMaximum)
    {
        return Math.Min(queued, editingMaximum);
    }
}

public class ApplicationSettings
{
    public int ChargingLimit { get; set; } = 85;
    public bool PreventSleepOnLidClosed { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool HideOnStart { get; set; }
    public bool DontShowAdvertisingSection { get; set; }
    public ulong BluetoothAddress { get; set; }
    public string Pin { get; set; } = "";
    public bool ShowLaunchScreen { get; set; } = true;
    public Dictionary<string, string> LastManagedFleetDeviceInfo { get; set; } = new Dictionary<string, string>();
    public List<string> KnownDevices { get; set; } = new List<string>();
    public DeviceProfileSettings DeviceProfile { get; set; } = new DeviceProfileSettings();
    public int ChargeTimePerPercent { get; set; } = 60;
    public int DischargeTimePerPercent { get; set; } = 120;
    public int MaxChargeLevel { get; set; } = 100;
    public int MinChargeLevel { get; set; } = 20;
    public int AllowedChargeDrop { get; set; } = 3;
    public bool EnableAutoRecharge { get; set; } = true;
    public int ScanTimeoutSeconds { get; set; } = Constants.DefaultScanTime;
    public bool EnablePowerRampUp { get; set; } = true;
    public bool StealthMode { get; set; }
    public bool BufferedDischargeWhilePaused { get; set; }
    public ulong LastManagedDeviceAddress { get; set; }
    public bool? OfflineDisableDeviceCheck { get; set; }
    public int? OfflineAllowedChargeDrop { get; set; }
    public int? OfflineChargeLimit { get; set; }
    public FreshScheduleDraft? OfflineSchedule { get; set; }
    /// <summary>
    /// There is no initializer, so this is null until it is assigned or deserialized.
    /// </summary>
    public Dictionary<ulong, DateTimeOffset?> KnownDeviceHistory { get; set; }

    public bool FileLoggingEnabled { get; set; } = true;
    public bool EnableScheduler { get; set; }
    /// <summary>
    /// The seven inner lists are created up front so each weekday index can be used without a null
    /// check.
    /// </summary>
    public List<List<ScheduleEntry>> WeekSchedule { get; set; } = InitializeWeekSchedule();
    
    public bool HalfPowerModeOnly { get; set; }
    public bool HalfPowerPerDeviceMigrated { get; set; }

    public int SchedulerAdaptiveOffsetSeconds { get; set; }
    public HardwareModeSettings HardwareMode { get; set; } = new();
    public UpdateSettings Updates { get; set; } = new();
    [JsonProperty]
    public int SettingsVersion { get; set; } = 1;

    private static List<List<ScheduleEntry>> InitializeWeekSchedule()
    {
        var weekSchedule = new List<List<ScheduleEntry>>();
        for (int i = 0; i < 7; i++)
        {
            weekSchedule.Add(new List<ScheduleEntry>());
        }
        return weekSchedule;
    }
}

public class DeviceProfileSettings
{
    public string Name { get; set; } = "This device";
    public List<ChargeDataPoint> Data { get; set; } = new();

    public DeviceProfileSettings()
    {
        // Creates 100 empty points, one per charge percentage index; deserializing into an
        // existing list with Newtonsoft's default settings adds to these points instead of
        // replacing them.
        for (int i = 0; i < 100; i++)
        {
            Data.Add(new ChargeDataPoint());
        }
    }
}

public class ChargeDataPoint
{
    public long Duration { get; set; }
    public double Volts { get; set; }
    public double Amps { get; set; }
    public double WattHours { get; set; }
    public double Watts { get; set; }
    public double Temperature { get; set; }
}
