namespace ZenbeTro.Settings;

/// <summary>
/// How a profile write ended.
/// </summary>
public enum LocalProfileWriteOutcome
{
    /// <summary>The file now holds the new value.</summary>
    Changed,
    /// <summary>The value was already there — nothing to do or say.</summary>
    Unchanged,
    /// <summary>No file exists.</summary>
    Missing,
    /// <summary>The file could not be read. Not overwritten.</summary>
    Corrupt,
    /// <summary>The signature is absent or wrong.</summary>
    Mismatched,
    /// <summary>The write failed.</summary>
    WriteFailed,
    /// <summary>A value outside the allowed range was offered. Nothing was written.</summary>
    OutOfRange,
    /// <summary>The selection changed before the write.</summary>
    Stale,
    /// <summary>Nothing editable is selected. Nothing was written.</summary>
    NotEditable
}
