namespace ZenbeTro.Services.Updates;

/// <summary>
/// Lifecycle of an update check. <see cref="Packaged"/> is a quiet state rather than
/// <see cref="Error"/>: the app runs as a store package, which is not a failure.
/// </summary>
internal enum UpdatePhase
{
    /// <summary>
    /// Idle is 0, so an unset phase reads as Idle, not Error.
    /// </summary>
    Idle,
    Packaged,
    Checking,
    Available,
    Downloading,
    Ready,
    Countdown,
    Restarting,
    Error,
}
