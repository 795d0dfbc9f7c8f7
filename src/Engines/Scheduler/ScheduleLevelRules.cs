/*
 * Checks that a schedule's target level is above its optional base limit, and chooses whether a
 * base limit is stored at all.
 */
namespace ZenbeTro.Engines.Scheduler
{
    public static class ScheduleLevelRules
    {
        public const int MinimumLevel = 0;
        public const int MaximumLevel = 100;

        public static string? ValidationMessage(int targetLevel, int? baseLimit) {
            // A null base limit counts as 0, so any target above 0 passes; with target 50 and base
            // 60 the message is returned.
            return targetLevel > baseLimit.GetValueOrDefault()
                ? null
                : "Target level must be higher than base level";
        }

        public static int? SavedBaseLimit(bool useBaseLimit, int baseCandidate) {
            return useBaseLimit ? baseCandidate : null;
        }
    }
}
