/*
 * Presents an available update from an UpdateCheckResult and lets the user install, postpone or
 * skip it. The constructor fills the text fields from the result and subscribes to the service's
 * progress event. The Update button then calls the service's download-and-install method while the
 * other buttons are disabled, and the progress handler feeds the bar and status text.
 * _isDownloading and _downloadCts are the state shared by the click handlers, the closing handler
 * and the reset. Callers read the chosen outcome through ShowDialog or ShowDialogAsync, and read
 * SkippedVersion when the user skipped.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ZenbeTro.Extensions;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Updates;

namespace ZenbeTro.Dialogs
{
    /// <summary>
    /// Result of the update dialog.
    /// </summary>
    public enum UpdateDialogResult
    {
        /// <summary>
        /// Set only when the service reports that the installer was launched; Later is the default,
        /// so closing the window any other way yields Later.
        /// </summary>
        UpdateStarted,
        Later,
        SkipVersion
    }

    /// <summary>
    /// Dialog showing available update with release notes and download progress.
    /// </summary>
    public partial class UpdateAvailableDialog : Window
    {
        private readonly UpdateCheckResult _updateResult;
        private readonly GoogleDriveUpdateService _updateService;
        /// <summary>
        /// Created fresh for each download attempt; Later, Skip and window closing cancel it while
        /// a download runs.
        /// </summary>
        private System.Threading.CancellationTokenSource _downloadCts;
        /// <summary>
        /// Blocks a second download while one is in flight and turns Later and Skip from closing
        /// into cancelling; cleared again on failure or reset.
        /// </summary>
        private bool _isDownloading;

        /// <summary>
        /// The dialog's own three-way outcome in place of Window.DialogResult; it starts as Later
        /// so a window closed without a button press reports Later.
        /// </summary>
        public UpdateDialogResult DialogResult { get; private set; } = UpdateDialogResult.Later;
        /// <summary>
        /// Filled only by SkipButton_Click, with LatestVersion as text.
        /// </summary>
        public string SkippedVersion { get; private set; }

        public UpdateAvailableDialog(UpdateCheckResult updateResult, GoogleDriveUpdateService updateService)
        {
            // Must run before PopulateUpdateInfo, because it creates the named controls that
            // method writes to.
            InitializeComponent();

            _updateResult = updateResult ?? throw new ArgumentNullException(nameof(updateResult));
            _updateService = updateService ?? throw new ArgumentNullException(nameof(updateService));

            // Subscribe to download progress
            _updateService.DownloadProgressChanged += OnDownloadProgressChanged;

            // Populate dialog info
            PopulateUpdateInfo();

            // Handle window closing
            Closing += OnWindowClosing;
        }

        /// <summary>
        /// Populate the dialog with update information.
        /// </summary>
        private void PopulateUpdateInfo()
        {
            // Manifest may be null, and each use below falls back: the header uses LatestVersion,
            // release notes use a fixed list, and a missing Mandatory flag keeps all buttons.
            var manifest = _updateResult.Manifest;

            // Version info
            VersionText.Text = $"Version {manifest?.Version ?? _updateResult.LatestVersion.ToString()} is ready to install";
            CurrentVersionText.Text = $"{_updateResult.CurrentVersion.ToString(3)}";
            NewVersionText.Text = $"{_updateResult.LatestVersion.ToString(3)}";

            // Release notes
            if (!string.IsNullOrWhiteSpace(manifest?.ReleaseNotes))
            {
                ReleaseNotesText.Text = manifest.ReleaseNotes;
            }
            else
            {
                ReleaseNotesText.Text = "• Bug fixes and improvements\n• Performance enhancements";
            }

            // Mandatory update - hide skip/later buttons
            if (manifest?.Mandatory == true)
            {
                // When the manifest is marked mandatory, only the Update button stays visible.
                LaterButton.Visibility = Visibility.Collapsed;
                SkipButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Handle update button click - start download.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Ignores clicks while a download runs; the button is also disabled during that
                // time.
                if (_isDownloading)
                {
                    return;
                }

                // Check if there's a download available
                if (_updateResult?.PlatformDownload == null)
                {
                    // PlatformDownload is null when the manifest had neither an entry for the
                    // current architecture nor an x64 entry.
                    MessageBox.Show(
                        "No download available for your platform.",
                        "Download Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Set before the first await so that a second click arriving during the download
                // returns at the guard above.
                _isDownloading = true;
                _downloadCts = new System.Threading.CancellationTokenSource();

                try
                {
                    // Update UI for download
                    UpdateButton.Content = "Downloading...";
                    UpdateButton.IsEnabled = false;
                    LaterButton.IsEnabled = false;
                    SkipButton.IsEnabled = false;
                    ProgressPanel.Visibility = Visibility.Visible;
                    ProgressStatusText.Text = "Preparing download...";

                    LoggingHelper.Log("UpdateAvailableDialog: Starting download");

                    // Start download
                    var success = await _updateService.DownloadAndInstallAsync(
                        _updateResult.PlatformDownload,
                        _updateResult.LatestVersion,
                        _downloadCts.Token);

                    // The service catches its own failures and cancellations and returns false for
                    // them, so this branch handles those cases as well.
                    if (success)
                    {
                        // Installer launched, app is shutting down
                        DialogResult = UpdateDialogResult.UpdateStarted;
                    }
                    else
                    {
                        // Download/install failed
                        ProgressStatusText.Text = "Download failed. Please try again.";
                        // The progress panel stays visible so the failure text remains readable;
                        // the user can retry, postpone or skip.
                        UpdateButton.Content = "Retry";
                        UpdateButton.IsEnabled = true;
                        LaterButton.IsEnabled = true;
                        SkipButton.IsEnabled = true;
                        _isDownloading = false;
                    }
                }
                catch (OperationCanceledException)
                {
                    LoggingHelper.Log("UpdateAvailableDialog: Download cancelled by user");
                    ResetDownloadUI();
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log($"UpdateAvailableDialog: Download error: {ex.Message}");
                    ProgressStatusText.Text = $"Error: {ex.Message}";
                    UpdateButton.Content = "Retry";
                    UpdateButton.IsEnabled = true;
                    LaterButton.IsEnabled = true;
                    SkipButton.IsEnabled = true;
                    _isDownloading = false;
                }
            }
            catch (Exception exObj)
            {
                // The outer catch keeps any exception from leaving an async void method, where it
                // would be rethrown on the dispatcher; errors from logging are swallowed too.
                try { LoggingHelper.Log($"UpdateButton_Click failed: {exObj.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Handle later button click.
        /// </summary>
        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isDownloading)
            {
                // During a download this click only requests cancellation; the dialog stays open
                // and the download path restores the buttons.
                _downloadCts?.Cancel();
                return;
            }

            DialogResult = UpdateDialogResult.Later;
            Close();
        }

        /// <summary>
        /// Handle skip version button click.
        /// </summary>
        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isDownloading)
            {
                _downloadCts?.Cancel();
                return;
            }

            DialogResult = UpdateDialogResult.SkipVersion;
            // The caller reads this after the dialog closes to remember which version to skip.
            SkippedVersion = _updateResult.LatestVersion.ToString();
            Close();
        }

        /// <summary>
        /// Update UI when download progress changes.
        /// </summary>
        private void OnDownloadProgressChanged(object sender, DownloadProgressEventArgs e)
        {
            // The event may be raised off the UI thread, so control updates go through the
            // dispatcher.
            Dispatcher.SafeInvoke(() =>
            {
                DownloadProgressBar.Value = e.ProgressPercentage;
                ProgressDetailText.Text = e.FormattedProgress;

                // The service's final report is fixed at 100, so the text switches to installing
                // once all bytes are written, before the hash and installer checks run.
                if (e.ProgressPercentage >= 100)
                {
                    ProgressStatusText.Text = "Installing update...";
                }
                else
                {
                    // F0 rounds the percentage, so 49.6 shows as 50%.
                    ProgressStatusText.Text = $"Downloading update... {e.ProgressPercentage:F0}%";
                }
            });
        }

        /// <summary>
        /// Handle window closing - cleanup.
        /// </summary>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancels any running download and unsubscribes, so the service, which may outlive
            // this window, stops raising progress into a closed dialog.
            _downloadCts?.Cancel();
            _updateService.DownloadProgressChanged -= OnDownloadProgressChanged;
        }

        /// <summary>
        /// Reset download UI after error or cancellation.
        /// </summary>
        private void ResetDownloadUI()
        {
            Dispatcher.SafeInvoke(() =>
            {
                UpdateButton.Content = "Update Now";
                UpdateButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
                SkipButton.IsEnabled = true;
                ProgressPanel.Visibility = Visibility.Collapsed;
                DownloadProgressBar.Value = 0;
                // Cleared inside the dispatcher call together with the controls, so the guard and
                // the buttons change at the same moment.
                _isDownloading = false;
            });
        }

        /// <summary>
        /// Show dialog and return result.
        /// </summary>
        public new UpdateDialogResult ShowDialog()
        {
            // Blocks until the window closes; the bool? from Window.ShowDialog is replaced by the
            // outcome the button handlers set.
            base.ShowDialog();
            return DialogResult;
        }

        /// <summary>
        /// Show dialog asynchronously and return result.
        /// </summary>
        public Task<UpdateDialogResult> ShowDialogAsync()
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<UpdateDialogResult>();

            // Queues the modal display on the dispatcher and completes the task with the outcome
            // once the window has closed.
            Dispatcher.InvokeAsync(() =>
            {
                ShowDialog();
                tcs.SetResult(DialogResult);
            });

            return tcs.Task;
        }
    }
}
