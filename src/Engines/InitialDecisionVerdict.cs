namespace ZenbeTro.Engines
{
    /// <summary>
    /// Result of <see cref="ControlEngineInitialDecisionGate.TryBegin"/>: Begin lets the caller run
    /// the initial decision; every other value names why it may not run now.
    /// </summary>
    public enum InitialDecisionVerdict
    {
        Begin,
        Disposed,
        NotHydrated,
        NotStarted,
        Decided,
        InFlight,
        NoLink,
        WrongDevice,
    }
}
