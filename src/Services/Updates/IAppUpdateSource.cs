namespace ZenbeTro.Services.Updates;

/// <summary>
/// The one surface the Updates screen draws from, whichever update engine is behind it.
/// </summary>
internal interface IAppUpdateSource
{
    UpdatePhase Phase { get; }

    /// <summary>The Status line.</summary>
    string Status { get; }

    bool IsBusy { get; }

    /// <summary>Null unless a download is actually part way along.</summary>
    int? DownloadPercent { get; }

    UpdateCheckResult Available { get; }

    Version CurrentVersion { get; }

    /// <summary>
    /// Release notes for the build that <em>is</em> running.
    /// </summary>
    string InstalledReleaseNotes { get; }

    /// <summary>
    /// True when this install is served by a store rather than by the app's own updater.
    /// </summary>
    bool ManagedByStore { get; }

    /// <summary>
    /// True when Install actually swaps the build in and brings the new one up.
    /// </summary>
    bool CanInstallAutomatically { get; }

    UpdateToggles Toggles { get; }

    DateTime? RestartAt { get; }

    /// <summary>
    /// Why <see cref="RestartAt"/> is withheld, or null if it is not.
    /// </summary>
    string? RestartBlockReason { get; }

    /// <summary>
    /// Carries no data, so a handler re-reads whichever properties it shows rather than expecting a
    /// delta.
    /// </summary>
    event Action? Changed;

    Task CheckForUpdatesManuallyAsync();
    /// <summary>
    /// Returns Task despite lacking the Async suffix; await it like the other calls.
    /// </summary>
    Task Install(bool automatic = false);
    void SetPreferences(bool check, bool download, bool install);
}
