namespace ZenbeTro.Services.Layout;

/// <summary>
/// Three size tiers for the help cards.
/// </summary>
public enum ControlSizeClass
{
    /// <summary>
    /// Ascending order; Small is 0, the default for an unset value.
    /// </summary>
    Small,
    Medium,
    Large,
}
