namespace ZenbeTro.Models;

/// <summary>
/// The colour role a help card wears.
/// </summary>
public enum HelpCardStyle
{
    /// <summary>
    /// Info is 0, so a default-initialised style reads as Info.
    /// </summary>
    Info,
    Success,
    Warning,
    Caution
}
