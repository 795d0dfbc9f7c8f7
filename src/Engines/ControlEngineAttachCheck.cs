using System.Linq;

namespace ZenbeTro.Engines
{
    /// <summary>
    /// Pure binding verdict shared by the control engine's attach gate.
    /// Named value instead of another null/false/true return.
    /// </summary>
    public static class ControlEngineAttachCheck
    {
        /// <summary>
        /// Decide whether the engine's awaited ownership probe may become a Ready session.
        /// Each false value names a distinct route so telemetry can tell stale ownership
        /// from a disposal, cancellation, or wrong-target decision.
        /// </summary>
        public static ControlEngineAttachVerdict Evaluate(
            bool isCurrentEngine,
            bool engineDisposed,
            bool cancelled,
            bool requireExactLink,
            bool bleConnected,
            ulong linkedAddress,
            ulong targetAddress)
        {
            // Checks run in order so the reported verdict is the first failing reason; ownership
            // comes before disposal and cancellation.
            if (!isCurrentEngine)
                return ControlEngineAttachVerdict.EngineReplaced;
            if (engineDisposed)
                return ControlEngineAttachVerdict.EngineDisposed;
            if (cancelled)
                return ControlEngineAttachVerdict.Cancelled;
            // Without an exact-link requirement, any current, live, uncancelled engine is Ready
            // whatever the link state.
            if (requireExactLink)
            {
                // Address zero means no target, so it is rejected before the link is inspected.
                if (targetAddress == 0)
                    return ControlEngineAttachVerdict.NoTarget;
                if (!bleConnected)
                    return ControlEngineAttachVerdict.NotLinked;
                // A connected link to another address is refused so the engine never binds to an
                // unconfirmed device.
                if (linkedAddress != targetAddress)
                    return ControlEngineAttachVerdict.WrongDevice;
            }
            return ControlEngineAttachVerdict.Ready;
        }
    }
}
