/*
 * Allows an automatic write only outside manual and hardware modes, and only while the deciding
 * generation is still current.
 */
namespace ZenbeTro.Engines
{
    internal static class AutomaticWriteRules
    {
        internal static bool MayWrite(bool manualModeEnabled,
            long decidedGeneration, long currentGeneration, bool hardwareModeActive = false)
            => !manualModeEnabled && !hardwareModeActive
                && decidedGeneration == currentGeneration;
    }
}
