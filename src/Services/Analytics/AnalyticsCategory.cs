namespace ZenbeTro.Services.Analytics;

/// <summary>
/// The category string attached to every analytics event. Renaming one splits that event's
/// reports into two series, so treat them as a stable contract.
/// </summary>
public static class AnalyticsCategory
{
    /// <summary>
    /// Only these strings reach reports: renaming a field is harmless, but editing a value starts a
    /// new series.
    /// </summary>
    public const string DeviceChecker = "device_checker";
    public const string ChargeLimiter = "charge_limiter";
    public const string Scheduler = "scheduler";
    public const string Bluetooth = "bluetooth";
    public const string PowerManagement = "power_management";
    public const string UserAction = "user_action";
    public const string AppLifecycle = "app_lifecycle";
}
