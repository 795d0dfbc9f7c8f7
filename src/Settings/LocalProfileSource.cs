namespace ZenbeTro.Settings;

/// <summary>
/// Where a local profile read got its values.
/// </summary>
public enum LocalProfileSource
{
    /// <summary>A device answered — its current values.</summary>
    Live,
    /// <summary>No device, genuine fields on disk.</summary>
    StoredKnown,
    /// <summary>No device and nothing stored — fresh defaults held in memory only.</summary>
    FreshDefaults,
    /// <summary>
    /// Neither could be reported.
    /// </summary>
    Unavailable
}
