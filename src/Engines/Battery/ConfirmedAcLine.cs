namespace ZenbeTro.Engines.Battery;

/// <summary>
/// Tracks the last confirmed AC-line state and reports when it changes.
/// An unknown reading never replaces the confirmed state and is never
/// reported as a change.
/// </summary>
internal sealed class ConfirmedAcLine {
    /// <summary>
    /// Unknown readings leave the stored state unchanged. The exchange makes observe-and-replace
    /// atomic, so concurrent callers each see a distinct previous value.
    /// </summary>
    internal bool Observe(AcLineState line, out AcLineState previous) {
        if (line == AcLineState.Unknown) {
            previous = (AcLineState)Volatile.Read(ref last);
            return false;
        }

        previous = (AcLineState)Interlocked.Exchange(ref last, (int)line);
        return previous != line;
    }

    /// <summary>
    /// Starts as Unknown, so the first known reading is compared against that value.
    /// </summary>
    private int last = (int)AcLineState.Unknown;
}
