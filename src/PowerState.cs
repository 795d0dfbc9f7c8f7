namespace ZenbeTro
{
    /// <summary>
    /// The laptop's power state as the AC line shows it: Charging on external power, Discharging on
    /// battery, Stable when the line state is unknown.
    /// </summary>
    public enum PowerState
    {
        Unknown,
        Stable,
        Charging,
        Discharging,
    }
}
