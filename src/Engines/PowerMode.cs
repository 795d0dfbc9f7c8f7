namespace ZenbeTro.Engines;

/// <summary>
/// The charger's power-delivery mode, stored as the int DeviceSettingsStructure.PowerDeliveryMode.
/// Basic runs on PDMO1; Full PD runs on PDMO2 with HALF0; Half PD runs on PDMO2 with HALF1.
/// </summary>
public enum PowerMode
{
    Basic = 1,
    FullPD = 2,
    HalfPD = 3,
}
