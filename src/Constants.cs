/*
 * Holds the app's shared literals: string keys for messages and events, Bluetooth service and
 * version UUIDs, capability bit flags in two integer types, default values, web addresses and the
 * main window's tab indexes. Nothing here computes, so other code depends on the exact values
 * rather than on the member names. Changing a string value breaks any sender or receiver still
 * using the old literal, while renaming a member only breaks code that references it.
 */
using System;

namespace ZenbeTro;

public static class Constants
{
    /// <summary>
    /// Parsed into a Guid once, at type initialisation. VariablesSingleton uses it both as the key
    /// of DeviceTypes and as the lookup in GetDeviceTypeName, so those two uses must stay equal.
    /// </summary>
    public static readonly Guid SysanixServiceUuid = new("0000ffe1-0000-1000-8000-00805f9b34fb");


    // Legacy Service Commands
    public const string AddScannedDevice = "ADD_SCANNED_DEVICE";
    /// <summary>
    /// Receivers match on the string value, not the member name. Several values differ from their
    /// names (WattLabel is "DEBUG_TEXT", UpdateChargingStateLabel is "UPDATE_MY_LABELS"), so trace
    /// a message by searching for its value.
    /// </summary>
    public const string StartActivityControl = "START_ACTIVITY_CONTROL";
    public const string UpdateSchedulerLabel = "SCHEDULER_LABEL";
    public const string CheckScheduler = "CHECK_SCHEDULER";
    public const string ClearGridView = "CLEAR_GRID_VIEW";
    public const string GlowAddress = "GLOW_ADDRESS";
    public const string ScanStarted = "SCAN_STARTED";
    public const string StopScan = "STOP_SCAN";
    public const string ListName = "NAME";
    public const string ListUuid = "UUID";
    public const string Disconnect = "DISCONNECT";
    public const string ExtrasDeviceAddress = "LAST_DEVICE_ADDRESS";
    public const string StartTopUpNow = "START_TOP_UP_NOW";
    public const string ChargeLimit = "CHARGE_LIMIT";
    public const string ManualSwitchActive = "MANUAL_SWITCH_ACTIVE";
    public const string KillAppButton = "KILL_APP_BUTTON";
    public const string RemoveScannedDevice = "REMOVE_SCANNED_DEVICE";
    public const string ManualSwitchOn = "MANUAL_SWITCH_ON";
    public const string ManualConnectToDevice = "MANUAL_CONNECT_TO_DEVICE";
    public const string LastConnectedDevicesList = "LAST_CONNECTED_DEVICES_LIST";
    public const string DeviceName = "DEVICE_NAME";
    public const string Connection = "CONNECTION";

    /// <summary>
    /// Two keys with the same value could not be told apart by a receiver, so a new key needs a
    /// value not already used in this class.
    /// </summary>
    public const string BatteryLevelEvent = "CURRENT_BATTERY_LEVEL";
    public const string ScanningActivityStatus = "SCANNING_STATUS";
    public const string SilentRun = "SILENT_RUN";
    public const string SendString = "SEND_STRING";

    public const string ChargingStatusUpdate = "CHARGING_STATUS_UPDATE";
    /// <summary>
    /// The value has no underscores, unlike most keys here, so comparing against
    /// "TAKE_CHARGE_ACTION" would not match.
    /// </summary>
    public const string TakeChargeAction = "TAKECHARGEACTION";
    public const string MainEngineRestartScanning = "RESTART_SCANNING";

    public const string Toast = "TOAST";
    public const string WattLabel = "DEBUG_TEXT";
    public const string UpdateConnectedRssi = "UPDATE_CONNECTED_RSSI";
    /// <summary>
    /// These are strings, not Guid values, so comparing one with a Guid such as SysanixServiceUuid
    /// needs Guid.Parse or ToString; Guid.ToString() gives lowercase, which matches these values.
    /// </summary>
    public const string VerSysanixFounder = "0000ffe0-0000-1000-8000-00805f9b34fb";
    public const string VerSysanixTest = "0000ffd0-0000-1000-8000-00805f9b34fb";
    public const string VerSysanixA = "0000ffd1-0000-1000-8000-00805f9b34fb";
    public const string VerSysanixC = "0000ffd2-0000-1000-8000-00805f9b34fb";
    public const string VerSysanixC100W = "0000ffd3-0000-1000-8000-00805f9b34fb";
    public const string RequestPermissions = "REQUEST_PERMISSION";
    /// <summary>
    /// Index 0 is Monday, but System.DayOfWeek numbers Sunday as 0. Mapping a DayOfWeek value needs
    /// a shift such as ((int)day + 6) % 7, which sends Sunday 0 to 6 and Monday 1 to 0.
    /// </summary>
    public static readonly string[] Days = ["Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"];

    /// <summary>
    /// Each value is a distinct power of two, so flags combine with | and are tested with &amp;.
    /// For example, 24 is CAPA_USB_C | CAPA_PD: (24 &amp; CAPA_PD) != 0 is true, while 24 &amp;
    /// CAPA_OAD is 0. Declaration order is not bit order, since 128 follows 256.
    /// </summary>
    public const uint CAPA_ANDROID_AUTO = 1;
    public const uint CAPA_TIMED_CHARGING = 2;           // Mutually exclusive with CAPA_CURRENT_SENSOR
    public const uint CAPA_CURRENT_SENSOR = 4;           // Mutually exclusive with CAPA_TIMED_CHARGING
    public const uint CAPA_USB_C = 8;
    public const uint CAPA_PD = 16;
    public const uint CAPA_CALIBRATION = 32;
    public const uint CAPA_OAD = 64;
    public const uint CAPA_FLASH_WRITABLE = 256;
    public const uint CAPA_STEALTH_MODE = 128;
    public const uint CAPA_HW_VOLTAGE_LIMITER = 512;
    /// <summary>
    /// Written in hex from here on: 0x400 is 1024, 0x1000 is 4096 and 0x4000 is 16384, each still a
    /// single bit.
    /// </summary>
    public const uint CAPA_WATCHDOG = 0x400;
    public const uint CAPA_HW_LIMITER_DISABLE = 0x1000;
    public const uint CAPA_POWER_INJECTION = 0x4000;

    /// <summary>
    /// These int flags match the first eleven uint flags one for one. The last two uint flags have
    /// no int counterpart here.
    /// </summary>
    public const int CapaAndroidAuto = 1;
    public const int CapaTimedCharging = 2;              // Mutually exclusive with CAPA_CURRENT_SENSOR
    public const int CapaCurrentSensor = 4;              // Mutually exclusive with CAPA_TIMED_CHARGING
    public const int CapaUsbC = 8;
    public const int CapaPd = 16;
    public const int CapaCalibration = 32;
    public const int CapaOad = 64;
    public const int CapaFlashWritable = 256;
    public const int CapaStealthMode = 128;
    public const int CapaHwVoltageLimiter = 512;
    public const int CapaWatchdog = 1024;



    public const string AndroidAuto = "ANDROID_AUTO";
    public const string AndroidAutoLabel = "ANDROID_AUTO_LABEL";

    public const string UpdateCalibrationVolt = "UPDATECALIBRATIONVOLT";
    public const string UpdateCalibrationAmp = "UPDATECALIBRATIONAMP";
    public const string UpdateAdcVolt = "UPDATEADCVOLT";
    public const string UpdateAdcAmp = "UPDATEADCAMP";
    public const string ExitSecondaryActivity = "EXIT_SECONDARY_ACTIVITY";
    public const string ExitControlActivity = "EXIT_CONTROL_ACTIVITY";
    public const string BluetoothState = "BLUETOOTH_STATE";
    public const string ExtrasAllowedChargeDrop = "EXTRAS_ALLOWED_CHARGE_DROP";
    public const string SetAllowedChargeDrop = "SET_ALLOWED_CHARGE_DROP";
    public const string ExtrasChargeLimit = "EXTRAS_CHARGE_LIMIT";
    public const string SetCutoffTemperature = "SET_TEMPERATURE_THRESHOLD";

    public const string ErrorMessage = "ERROR_MESSAGE";
    public const string ErrorStatus = "ERROR_STATUS";

    public const string UpdateChargingStateLabel = "UPDATE_MY_LABELS";
    public const string TemperatureLabel = "TEMPERATURE_LABEL";
    public const string VoltageLabel = "VOLTAGE_LABEL";
    public const string PowerConnectedEvent = "BATTERY_IS_CHARGING";
    public const string BatteryTemperatureEvent = "BATTERY_TEMPERATURE_EVENT";
    public const string ConfirmedDevicesList = "CONFIRMED_DEVICES_LIST";
    public const string BatteryVoltageEvent = "BATTERY_VOLTAGE_EVENT";
    public const string RawUnplugEvent = "RAW_UNPLUG_EVENT";
    public const string TotalFail = "TOTAL_FAILURES";
    public const string ActionBluetoothOff = "ACTION_BLUETOOTH_OFF";
    public const string ActionBluetoothOn = "ACTION_BLUETOOTH_ON";

    public const string ExtrasCutOffTemperature = "EXTRAS_CUT_OFF_TEMPERATURE";

    public const string StartScheduler = "START_SCHEDULER";


    public const string SysanixWebsiteUri = "http://vendor.example";

    public const string SysanixMobileShopUrl = "https://vendor.example/mobile-shop/?utm_source=androidapp&utm_medium=scanActivity&utm_campaign=app";
    public const string MainEngineAlive = "MAINENGINE_ALIVE";
    public const string PongWatchdog = "PONG_WATCHDOG";
    public const string PingWatchdog = "PING_WATCHDOG";
    public const string CheckmarkDeviceAddress = "CHECKMARK_DEVICE_ADDRESS";
    public const string CheckmarkDeviceFailed = "CHECKMARK_DEVICE_FAILED";
    public const string StopTopUp = "STOP_TOP_UP";
    public const string UpdateBatteryHealthStats = "UPDATE_BATTERY_HEALTH_STATS";
    public const string ExitBatteryHealthActivity = "EXIT_BATTERY_HEALTH_ACTIVITY";
    public const string LastConnectedDeviceMac = "LAST_CONNECTED_DEVICE_MAC";

    public const string DeviceVersion = "1.0.0";

    /// <summary>
    /// ApplicationSettings.ScanTimeoutSeconds uses this constant as its default.
    /// DeviceSettingsStructure.ScanTime writes 10 as a literal instead, so changing this constant
    /// leaves that default as it is.
    /// </summary>
    public const int DefaultScanTime = 10; // default scantime in seconds
    public const string DefaultDeviceName = "Sysanix Laptops";
    /// <summary>
    /// Independent of AllowedChargeDropPolicy.Ceiling (50); neither value is derived from the
    /// other.
    /// </summary>
    public const int MaxAllowedChargeDrop = 75;
    
    /// <summary>
    /// A relative path, so it resolves against the process working directory.
    /// </summary>
    public const string DefaultLogDirectoryPath = "logs";
    
    // Updates settings
    public const string UpdatesUrl = "https://vendor.example/win/updates"; // Update server for future releases
    public const int AllowedChargeDropForScheduler = 2; // Allowed drop for scheduler operations

    /// <summary>
    /// URL of the version manifest.
    /// </summary>
    public const string UpdateManifestUrl = "https://vendor.example/updates/version-manifest.json";

    /// <summary>
    /// Id of the version manifest file.
    /// </summary>
    public const string UpdateManifestFileId = "";
}

/// <summary>Tab indexes of the main window's tab bar.</summary>
public static class AppConstants
{
    /// <summary>
    /// These must match tab positions 0 to 5 with no gaps, so inserting a tab means renumbering
    /// every later constant.
    /// </summary>
    public const int TAB_SCAN = 0;
    public const int TAB_CONTROL = 1;
    public const int TAB_HWMODE = 2;
    public const int TAB_SETTINGS = 3;
    public const int TAB_SCHEDULE = 4;
    public const int TAB_HELP = 5;
}
