namespace ZenbeTro.Engines.ManualSwitch;

/// <summary>
/// PowerKnown defaults to true, so callers must pass false explicitly after link loss.
/// </summary>
internal readonly record struct ManualSwitchSnapshot(
    bool ModeEnabled, bool PowerOn, ulong Address, long Generation, bool PowerKnown = true)
{
    /// <summary>
    /// An automatic exit may restore its state only while Manual Switch is off and its session is
    /// still the one captured at the start.
    /// </summary>
    internal bool CanRestoreExitStateFor(ManualSwitchSnapshot atStart)
        => !ModeEnabled && Generation == atStart.Generation;
}
