namespace ZenbeTro.Engines.ManualSwitch;

/// <summary>
/// PowerKnown defaults to true, so callers must pass false explicitly after link loss.
/// </summary>
internal readonly record struct ManualSwitchSnapshot(
    bool ModeEnabled, bool PowerOn, ulong Address, long Generation, bool PowerKnown = true);
