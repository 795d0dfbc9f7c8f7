/*
 * Drives the app's self-update cycle for unpackaged installs: a 2-second-then-adaptive dispatcher
 * timer periodically checks a release feed, optionally downloads the installer, and arms a
 * 30-second restart countdown that launches Setup only when nothing in the app blocks it. Check,
 * Download, Install and TryInstallOnQuit share the busy/installing flags, the staged installer
 * path and the Available result, and each re-validates that state after awaits before acting.
 * Every state change goes through SetStatus, which raises Changed so the UI can re-read Phase,
 * Status and DownloadPercent. UpdatePresentation turns any IAppUpdateSource into button titles,
 * status text and release-note captions.
 */
using ZenbeTro.Dialogs;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Firmware;
using ZenbeTro.Settings;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;

namespace ZenbeTro.Services.Updates;

internal sealed class UpdateManager : IDisposable, IAppUpdateSource
{
    /// <summary>
    /// Shared status for both Ready and Countdown; Tick, Check, Install and Later all reuse it so
    /// switching between the two phases doesn't change the wording.
    /// </summary>
    private const string ReadyText = "The verified installer is ready. Select Install and restart to apply it.";
    /// <summary>
    /// Settings path of the version handed to Setup; RestoreInstallationStatus compares it with the
    /// running version on the next start.
    /// </summary>
    private const string PendingInstalledVersionPath = "Updates.PendingInstalledVersion";

    internal static UpdateManager Instance { get; } = new();
    /// <summary>
    /// Bundled notes are shown as "installed" notes only when their version, once normalised,
    /// equals the running version; otherwise the value is an empty string.
    /// </summary>
    private static readonly Lazy<string> installedReleaseNotes = new(() =>
    {
        var bundled = BundledReleaseNotes.Current;
        return Version.TryParse(bundled?.Version, out var version) &&
               InstallerUpdateService.Normalize(version) == InstallerUpdateService.CurrentVersion
            ? bundled!.Format()
            : string.Empty;
    });
    private readonly InstallerUpdateService service = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Fires first after 2 seconds; Tick then resets the interval to 15 seconds, or 1 second once
    /// an installer is staged so the countdown updates every second.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// nextCheck schedules the feed check, remindAfter defers prompts and automatic install,
    /// installAfter defers download retries and automatic install; DateTime.MinValue means no
    /// delay.
    /// </summary>
    private DateTime nextCheck, remindAfter, installAfter;
    /// <summary>
    /// Wall-clock and monotonic time of the previous countdown tick, used by Tick to spot sleeps or
    /// clock jumps.
    /// </summary>
    private DateTime? countdownDeadline;
    private DateTime? lastCountdownTick;
    private long lastCountdownTimestamp;
    private Version? notified;
    private bool busy, installing;
    private string? installer;

    [DllImport("kernel32.dll")]
    private static extern int GetCurrentPackageFullName(ref uint length, nint name);
    public UpdatePhase Phase { get; private set; }
    public string Status { get; private set; } = "Check for a newer version of Sysanix.";

    public UpdateCheckResult? Available { get; private set; }

    public bool IsBusy => busy;
    public int? DownloadPercent { get; private set; }
    internal bool IsInstalling => installing;

    public DateTime? RestartAt => Phase == UpdatePhase.Countdown ? countdownDeadline : null;
    public string? RestartBlockReason => BlockReason(true);
    public event Action? Changed;

    /// <summary>
    /// Creates and attaches an empty Updates section on first access, so callers never see null.
    /// </summary>
    internal UpdateSettings Preferences { get {
        var settings = App.JsonSettingsManager.Settings;
        return settings.Updates ??= new();
    } }

    Version IAppUpdateSource.CurrentVersion => InstallerUpdateService.CurrentVersion;
    string IAppUpdateSource.InstalledReleaseNotes => installedReleaseNotes.Value;
    bool IAppUpdateSource.ManagedByStore => IsPackaged;
    bool IAppUpdateSource.CanInstallAutomatically => SupportsAutomaticInstall;
    UpdateToggles IAppUpdateSource.Toggles => new(Preferences.CheckForUpdatesOnStartup,
        Preferences.AutoDownloadUpdates, Preferences.AutoInstallUpdates);

    private UpdateManager()
    {
        // Each tick awaits Tick; overlapping work is kept out by the busy/installing checks rather
        // than by stopping the timer.
        timer.Tick += async (_, _) => await Tick();
    }

    /// <summary>
    /// Reports the result of a previous install before the timer starts, so the first Tick sees the
    /// restored phase.
    /// </summary>
    internal void Start()
    {
        RestoreInstallationStatus();
        InstallerUpdateService.ClearExpiredDownloads();
        timer.Start();
    }

    private void RestoreInstallationStatus()
    {
        var manager = App.JsonSettingsManager;
        var pending = manager?.Settings?.Updates?.PendingInstalledVersion;
        // Reports only when the pending marker exists and could be cleared, so the same marker is
        // not reported again on later starts.
        if (string.IsNullOrEmpty(pending) || !manager!.TrySetSetting(PendingInstalledVersionPath, string.Empty))
            return;
        if (!Version.TryParse(pending, out var installedPending))
            return;
        var current = InstallerUpdateService.CurrentVersion;
        installedPending = InstallerUpdateService.Normalize(installedPending);
        // Equal versions mean Setup finished; a running version lower than the pending one means
        // it did not; a higher one is left unreported.
        if (current == installedPending)
        {
            var display = current.ToString(3);
            SetStatus($"Sysanix updated to {display}.");
            (System.Windows.Application.Current.MainWindow as MainWindow)?.NotifyAppUpdateInstalled(display);
        }
        else if (current < installedPending)
            SetStatus("The update didn’t finish. You can try again.", UpdatePhase.Error);
    }

    internal static bool IsPackaged
    {
        get
        {
            uint length = 0;
            // Queries with a zero-length buffer only to read the status code; any result other
            // than 15700 is treated as packaged. Evaluated on every access.
            return GetCurrentPackageFullName(ref length, nint.Zero) != 15700;
        }
    }

    internal static bool SupportsAutomaticInstall
    {
        get
        {
            var executable = InstallerUpdateService.Executable;
            try
            {
                // Automatic install needs an unpackaged build whose executable exists and whose
                // folder holds a file matching unins???.exe; file-system errors mean false.
                return !IsPackaged && executable is not null && File.Exists(executable) &&
                    Directory.EnumerateFiles(Path.GetDirectoryName(executable)!, "unins???.exe").Any();
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }

    public async Task CheckForUpdatesManuallyAsync()
    {
        if (IsPackaged)
        {
            // Packaged builds never query the feed; updates are left to the store or an
            // administrator.
            SetStatus("Check for updates in Microsoft Store or with your software administrator.", UpdatePhase.Packaged);
            return;
        }
        await Check(true);
    }

    private async Task Tick()
    {
        // Adjusted before the early return so the interval still follows whether an installer is
        // staged while the method is otherwise idle.
        timer.Interval = TimeSpan.FromSeconds(installer is null ? 15 : 1);
        if (busy || installing || IsPackaged || App.JsonSettingsManager is null || MainWindow.IsShuttingDown) return;
        var now = DateTime.UtcNow;
        if (Preferences.CheckForUpdatesOnStartup && now >= nextCheck)
            await Check(false);
        // Stops here when nothing is offered, a check is still running, reminders are deferred, or
        // the offered version is at or below the skipped one.
        if (Available is null || busy || now < remindAfter ||
            (Version.TryParse(Preferences.SkippedVersion, out var skipped) && Available.LatestVersion <= skipped)) return;
        var latest = Available.LatestVersion;
        // Raises the in-app notification once per offered version, not on every tick.
        if (notified != latest)
        {
            notified = latest;
            (Application.Current.MainWindow as MainWindow)?.NotifyAppUpdate(latest.ToString(3));
        }
        if (Preferences.AutoDownloadUpdates && installer is null && now >= installAfter)
            await Download();
        if (installer is not null && Phase is UpdatePhase.Ready or UpdatePhase.Countdown)
        {
            var verifiedInstaller = installer;
            var verified = Available;
            now = DateTime.UtcNow;
            var timestamp = Stopwatch.GetTimestamp();
            // The countdown is dropped when automatic install is off, deferred, or more than 4
            // seconds passed since the last tick by either clock; at 1-second ticks that gap means
            // a sleep, stall or clock change. Example: after a 10-minute sleep the deadline is
            // cleared and the next tick arms a fresh 30 seconds.
            var pausedOrDelayed = (!AutomaticInstallEnabled || now < installAfter) ||
                (lastCountdownTick is { } lastTick &&
                 ((now - lastTick).Duration() > TimeSpan.FromSeconds(4) ||
                  Stopwatch.GetElapsedTime(lastCountdownTimestamp, timestamp) > TimeSpan.FromSeconds(4)));
            lastCountdownTick = now;
            lastCountdownTimestamp = timestamp;
            // ??= keeps an already armed deadline, so the 30 seconds count from the first
            // unblocked tick, not from each tick.
            if (!pausedOrDelayed && !FirmwareUpdateWindow.UpdateRunning && SafeToInstall(true))
                countdownDeadline ??= now.AddSeconds(30);
            else
                countdownDeadline = null;
            var readyPhase = ReadyPhase();
            // Only moves between Ready and Countdown; an Error or Downloading phase set meanwhile
            // is left alone.
            if (Phase is UpdatePhase.Ready or UpdatePhase.Countdown && Phase != readyPhase)
                SetStatus(ReadyText, readyPhase);
            // Launches only once the deadline has passed and every gate still holds: same staged
            // file and result, automatic install still on, no deferral, version not skipped, and
            // nothing blocking.
            if (Phase == UpdatePhase.Countdown &&
                countdownDeadline is { } deadline && now >= deadline &&
                !busy && !installing && !MainWindow.IsShuttingDown &&
                installer == verifiedInstaller && ReferenceEquals(Available, verified) &&
                AutomaticInstallEnabled && now >= installAfter && now >= remindAfter &&
                (!Version.TryParse(Preferences.SkippedVersion, out var skippedVersion) || verified!.LatestVersion > skippedVersion) &&
                !FirmwareUpdateWindow.UpdateRunning && SafeToInstall(true))
            {
                // Cleared first so a failed or refused install re-arms a full countdown instead of
                // retrying every second.
                ResetCountdown();
                await Install(true);
            }
        }
        // With automatic download off, opens the updates window at most once an hour and only
        // while the main window is active and no other window or capture is in the way.
        if (Available is not null && !Preferences.AutoDownloadUpdates && now >= remindAfter &&
            Application.Current.MainWindow is MainWindow window && window.IsActive && SafeToPrompt())
        {
            remindAfter = now.AddHours(1);
            window.OpenUpdates();
        }
    }

    private async Task Check(bool manual)
    {
        // Resets the countdown before marking busy so no automatic install can start while results
        // may replace the staged installer.
        if (busy || installing || MainWindow.IsShuttingDown) return;
        ResetCountdown();
        busy = true;
        SetStatus("Checking for updates…", UpdatePhase.Checking);
        try
        {
            var result = await service.CheckAsync(lifetime.Token);
            // Automatic checks hide skipped versions; manual checks always show what the feed
            // offers.
            var skip = !manual && result.UpdateAvailable && IsSkipped(result.LatestVersion);
            var newVersion = result.UpdateAvailable && !skip ? result : null;
            // A different offered version, or none, invalidates the staged installer and every
            // deferral. Example: 2.1.0 staged, feed now offers 2.2.0, so the 2.1.0 file is removed
            // and timers reset.
            if (Available?.LatestVersion != newVersion?.LatestVersion || newVersion is null)
            {
                InstallerUpdateService.Remove(installer);
                installer = null;
                remindAfter = installAfter = DateTime.MinValue;
                ResetCountdown();
            }

            Available = newVersion;
            // A manual check that surfaces a version at or below the skipped one clears the skip
            // so automatic handling resumes.
            if (manual && Available is not null && Version.TryParse(Preferences.SkippedVersion, out var skippedVersion) &&
                result.LatestVersion <= skippedVersion)
            {
                Preferences.SkippedVersion = "";
                App.JsonSettingsManager.Save();
            }
            Preferences.LastUpdateCheck = DateTime.UtcNow;
            // Next routine check in 6 hours plus 0–14 random minutes.
            nextCheck = DateTime.UtcNow.AddHours(6).AddMinutes(Random.Shared.Next(0, 15));
            if (skip) SetStatus(SkippedText(result.LatestVersion), UpdatePhase.Idle);
            else if (Available is null) SetStatus($"Sysanix {result.CurrentVersion.ToString(3)} is up to date.", UpdatePhase.Idle);
            else if (installer is not null) SetStatus(ReadyText, ReadyPhase());
            else SetStatus($"Sysanix {result.LatestVersion.ToString(3)} is available.", UpdatePhase.Available);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            // A missing feed is retried after 6 hours; other failures after 15 minutes.
            nextCheck = DateTime.UtcNow.AddHours(6);
            SetStatus("The Windows update feed has not been published yet.", UpdatePhase.Error);
        }
        catch (Exception exception)
        {
            LoggingHelper.Log($"App update check failed: {exception.Message}");
            nextCheck = DateTime.UtcNow.AddMinutes(15);
            SetStatus("The update service is temporarily unavailable. Try again later.", UpdatePhase.Error);
        }
        finally
        {
            busy = false;
            // Raised even when no status changed so listeners see busy cleared.
            Changed?.Invoke();
        }
    }

    public void SetPreferences(bool check, bool download, bool install)
    {
        var wasAutomatic = AutomaticInstallEnabled;
        Preferences.CheckForUpdatesOnStartup = check;
        Preferences.AutoDownloadUpdates = download;
        // Automatic install is stored as on only alongside automatic download and where the
        // install layout supports it.
        Preferences.AutoInstallUpdates = download && install && SupportsAutomaticInstall;
        App.JsonSettingsManager.Save();
        // Toggling automatic install drops any armed countdown so it restarts from the full 30
        // seconds.
        if (wasAutomatic != AutomaticInstallEnabled)
            ResetCountdown();
        // MinValue makes the next Tick run a check as soon as its other guards allow.
        if (check) nextCheck = DateTime.MinValue;
        // Re-applies the current text with the phase the countdown now implies, switching between
        // Ready and Countdown.
        if (installer is not null && Phase is UpdatePhase.Ready or UpdatePhase.Countdown)
            SetStatus(Status, ReadyPhase());
        else Changed?.Invoke();
    }
    /// <summary>
    /// Defers reminders and automatic install for an hour and demotes a running countdown to Ready.
    /// </summary>
    internal void Later()
    {
        remindAfter = installAfter = DateTime.UtcNow.AddHours(1);
        ResetCountdown();
        if (installer is not null && Phase is UpdatePhase.Ready or UpdatePhase.Countdown)
            SetStatus(ReadyText, UpdatePhase.Ready);
    }
    private void ResetCountdown()
    {
        countdownDeadline = lastCountdownTick = null;
        lastCountdownTimestamp = 0;
    }
    /// <summary>
    /// Records the offered version as skipped, deletes its staged installer and forgets it, so Tick
    /// stays quiet until a newer version appears.
    /// </summary>
    internal void Skip()
    {
        if (Available is not { } result) return;
        var version = result.LatestVersion;
        Preferences.SkippedVersion = version.ToString();
        App.JsonSettingsManager.Save();
        InstallerUpdateService.Remove(installer);
        installer = null;
        Available = null;
        remindAfter = installAfter = DateTime.MinValue;
        ResetCountdown();
        SetStatus(SkippedText(version), UpdatePhase.Idle);
    }
    /// <summary>
    /// Versions equal to or below the skipped one count as skipped; an unparsable setting skips
    /// nothing.
    /// </summary>
    private bool IsSkipped(Version version) => Version.TryParse(Preferences.SkippedVersion, out var skipped) && version <= skipped;
    private static string SkippedText(Version version) => $"Sysanix {version.ToString(3)} was skipped. Check for updates to see it again.";

    /// <summary>
    /// Downloads first when needed, verifies the staged file, quiets device activity, then launches
    /// Setup and shuts the app down; automatic runs fail quietly where manual ones explain why.
    /// </summary>
    public async Task Install(bool automatic = false)
    {
        if (busy || installing || Available is null || IsPackaged || MainWindow.IsShuttingDown) return;
        // Download reports its own failure status, so this returns without another message.
        if (installer is null && !await Download()) return;
        if (MainWindow.IsShuttingDown || Available is null || installer is null ||
            FirmwareUpdateWindow.UpdateRunning ||
            !SafeToInstall(automatic))
        {
            if (!automatic) SetStatus("Finish the firmware update or close the other Sysanix dialog, then try again.");
            return;
        }
        installing = busy = true;
        SetStatus("Verifying the installer before restart…", UpdatePhase.Restarting);
        try
        {
            // Captured so the checks after each await can confirm the same file and result are
            // still current.
            var path = installer;
            var version = Available;
            // The open read-only stream stays held until the method ends, so the hashed and
            // trust-checked file cannot be rewritten before Setup starts.
            using var verifiedInstaller = await VerifyStagedInstallerAsync(path, version);
            // Checked again after the awaited verification, since state may have changed
            // meanwhile.
            if (!CanCommitInstall(path, version, automatic))
            {
                SetStatus(ReadyText, ReadyPhase());
                return;
            }
            var startInfo = new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                Arguments = automatic
                    ? "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /SYSANIXUPDATE=1"
                    : "/NORESTART /SYSANIXUPDATE=1"
            };
            App.ScanManager?.DisableScan();
            if (App.BLEScanEngine?.IsScanning == true)
                App.BLEScanEngine.StopScan();
            if (App.BluetoothEngine?.IsConnected == true)
                await App.DisconnectFromDeviceAsync(false);
            // Repeated after the awaited disconnect so a scan running at that point is stopped
            // too.
            App.ScanManager?.DisableScan();
            if (App.BLEScanEngine?.IsScanning == true)
                App.BLEScanEngine.StopScan();
            // Last gate before launch; scanning is re-enabled when the install backs out.
            if (!CanCommitInstall(path, version, automatic))
            {
                App.ScanManager?.EnableScan();
                SetStatus(ReadyText, ReadyPhase());
                return;
            }
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Windows could not launch Setup.");
            // Stores the expected version and a relaunch flag so the next start can report the
            // outcome.
            App.JsonSettingsManager?.TrySetSettings(new (string path, object value)[] { (PendingInstalledVersionPath, version.LatestVersion.ToString()),
                ("Updates.InstallerRelaunchPending", true) });
            // Cleared before shutdown so Dispose, which removes the current installer path, no
            // longer refers to the launched file.
            installer = null;
            Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            App.ScanManager?.EnableScan();
            LoggingHelper.Log($"App update installation failed: {exception.Message}");
            // Delays the next automatic attempt by an hour.
            installAfter = DateTime.UtcNow.AddHours(1);
            SetStatus("Sysanix could not start the installer. You can retry from App updates.", UpdatePhase.Error);
        }
        finally
        {
            installing = busy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Install-on-quit needs a staged installer, automatic download and install both on and
    /// supported, and an offered version that is not skipped.
    /// </summary>
    internal bool InstallOnQuitReady =>
        !IsPackaged && installer is not null && Available is not null && SupportsAutomaticInstall &&
        App.JsonSettingsManager != null && Preferences.AutoDownloadUpdates && Preferences.AutoInstallUpdates &&
        (!Version.TryParse(Preferences.SkippedVersion, out var skippedVersion) || Available.LatestVersion > skippedVersion);

    /// <summary>
    /// Commit check used twice by Install; manual installs skip the automatic-install and
    /// skip-version rules.
    /// </summary>
    private bool CanCommitInstall(string path, UpdateCheckResult expected, bool automatic)
    {
        return !MainWindow.IsShuttingDown && ReferenceEquals(Available, expected) && installer == path &&
            (!automatic || AutomaticInstallEnabled &&
                (!Version.TryParse(Preferences.SkippedVersion, out var skipped) || expected.LatestVersion > skipped)) &&
            !FirmwareUpdateWindow.UpdateRunning && SafeToInstall(automatic);
    }
    /// <summary>
    /// Accepts only a Setup whose file description, after trimming trailing NULs and spaces,
    /// matches the expected install-on-quit marker exactly; read errors mean no.
    /// </summary>
    private static bool SetupSupportsInstallOnQuit(string path)
    {
        try
        {
            return string.Equals(FileVersionInfo.GetVersionInfo(path).FileDescription?.TrimEnd('\0', ' '),
                "ZenbeTro Setup (install-on-quit v1)", StringComparison.Ordinal);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Opens the file read-only with read sharing, compares its SHA-256 hex digest with the
    /// manifest case-insensitively, then runs the trust check off the UI thread. On success the
    /// caller owns the returned stream; on failure it is disposed and the exception rethrown.
    /// </summary>
    private async Task<FileStream> VerifyStagedInstallerAsync(string path, UpdateCheckResult version)
    {
        var guard = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            var hash = await SHA256.HashDataAsync(guard, lifetime.Token);
            if (!Convert.ToHexString(hash).Equals(version.PlatformDownload.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded installer was modified.");
            await Task.Run(() => InstallerTrust.Verify(path, InstallerUpdateService.Executable,
                version.LatestVersion), lifetime.Token);
            return guard;
        }
        catch
        {
            guard.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Used while the app is closing: launches a silent Setup and returns true only when the
    /// process started; the caller decides how the app ends.
    /// </summary>
    internal async Task<bool> TryInstallOnQuit()
    {
        if (busy || installing || !InstallOnQuitReady || FirmwareUpdateGate.IsUpdating || FirmwareUpdateWindow.UpdateRunning) return false;
        busy = installing = true;
        try
        {
            var path = installer;
            var version = Available;
            using var verifiedInstaller = await VerifyStagedInstallerAsync(path!, version!);
            // Requires the app to already be shutting down, unlike CanCommitInstall which requires
            // the opposite.
            if (!CanCommitQuit(path!, version!)) return false;
            if (!SetupSupportsInstallOnQuit(path!)) return false;
            var startInfo = new ProcessStartInfo(path!)
            {
                UseShellExecute = true,
                Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /SYSANIXUPDATE=quit"
            };
            App.ScanManager?.DisableScan();
            if (App.BLEScanEngine?.IsScanning == true)
                App.BLEScanEngine.StopScan();
            if (App.BluetoothEngine?.IsConnected == true)
                await App.DisconnectFromDeviceAsync(false);
            App.ScanManager?.DisableScan();
            if (App.BLEScanEngine?.IsScanning == true)
                App.BLEScanEngine.StopScan();
            if (!CanCommitQuit(path!, version!)) return false;
            using var process = Process.Start(startInfo);
            if (process is null) return false;
            // Only the pending version is recorded here; no relaunch flag is set for this path.
            App.JsonSettingsManager?.TrySetSetting(PendingInstalledVersionPath, version!.LatestVersion.ToString());
            installer = null;
            return true;
        }
        catch (Exception exception)
        {
            LoggingHelper.Log($"App update install-on-quit failed: {exception.Message}");
            return false;
        }
        finally
        {
            busy = installing = false;
            Changed?.Invoke();
        }
    }
    private bool CanCommitQuit(string path, UpdateCheckResult expected) =>
        MainWindow.IsShuttingDown && ReferenceEquals(Available, expected) && installer == path &&
        InstallOnQuitReady && !FirmwareUpdateGate.IsUpdating && !FirmwareUpdateWindow.UpdateRunning;

    /// <summary>
    /// Returns whether an installer was staged; on failure it delays automatic retries an hour and
    /// leaves the error status.
    /// </summary>
    private async Task<bool> Download()
    {
        var update = Available!;
        busy = true;
        var succeeded = false;
        DownloadPercent = null;
        SetStatus($"Downloading Sysanix {update.LatestVersion.ToString(3)}…", UpdatePhase.Downloading);
        try
        {
            var progress = new Progress<int>(value =>
            {
                // Ignores late progress once the download ended or the offered result was
                // replaced.
                if (!busy || Phase != UpdatePhase.Downloading || !ReferenceEquals(Available, update))
                    return;
                DownloadPercent = Math.Clamp(value, 0, 100);
                SetStatus($"Downloading Sysanix {update.LatestVersion.ToString(3)}… {DownloadPercent}%",
                    UpdatePhase.Downloading);
            });
            installer = await service.DownloadAsync(update.PlatformDownload, update.LatestVersion, progress, lifetime.Token);
            installAfter = DateTime.MinValue;
            ResetCountdown();
            // Switches to 1-second ticks at once so the countdown can start without waiting out a
            // 15-second interval.
            timer.Interval = TimeSpan.FromSeconds(1);
            SetStatus(ReadyText, ReadyPhase());
            succeeded = true;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            LoggingHelper.Log($"App update download failed: {exception.Message}");
            installAfter = DateTime.UtcNow.AddHours(1);
            SetStatus("The installer could not be downloaded or verified. You can retry from App updates.", UpdatePhase.Error);
        }
        finally { busy = false; Changed?.Invoke(); }
        return succeeded;
    }
    /// <summary>
    /// Stored preferences alone are not enough; the install layout is rechecked on each read.
    /// </summary>
    private bool AutomaticInstallEnabled => Preferences.AutoInstallUpdates && Preferences.AutoDownloadUpdates && SupportsAutomaticInstall;
    private UpdatePhase ReadyPhase() => countdownDeadline is null ? UpdatePhase.Ready : UpdatePhase.Countdown;
    /// <summary>
    /// Prompting waits for firmware updates, mouse capture and any other visible window.
    /// </summary>
    private static bool SafeToPrompt() => !FirmwareUpdateGate.IsUpdating && Mouse.Captured is null &&
        !Application.Current.Windows.OfType<Window>().Any(window => window.IsVisible && window != Application.Current.MainWindow);
    private static bool SafeToInstall(bool automatic) => BlockReason(automatic) is null;
    /// <summary>
    /// Returns the first reason found, so the order decides which message users see. A visible
    /// updates window doesn't block a manual install; automatic installs also wait for an active
    /// main window, mouse capture or a connected or connecting device.
    /// </summary>
    private static string? BlockReason(bool automatic)
    {
        if (FirmwareUpdateGate.IsUpdating)
            return "a firmware update is running";
        if (VariablesSingleton.Instance.isSuspended)
            return "Sysanix is paused";
        if (Application.Current.Windows.OfType<Window>().Any(window => window.IsVisible &&
            window != Application.Current.MainWindow && (automatic || window is not AppUpdatesWindow)))
        {
            return "a Sysanix window is open";
        }

        if (!automatic)
            return null;
        if (Mouse.Captured is not null || Application.Current.MainWindow?.IsActive == true)
            return "Sysanix is in use";
        if (App.BluetoothEngine?.IsConnected == true || App.BluetoothEngine?.ConnectionInProgress == true)
            return "a Sysanix is connected";
        return null;
    }

    private void SetStatus(string status, UpdatePhase? phase = null)
    {
        Status = status;
        // A null phase keeps the current one; the percentage is cleared outside Downloading.
        Phase = phase ?? Phase;
        if (Phase != UpdatePhase.Downloading)
            DownloadPercent = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Stops ticks and cancels in-flight work before removing the staged file and disposing what it
    /// used.
    /// </summary>
    public void Dispose()
    {
        timer.Stop();
        lifetime.Cancel();
        InstallerUpdateService.Remove(installer);
        lifetime.Dispose();
        service.Dispose();
    }
}

internal static class UpdatePresentation
{
    /// <summary>
    /// Error with an offered version reads as a retry; any other phase offers a fresh check.
    /// </summary>
    internal static string ButtonTitle(IAppUpdateSource updater) => updater.Phase switch
    {
        UpdatePhase.Available => "Update Available…",
        UpdatePhase.Ready or UpdatePhase.Countdown => "Install and Restart…",
        _ => RetryableError(updater) ? "Retry Update" : "Check for Updates…"
    };

    private static bool RetryableError(IAppUpdateSource updater) => updater.Phase == UpdatePhase.Error &&
        updater.Available is not null;

    internal static bool ButtonEnabled(IAppUpdateSource updater) =>
        updater.Phase != UpdatePhase.Restarting && !updater.IsBusy;

    internal static bool HasReleaseNotes(IAppUpdateSource updater) =>
        !string.IsNullOrWhiteSpace(ReleaseNotes(updater).Body);

    internal static (string Title, string Body) ReleaseNotes(IAppUpdateSource updater, bool installedOnly = false)
    {
        // Prefers the offered version's notes; installedOnly or empty notes fall back to the
        // bundled notes for the running version, else an empty pair.
        if (!installedOnly && updater.Available is { } available && !string.IsNullOrWhiteSpace(available.Manifest?.ReleaseNotes))
            return ($"Release notes for Sysanix {available.LatestVersion.ToString(3)}", available.Manifest!.ReleaseNotes);
        var installed = updater.InstalledReleaseNotes;
        return string.IsNullOrWhiteSpace(installed)
            ? (string.Empty, string.Empty)
            : ($"What’s new in Sysanix {updater.CurrentVersion.ToString(3)}", installed);
    }

    /// <summary>
    /// Every phase with something to install routes to Install, which downloads first if needed;
    /// the rest run a manual check.
    /// </summary>
    internal static Task RunButtonAsync(IAppUpdateSource updater) => updater.Phase switch
    {
        UpdatePhase.Available or UpdatePhase.Ready or UpdatePhase.Countdown => updater.Install(),
        _ when RetryableError(updater) => updater.Install(),
        _ => updater.CheckForUpdatesManuallyAsync()
    };

    /// <summary>
    /// In Ready with both automatic toggles on, names the first blocking reason; in Countdown,
    /// shows a block reason or the time left; otherwise returns the plain status.
    /// </summary>
    internal static string StatusText(IAppUpdateSource updater, DateTime utcNow)
    {
        if (updater.Phase == UpdatePhase.Ready)
        {
            var toggles = updater.Toggles;
            if (toggles.AutoDownload && toggles.AutoInstall && updater.Available is { } automatic &&
                updater.RestartBlockReason is { } reason)
            {
                return $"Sysanix {automatic.LatestVersion.ToString(3)} is ready. The restart waits while {reason}.";
            }
        }
        if (updater.Phase != UpdatePhase.Countdown || updater.RestartAt is not { } restartAt)
            return updater.Status;

        var version = updater.Available?.LatestVersion.ToString(3) ?? "";
        if (updater.RestartBlockReason is { } blocked)
            return $"Sysanix {version} is ready. The restart waits while {blocked}.";
        var remaining = restartAt - utcNow;
        return remaining <= TimeSpan.Zero
            ? $"Sysanix {version} is ready. Restarting now to finish the update."
            : $"Sysanix {version} is ready. Restarting in {Remaining(remaining)} to finish the update.";
    }

    /// <summary>
    /// Under 120 seconds shows whole seconds rounded up with a minimum of 1, else minutes rounded
    /// up. Example: 0.3 s gives "1 second", 90.2 s gives "91 seconds", 150 s gives "3 minutes".
    /// </summary>
    private static string Remaining(TimeSpan remaining)
    {
        if (remaining.TotalSeconds < 120)
        {
            var seconds = Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds));
            return seconds == 1 ? "1 second" : $"{seconds} seconds";
        }
        var minutes = (int)Math.Ceiling(remaining.TotalMinutes);
        return $"{minutes} minutes";
    }
}
