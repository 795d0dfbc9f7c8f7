namespace ZenbeTro.Settings
{
    // One direct edit of the charge limit, captured when it begins.
    public readonly record struct ChargeLimitGesture(
        LocalProfileTarget Target,
        object ConnectedEngine,
        int Original);

    /// <summary>
    /// Both checks read a gesture captured when the edit began against the state at commit time.
    /// </summary>
    public static class ChargeLimitGestureRules
    {
        // Whether committing the final value from this captured gesture is an edit at all: the value
        // differs and the gesture still applies.
        public static bool CommitApplies(ChargeLimitGesture captured,
                                         LocalProfileTarget currentTarget,
                                         bool connectedNow,
                                         object currentEngine,
                                         ulong currentAddress,
                                         int finalValue)
            => finalValue != captured.Original
               && StillApplies(captured, currentTarget, connectedNow, currentEngine, currentAddress);

        // The gesture's guards, without the value check: the same edit target, and a connected
        // gesture still on its own engine.
        internal static bool StillApplies(ChargeLimitGesture captured,
                                          LocalProfileTarget currentTarget,
                                          bool connectedNow,
                                          object currentEngine,
                                          ulong currentAddress)
            => OfflineLocalProfilePolicy.SameEditTarget(captured.Target, currentTarget)
               && (captured.Target.Source != LocalProfileSource.Live
                   || OfflineLocalProfilePolicy.ConnectedEditApplies(
                       captured.ConnectedEngine, captured.Target.Address,
                       connectedNow, currentEngine, currentAddress));
    }
}
