using ZenbeTro.Helpers;
using ZenbeTro.Settings;
using System;
using System.Windows;

namespace ZenbeTro.Dialogs;

/// <summary>
/// Lifecycle owner of the Discover cover-flow overlay. Presents a
/// <see cref="ProductBrowserView"/> over the shell content host and owns the
/// fade-to-Discover swap.
/// </summary>
public sealed class ProductBrowserCover
{
    /// <summary>Settings path for the show-on-launch flag (dotted nesting).</summary>
    internal const string ShowLaunchScreenSettingPath = "ShowLaunchScreen";

    /// <summary>Settings path for the installer-relaunch launch heuristic.</summary>
    internal const string InstallerRelaunchSettingPath = "Updates.InstallerRelaunchPending";

    private ProductBrowserView _view;
    private MainWindow _shell;
    private bool _launchMode;

    /// <summary>
    /// A launch presentation is in flight: the start screen yields to the
    /// cover until it dismisses in either direction.
    /// </summary>
    internal static bool LaunchBrowserPending { get; private set; }

    /// <summary>
    /// Raised when the launch presentation ends, whether by a close control
    /// or by the browser failing to open: a sleeping start screen must be
    /// released in every case.
    /// </summary>
    internal static event Action LaunchBrowserFinished;

    public bool IsOpen => _view != null;

    /// <summary>
    /// Whether the ordinary launch path should yield to the browser: the
    /// preference is on, this launch is not a hidden start, and no installer
    /// relaunch is pending.
    /// </summary>
    internal static bool LaunchBrowserDue(bool preferenceOn, bool startedHidden, bool installerRelaunch)
        => preferenceOn && !startedHidden && !installerRelaunch;

    /// <summary>Presents the manual (non-launch) browser over the shell host.</summary>
    public void Open(DependencyObject host) => OpenCore(host, launchMode: false);

    /// <summary>
    /// Launch entry, invoked where the start screen would open. Returns
    /// true when the browser is the first screen for this session; false
    /// means the caller falls through to the ordinary launch path.
    /// </summary>
    internal bool TryOpenAtLaunch(MainWindow shell)
    {
        // Missing settings count as the preference being on, so a fresh install still shows the
        // browser.
        var settings = App.JsonSettingsManager?.Settings;
        var showLaunchScreen = settings?.ShowLaunchScreen ?? true;

        // The installer-relaunch switch is consumed on every launch,
        // whether or not the browser is the one shown.
        var installerRelaunch = settings?.Updates?.InstallerRelaunchPending == true;
        // Cleared before the due check so a pending relaunch suppresses only this one launch, even
        // when the browser would not have shown anyway.
        if (installerRelaunch)
            App.JsonSettingsManager?.SetSetting(InstallerRelaunchSettingPath, false);

        // A shell that is not yet visible means the app started hidden, and the browser is not
        // forced onto it.
        var startedHidden = !shell.IsVisible;
        if (!LaunchBrowserDue(showLaunchScreen, startedHidden, installerRelaunch))
            return false;

        // Set before opening so the start screen already yields while the cover is being
        // presented.
        LaunchBrowserPending = true;
        OpenCore(shell, launchMode: true);

        if (IsOpen)
            return true;

        // Opening failed, found no shell, or another cover was up; release the start screen here,
        // since no dismissal will ever do it.
        FinishLaunch();
        return false;
    }

    private void OpenCore(DependencyObject host, bool launchMode)
    {
        // A second open while one is showing is ignored and keeps the first call's launch mode.
        if (_view != null)
        {
            return;
        }

        try
        {
            if (Window.GetWindow(host) is not MainWindow shell)
            {
                LoggingHelper.Log("ProductBrowserCover: no shell window to host the cover", nameof(ProductBrowserCover));
                return;
            }

            // Another cover is already presented; keep both off the host at once.
            if (shell.IsShellCoverPresented)
                return;

            var view = new ProductBrowserView(launchMode);
            view.Dismissed += OnViewDismissed;
            _view = view;
            _shell = shell;
            _launchMode = launchMode;

            shell.PresentShellCover(view);
        }
        catch (Exception ex)
        {
            // Fields are reset so IsOpen reads false and the launch caller falls back to the
            // ordinary path.
            LoggingHelper.Log($"ProductBrowserCover: open failed: {ex.Message}", nameof(ProductBrowserCover));
            _view = null;
            _shell = null;
            _launchMode = false;
        }
    }

    /// <summary>Dismisses the overlay without changing the current view.</summary>
    public void Close()
    {
        // Fields are cleared before dismissing, so a re-entrant Close during DismissShellCover
        // finds nothing to do.
        var view = _view;
        var shell = _shell;
        var launchMode = _launchMode;
        _view = null;
        _shell = null;
        _launchMode = false;

        if (view == null)
            return;

        view.Dismissed -= OnViewDismissed;
        try
        {
            shell?.DismissShellCover(view);
        }
        catch (Exception ex)
        {
            LoggingHelper.Log($"ProductBrowserCover: dismiss failed: {ex.Message}", nameof(ProductBrowserCover));
        }

        // Only a launch presentation releases the start screen; a manual open has nothing pending.
        if (launchMode)
            FinishLaunch();
    }

    private void OnViewDismissed()
    {
        // Captured before Close clears the fields, so the shell can still be sent to Discover
        // afterwards.
        var view = _view;
        var shell = _shell;

        // The checkbox is read here because Close drops the view reference.
        if (_launchMode && view is { DontShowAgain: true })
            App.JsonSettingsManager?.SetSetting(ShowLaunchScreenSettingPath, false);

        Close();

        // Every dismissal lands on Discover.
        shell?.ShowDiscover();
    }

    private static void FinishLaunch()
    {
        // The guard makes this idempotent, so LaunchBrowserFinished fires at most once per launch,
        // whichever path ends it.
        if (!LaunchBrowserPending)
            return;

        LaunchBrowserPending = false;
        LaunchBrowserFinished?.Invoke();
    }
}
