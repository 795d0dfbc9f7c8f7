namespace ZenbeTro.Engines;

/// <summary>Emphasis colour of the charging-status value slot; the page maps each to a shell tint brush.</summary>
public enum ChargingStatusTint
{
    Blue,
    Green,
    Orange,
    Violet,
    Yellow,
}
