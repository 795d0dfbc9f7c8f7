namespace ZenbeTro.Settings;

/// <summary>
/// What the caller does next after committing a new profile.
/// </summary>
public enum NewProfileCommitResult
{
    /// <summary>Nothing was confirmed.</summary>
    NotConfirmed,
    /// <summary>A genuine file was written.</summary>
    Created,
    /// <summary>A genuine file was already there.</summary>
    AlreadyGenuine,
    /// <summary>A file is present that is not genuine; storing fresh defaults would hide that.</summary>
    NotGenuine,
    /// <summary>The write failed.</summary>
    WriteFailed
}
