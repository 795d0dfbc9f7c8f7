namespace ZenbeTro.Services.Analytics;

/// <summary>What the consent screen needs to know about the save it asked for.</summary>
public enum ConsentSaveStatus
{
    /// <summary>The box did not move, so there was nothing to save.</summary>
    Unchanged,
    /// <summary>Saved.</summary>
    Saved,
    /// <summary>The box moved, but this install cannot remember it.</summary>
    NotSaved,
    /// <summary>The answer changed while it was being written; it stays unsaved until a later call writes it.</summary>
    Changed,
}
