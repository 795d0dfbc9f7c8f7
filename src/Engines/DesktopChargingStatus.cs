namespace ZenbeTro.Engines;

/// <summary>The battery status sentence chosen by <see cref="DesktopChargingPolicy.Status"/>.</summary>
public enum DesktopChargingStatus
{
    Charging,
    PoweringComputer,
    Waiting,
    BatteryUnavailable,
    Paused,
    BufferedDischarge,
}
