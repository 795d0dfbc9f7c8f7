using ZenbeTro.Settings;

namespace ZenbeTro.Engines;

/// <summary>
/// Lets scheduler adoption begin at most once, and only after a profile
/// commit that produced a genuine profile.
/// </summary>
public sealed class ControlEngineSchedulerHandoffGate
{
    private readonly object sync = new();
    private bool begun, disposed;

    /// <summary>
    /// Adoption may start only once, after the commit either created the
    /// profile or found it already genuine, and never after disposal.
    /// </summary>
    public bool TryBegin(NewProfileCommitResult commit)
    {
        lock (sync) {
            // Disposal and an earlier begin both refuse, so at most one caller ever gets true.
            if (disposed || begun) return false;
            // Only Created and AlreadyGenuine count. Any other result leaves the gate unbegun, so
            // a later genuine commit can still start adoption.
            if (commit != NewProfileCommitResult.Created
                && commit != NewProfileCommitResult.AlreadyGenuine) return false;
            begun = true;
            return true;
        }
    }

    public void Dispose()
    {
        // Takes the same lock, so a TryBegin in progress either completes before disposal or sees
        // it.
        lock (sync) disposed = true;
    }
}
