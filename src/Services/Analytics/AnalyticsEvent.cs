/*
 * Holds the string names of analytics events, grouped by area: discovery and connection, charging,
 * schedules, reconnection, the power ramp, supply faults, the app's lifecycle, and connection
 * failures. Each value is its member name in lower snake case, and every value is distinct from
 * the rest.
 */
namespace ZenbeTro.Services.Analytics;

/// <summary>
/// Analytics event names, kept in one place so a typo cannot split one event into two series.
/// </summary>
public static class AnalyticsEvent
{
    // Device discovery and connection.
    public const string DeviceScanStarted = "device_scan_started";
    public const string DeviceScanCompleted = "device_scan_completed";
    public const string DeviceFound = "device_found";
    public const string DeviceConnectionStarted = "device_connection_started";
    public const string DeviceConnected = "device_connected";
    /// <summary>
    /// The failures near the end of the class (lost link, timeout, exhausted reconnects,
    /// communication errors) are separate strings from this one, so each reports as its own event.
    /// </summary>
    public const string DeviceConnectionFailed = "device_connection_failed";
    public const string DeviceDisconnected = "device_disconnected";
    public const string DeviceValidationPassed = "device_validation_passed";
    /// <summary>
    /// Passed and failed are two separate names rather than one event carrying a result.
    /// </summary>
    public const string DeviceValidationFailed = "device_validation_failed";

    // Charging and the target.
    public const string ChargeLimitSet = "charge_limit_set";
    public const string ChargingStarted = "charging_started";
    public const string ChargingStopped = "charging_stopped";
    public const string TargetReached = "target_reached";
    /// <summary>
    /// A drop is its own event, separate from ChargingStopped and TargetReached above.
    /// </summary>
    public const string ChargeDropAllowed = "charge_drop_allowed";
    public const string PowerModeChanged = "power_mode_changed";

    // Schedules.
    public const string ScheduleCreated = "schedule_created";
    public const string ScheduleUpdated = "schedule_updated";
    public const string ScheduleDeleted = "schedule_deleted";
    public const string ScheduleTriggered = "schedule_triggered";
    public const string ScheduleCompleted = "schedule_completed";
    public const string ScheduleSkipped = "schedule_skipped";

    // Connection recovery.
    public const string BleReconnectStarted = "ble_reconnect_started";
    public const string BleReconnectSucceeded = "ble_reconnect_succeeded";
    /// <summary>
    /// Differs from BleReconnectExhausted further down, which is a separate string and so a
    /// separate series.
    /// </summary>
    public const string BleReconnectFailed = "ble_reconnect_failed";

    // Power ramp state machine.
    public const string PowerRampUpStarted = "power_ramp_up_started";
    public const string PowerRampUpCompleted = "power_ramp_up_completed";
    /// <summary>
    /// A failed ramp up is separate from the supply-fault names below, such as
    /// PowerDeliveryFailure.
    /// </summary>
    public const string PowerRampUpFailed = "power_ramp_up_failed";
    public const string HalfPowerActivated = "half_power_activated";
    public const string FullPowerRestored = "full_power_restored";

    // Power supply faults.
    public const string ZeroPowerDetected = "zero_power_detected";
    public const string ZeroPowerRecoveryAttempt = "zero_power_recovery_attempt";
    /// <summary>
    /// Detection, each recovery attempt and a failed recovery are three separate names, so they are
    /// counted apart.
    /// </summary>
    public const string ZeroPowerRecoveryFailed = "zero_power_recovery_failed";
    public const string IntermittentPowerDetected = "intermittent_power_detected";
    public const string PowerDeliveryFailure = "power_delivery_failure";
    public const string PowerSupplyUnstable = "power_supply_unstable";

    // Application.
    public const string AppStarted = "app_started";
    public const string AppShutdown = "app_shutdown";
    public const string AppCrashed = "app_crashed";
    /// <summary>
    /// Separate from ChargeLimitSet and PowerModeChanged, which have their own names.
    /// </summary>
    public const string SettingsChanged = "settings_changed";

    // Connection failures — lost and timed out.
    public const string BleConnectionLost = "ble_connection_lost";
    public const string BleConnectionTimeout = "ble_connection_timeout";
    public const string BleReconnectExhausted = "ble_reconnect_exhausted";
    /// <summary>
    /// The last group's names begin with different prefixes (ble_ and device_), since each string
    /// is chosen on its own.
    /// </summary>
    public const string DeviceCommunicationError = "device_communication_error";
}
