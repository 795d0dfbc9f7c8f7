namespace ZenbeTro.Engines.ManualSwitch;

/// <summary>
/// Outcome of one bound write: Written when the link confirmed it, NotWritten when it was never
/// transmitted, Unknown when it was claimed for transmission but its delivery can't be proven.
/// </summary>
public enum ManualWriteResult
{
    NotWritten,
    Written,
    Unknown,
}
