namespace ZenbeTro.Settings;

/// <summary>
/// The main window's charge-limit presentation. Editability is decided by the shared offline
/// profile policy.
/// </summary>
public static class MainChargeLimitPolicy
{
    /// <summary>Value shown for a fresh install without a valid saved limit.</summary>
    public const int FreshInstallLimit = 90;

    public const int ButtonMinimum = 5;
    public const int ButtonMaximum = 100;
    public const int SliderMinimum = 0;
    public const int SliderMaximum = 100;

    /// <summary>
    /// A button step is accepted within 0 to 100; below the button minimum only a step upwards
    /// from the previous value is accepted.
    /// </summary>
    public static bool IsButtonTarget(int previous, int target) =>
        target is >= SliderMinimum and <= ButtonMaximum && (target >= ButtonMinimum || target > previous);

    /// <summary>Slider changes (keyboard, wheel, touch) are committed only within the supported range.</summary>
    public static bool IsSliderTarget(int value) => value is >= SliderMinimum and <= ButtonMaximum;

    public static bool IsEditable(LocalProfileSource source) =>
        OfflineLocalProfilePolicy.IsEditable(source);

    /// <summary>
    /// What the dial displays. No valid profile limit has no value, and a fresh install shows its
    /// saved limit or, without a valid one, the fresh-install number.
    /// </summary>
    public static int? DisplayFor(LocalProfileSource source, int? profileLimit, int? savedFreshLimit) =>
        source switch
        {
            LocalProfileSource.Live or LocalProfileSource.StoredKnown when profileLimit is { } limit
                && OfflineChargeLimitPolicy.IsValidLimit(limit) => limit,
            LocalProfileSource.FreshDefaults =>
                savedFreshLimit is { } saved && OfflineChargeLimitPolicy.IsValidLimit(saved)
                    ? saved
                    : FreshInstallLimit,
            _ => null
        };
}
