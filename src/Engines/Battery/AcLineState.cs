namespace ZenbeTro.Engines.Battery;

/// <summary>
/// AC line status as GetSystemPowerStatus reports it (0 offline, 1 online); any other value is
/// Unknown.
/// </summary>
public enum AcLineState
{
    Offline = 0,
    Online = 1,
    Unknown = 2,
}
