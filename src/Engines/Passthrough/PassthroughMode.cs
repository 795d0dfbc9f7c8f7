namespace ZenbeTro.Engines.Passthrough;

/// <summary>
/// Data passthrough setting, stored as the int DeviceSettingsStructure.DataPassthroughMode; the card
/// cycles Off → Auto → AlwaysOn.
/// </summary>
public enum PassthroughMode
{
    Off = 0,
    Auto = 1,
    AlwaysOn = 2,
}
