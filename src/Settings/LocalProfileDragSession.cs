namespace ZenbeTro.Settings;

/// <summary>
/// The drag transaction. The target is captured when the drag begins, so a later change of
/// selection cannot redirect it.
/// </summary>
public sealed class LocalProfileDragSession
{
    private bool _active;
    private LocalProfileTarget _captured;

    public bool IsDragging => _active;

    /// <summary>
    /// Begin while a drag is active overwrites the capture; only the latest target counts.
    /// </summary>
    public void Begin(LocalProfileTarget rendered)
    {
        _active = true;
        _captured = rendered;
    }

    public void Cancel()
    {
        _active = false;
        _captured = default;
    }

    /// <summary>
    /// The release of a drag ends it. The captured target is handed back, and the result is true only
    /// when a drag was active, the release was not cancelled, and the captured target is still the
    /// current one.
    /// </summary>
    public bool TryComplete(bool canceled, LocalProfileTarget current, out LocalProfileTarget target)
    {
        // Read before Cancel clears it. A release always ends the drag and hands back the captured
        // target, even when the result is false.
        var wasDragging = _active;
        target = _captured;
        Cancel();
        return wasDragging
            && !canceled
            && OfflineLocalProfilePolicy.SameEditTarget(target, current);
    }

    /// <summary>
    /// Ends an active drag whose captured target is no longer the current one, using the same
    /// comparison as the release. Returns true when the drag was ended.
    /// </summary>
    public bool Revalidate(LocalProfileTarget current)
    {
        // An inactive session or an unchanged target leaves the state untouched.
        if (!_active || OfflineLocalProfilePolicy.SameEditTarget(_captured, current)) return false;
        Cancel();
        return true;
    }
}
