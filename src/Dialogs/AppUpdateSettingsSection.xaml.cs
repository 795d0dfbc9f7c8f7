using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Updates;

namespace ZenbeTro.Dialogs
{
    /// <summary>
    /// App updates for <see cref="UpdateManager.Instance"/> through <see cref="AppUpdateSettingsModel"/>:
    /// versions, status, the action button, the update preferences and the release notes. Shown on
    /// the settings page and in the app updates window.
    /// </summary>
    public partial class AppUpdateSettingsSection : UserControl
    {
        private readonly IAppUpdateSource source = UpdateManager.Instance;
        private readonly AppUpdateSettingsModel model;
        // Ticks only while the restart status changes with time (countdown).
        private readonly DispatcherTimer restartTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        // Set while the toggles are synced from the updater, so that is not saved back as a choice.
        private bool syncing;

        public AppUpdateSettingsSection()
        {
            InitializeComponent();
            model = new AppUpdateSettingsModel(source);
            restartTimer.Tick += (_, _) => Refresh();
        }

        /// <summary>Shows only the notes of the installed version instead of the offered one.</summary>
        internal bool InstalledNotesOnly { get; set; }

        /// <summary>Opens the release notes.</summary>
        internal void ShowReleaseNotes()
        {
            ReleaseNotesExpander.IsExpanded = true;
            ReleaseNotesExpander.BringIntoView();
        }

        private void AppUpdateSettingsSection_Loaded(object sender, RoutedEventArgs e)
        {
            source.Changed += OnSourceChanged;
            Refresh();
        }

        private void AppUpdateSettingsSection_Unloaded(object sender, RoutedEventArgs e)
        {
            source.Changed -= OnSourceChanged;
            restartTimer.Stop();
        }

        // Changed may be raised off the UI thread.
        private void OnSourceChanged() => Dispatcher.BeginInvoke(new Action(Refresh));

        private void Refresh()
        {
            syncing = true;
            try
            {
                InstalledText.Text = model.InstalledText;
                AvailableText.Text = model.AvailableText ?? string.Empty;
                AvailableText.Visibility = model.AvailableText is null ? Visibility.Collapsed : Visibility.Visible;
                StatusText.Text = model.StatusText(DateTime.UtcNow);

                PrimaryButton.Content = model.ButtonTitle;
                PrimaryButton.IsEnabled = model.ButtonEnabled;
                LaterButton.Visibility = model.ShowCountdown ? Visibility.Visible : Visibility.Collapsed;

                OperationProgress.Visibility = model.ShowOperationProgress ? Visibility.Visible : Visibility.Collapsed;
                OperationProgress.IsIndeterminate = model.OperationPercent is null;
                OperationProgress.Value = model.OperationPercent ?? 0;

                PreferencesPanel.Visibility = model.ShowPreferences ? Visibility.Visible : Visibility.Collapsed;
                var toggles = model.Toggles;
                CheckOnStartupToggle.IsChecked = toggles.CheckOnStartup;
                AutoDownloadToggle.IsChecked = toggles.AutoDownload;
                AutoInstallToggle.IsChecked = toggles.AutoInstall;
                AutoInstallToggle.Visibility = model.ShowInstallToggle ? Visibility.Visible : Visibility.Collapsed;
                AutoInstallToggle.IsEnabled = model.InstallToggleEnabled;
                AutoInstallNote.Visibility = model.ShowAutoInstallNote ? Visibility.Visible : Visibility.Collapsed;

                var (heading, notes) = InstalledNotesOnly
                    ? UpdatePresentation.ReleaseNotes(source, installedOnly: true)
                    : (model.ReleaseNotesHeading, model.ReleaseNotes);
                ReleaseNotesHeading.Text = heading;
                ReleaseNotesText.Text = notes;
                ReleaseNotesExpander.Visibility = string.IsNullOrWhiteSpace(notes) ? Visibility.Collapsed : Visibility.Visible;

                if (model.RefreshRestartStatus && IsLoaded) restartTimer.Start();
                else restartTimer.Stop();
            }
            finally
            {
                syncing = false;
            }
        }

        private void Toggle_Changed(object sender, RoutedEventArgs e)
        {
            if (syncing) return;
            model.ChangeToggles(CheckOnStartupToggle.IsChecked == true, AutoDownloadToggle.IsChecked == true,
                AutoInstallToggle.IsChecked == true);
            Refresh();
        }

        private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await model.RunPrimaryAsync();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"App update action failed: {ex.Message}");
            }
            Refresh();
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateManager.Instance.Later();
            Refresh();
        }
    }
}
