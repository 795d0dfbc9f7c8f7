/*
 * Reads everything from one IAppUpdateSource and hands it to the settings page as ready-made text
 * and flags. Most of the text, and the primary action, comes from UpdatePresentation, so this page
 * and any other caller of it label things the same way. Preference changes go back through
 * SetPreferences. Every getter reads the source again, so values follow the source's current
 * phase.
 */
using System;
using System.Threading.Tasks;

namespace ZenbeTro.Services.Updates
{
    // Presents the shared updater as the settings page expects: current
    // version, discovered version/notes, install action, progress, and options.
    internal sealed class AppUpdateSettingsModel
    {
        private readonly IAppUpdateSource source;

        internal AppUpdateSettingsModel(IAppUpdateSource source)
        {
            // A null source fails here, not later in a getter.
            this.source = source ?? throw new ArgumentNullException(nameof(source));
        }

        internal string InstalledText => "Installed: Sysanix " + source.CurrentVersion.ToString(3);
        internal string AvailableText => source.Available is { } available ? "Available: Sysanix " + available.LatestVersion.ToString(3) : null;
        internal string ButtonTitle => UpdatePresentation.ButtonTitle(source);
        internal bool ButtonEnabled => UpdatePresentation.ButtonEnabled(source);
        internal string StatusText(DateTime utcNow) => UpdatePresentation.StatusText(source, utcNow);

        internal bool ShowPreferences => !source.ManagedByStore;
        /// <summary>
        /// The install toggle is hidden when the store manages updates or when the source cannot
        /// install automatically.
        /// </summary>
        internal bool ShowInstallToggle => ShowPreferences && source.CanInstallAutomatically;
        /// <summary>
        /// The toggle can be switched only while auto-download is on. ChangeToggles enforces the
        /// same rule.
        /// </summary>
        internal bool InstallToggleEnabled => source.Toggles.AutoDownload;
        internal bool ShowAutoInstallNote => ShowInstallToggle;

        internal bool HasReleaseNotes => UpdatePresentation.HasReleaseNotes(source);
        /// <summary>
        /// The heading and the text are taken from two separate ReleaseNotes calls, as Item1 and
        /// Item2 of the result.
        /// </summary>
        internal string ReleaseNotes => UpdatePresentation.ReleaseNotes(source, false).Item2;
        internal string ReleaseNotesHeading => UpdatePresentation.ReleaseNotes(source, false).Item1;

        internal bool ShowCountdown => source.Phase is UpdatePhase.Countdown;
        /// <summary>
        /// Restart status needs refreshing during the countdown, and also when an update is Ready
        /// with both auto-download and auto-install on.
        /// </summary>
        internal bool RefreshRestartStatus => ShowCountdown || (source.Phase is UpdatePhase.Ready && source.Toggles.AutoDownload && source.Toggles.AutoInstall);
        internal bool ShowOperationProgress => source.Phase is UpdatePhase.Checking or UpdatePhase.Downloading or UpdatePhase.Restarting;
        /// <summary>
        /// A percentage is given only while downloading. In every other phase it is null.
        /// </summary>
        internal int? OperationPercent => source.Phase is UpdatePhase.Downloading ? source.DownloadPercent : null;

        internal UpdateToggles Toggles => source.Toggles;

        /// <summary>
        /// Install is stored as true only when download is true. For example, (true, false, true)
        /// saves install as false.
        /// </summary>
        internal void ChangeToggles(bool check, bool download, bool install) =>
            source.SetPreferences(check, download, download && install);

        internal Task RunPrimaryAsync() => ButtonEnabled ? UpdatePresentation.RunButtonAsync(source) : Task.CompletedTask;
    }
}
