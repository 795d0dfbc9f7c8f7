namespace ZenbeTro.Engines.Battery;

/// <summary>
/// One GetSystemPowerStatus reading, parsed. The flag byte follows SYSTEM_POWER_STATUS: 8 charging,
/// 128 no system battery, 255 unknown; a percent above 100 (255 is "unknown") is not a valid reading.
/// </summary>
public readonly record struct BatteryPowerSnapshot(
    bool NativeSucceeded,
    AcLineState Line,
    byte ChargeFlags,
    uint Percent)
{
    private const byte ChargingFlag = 8;
    private const byte NoSystemBatteryFlag = 128;
    private const byte UnknownFlags = 255;

    public static BatteryPowerSnapshot Parse(bool nativeOk, byte acLine, byte batteryFlag, byte lifePercent)
    {
        if (!nativeOk)
        {
            return new BatteryPowerSnapshot(false, AcLineState.Unknown, UnknownFlags, lifePercent);
        }
        var line = acLine switch
        {
            0 => AcLineState.Offline,
            1 => AcLineState.Online,
            _ => AcLineState.Unknown,
        };
        return new BatteryPowerSnapshot(true, line, batteryFlag, lifePercent);
    }

    /// <summary>The flags name a battery: known and without the no-system-battery bit.</summary>
    public bool HasSystemBattery =>
        NativeSucceeded && ChargeFlags != UnknownFlags && (ChargeFlags & NoSystemBatteryFlag) == 0;

    /// <summary>A fresh reading of a present battery with a percent of 0..100.</summary>
    public bool IsValid => HasSystemBattery && Percent <= 100;

    public bool IsCharging => HasSystemBattery && (ChargeFlags & ChargingFlag) != 0;

    public int? ObservedPercent => IsValid ? (int)Percent : null;

    public bool? ObservedCharging => HasSystemBattery ? IsCharging : null;

    public bool? ObservedExternalPower => Line switch
    {
        AcLineState.Online => true,
        AcLineState.Offline => false,
        _ => null,
    };

    public string PercentText => IsValid ? $"{Percent}%" : "Unknown";

    public string StatusText =>
        !NativeSucceeded || ChargeFlags == UnknownFlags ? "Unknown"
        : !HasSystemBattery ? "No system battery"
        : IsCharging ? "Charging"
        : "Not charging";

    public string SourceText => Line switch
    {
        AcLineState.Online => "External power",
        AcLineState.Offline => "Battery",
        _ => "Unknown",
    };
}
