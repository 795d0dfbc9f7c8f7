namespace ZenbeTro.Engines.Passthrough;

/// <summary>What became of a passthrough mode change.</summary>
public enum PassthroughChangeResult
{
    /// <summary>The requested mode was already stored.</summary>
    Unchanged,
    /// <summary>Saved and every command landed.</summary>
    Applied,
    /// <summary>Saved; the unit is not linked, so it applies at the next connect.</summary>
    NotLinked,
    /// <summary>Nothing landed and the previous setting was restored.</summary>
    NotApplied,
    /// <summary>Some commands landed, or it is unknown which did.</summary>
    Interrupted,
    /// <summary>Nothing landed and a newer change took over.</summary>
    Superseded,
    /// <summary>The card the tap came from was out of date; nothing was sent.</summary>
    StaleTap,
    /// <summary>Refused because Manual Switch owns the output; nothing was saved.</summary>
    ManualSwitchOwnsOutput,
    /// <summary>Saved, but held back while Manual Switch owns the output.</summary>
    HeldByManualSwitch,
}

/// <summary>Whether a card tap may act on the live state.</summary>
internal enum PassthroughTapDecision
{
    Proceed,
    Stale,
    ManualSwitchOwnsOutput,
}

/// <summary>Colour of the passthrough card.</summary>
internal enum PassthroughCardTone
{
    Off,
    On,
    Warning,
}

/// <summary>Verdict of one post-pause trickle verification sample.</summary>
internal enum TrickleVerdict
{
    /// <summary>The ticket no longer matches the policy; strikes untouched.</summary>
    Stale,
    /// <summary>The sample can't decide; strikes untouched.</summary>
    Inconclusive,
    /// <summary>The unit trickled; strikes cleared.</summary>
    Verified,
    /// <summary>No trickle; one strike added.</summary>
    Trickle,
    /// <summary>No trickle for the latching number of strikes.</summary>
    Latched,
}
