/*
 * Remembers the last dismissed resume pill. A dismissal is recorded only while that skipped
 * binding still matches the live one, and any later change to the binding makes IsDismissed false
 * again.
 */
namespace ZenbeTro.Engines;

internal sealed class SchedulerResumeDismissal
{
    private SchedulerResumeBinding? dismissed;

    internal bool IsDismissed(SchedulerResumeBinding shown) =>
        this.dismissed is { } dismissed && dismissed.Matches(shown);

    internal bool TryDismiss(SchedulerResumeBinding shown, SchedulerResumeBinding live)
    {
        if (!SchedulerResumeRules.IsStillShown(shown, live)) return false;

        this.dismissed = shown;
        return true;
    }
}
