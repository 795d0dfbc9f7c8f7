namespace ZenbeTro.Engines
{
    /// <summary>
    /// The scheduler card's notices, dismissed per <see cref="SchedulerResumeSession"/>.
    /// A dismissal holds while its session stands; another session shows its
    /// notices afresh. Pure state, unit-testable apart from the window that owns
    /// it. Nothing is written: a restart re-arms.
    /// </summary>
    internal sealed class SchedulerNoticeDismissal
    {
        // The session the current notice was dismissed for; null: none is dismissed.
        private SchedulerResumeSession? dismissed;

        /// <summary>Whether the notices of <paramref name="session"/> are dismissed away.</summary>
        internal bool IsDismissed(SchedulerResumeSession session) =>
            dismissed is { } d && d.SameAs(session);

        /// <summary>Dismiss the notices of <paramref name="session"/>.</summary>
        internal void Dismiss(SchedulerResumeSession session) => dismissed = session;

        /// <summary>
        /// Dismisses only the notices actually shown, when they are still the live
        /// session's; a stale session's notices are left alone.
        /// Returns whether anything was dismissed at all.
        /// </summary>
        internal bool TryDismiss(SchedulerResumeSession shown, SchedulerResumeSession live)
        {
            // A notice shown for an older session must not silence the newer session's notices.
            if (!shown.SameAs(live))
                return false;
            // Only one session is remembered; dismissing for a new one replaces the old, whose
            // notices would show again if it came back.
            dismissed = shown;
            return true;
        }
    }
}
