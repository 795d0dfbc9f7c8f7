namespace ZenbeTro.Settings;

/// <summary>
/// What is in the app's own store — separate from <see cref="LocalProfileSource"/>, because a device
/// can answer while nothing is stored.
/// </summary>
public enum StoredProfileStatus
{
    /// <summary>No store at all.</summary>
    Missing,
    /// <summary>A file exists but is unreadable. Never overwritten.</summary>
    Corrupt,
    /// <summary>A file exists and parses, but the signature is absent or wrong. Never overwritten.</summary>
    Mismatched,
    /// <summary>
    /// A file exists and the signature is valid.
    /// </summary>
    Genuine
}
