using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZenbeTro.CustomControls
{
    /// <summary>
    /// Privacy-settings section: the analytics consent toggle, persisted through
    /// the app's analytics consent store. When the choice could not be saved the
    /// section reports it and offers a retry with the same value.
    /// </summary>
    public partial class PrivacySettingsSection : UserControl
    {
        internal const string SessionOnlyMessage =
            "Analytics is off for this session only. Sysanix could not save this choice to this " +
            "computer. The next time you open Sysanix, the setting may show as on again. Try " +
            "saving again when the disk is available.";

        private const string SessionOnlyOnMessage =
            "Analytics is on for this session only. Sysanix could not save this choice to this " +
            "computer. The next time you open Sysanix, the setting may show as off again. Try " +
            "saving again when the disk is available.";

        // Loaded assignment is presentation data, not a user choice.
        private bool _syncingFromStore;

        public PrivacySettingsSection()
        {
            InitializeComponent();
        }

        private void PrivacySettingsSection_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting IsChecked raises Checked/Unchecked. The flag keeps that load-time assignment
            // from being saved back as a user choice, and finally clears it even if the read
            // throws.
            _syncingFromStore = true;
            try
            {
                AnalyticsToggle.IsChecked = App.AnalyticsConsentStore.IsGranted;
            }
            finally
            {
                _syncingFromStore = false;
            }
            // The status panel is refreshed on every load, so an earlier failed save stays visible
            // when the section is shown again.
            ShowSaveStatus(App.AnalyticsConsentStore.IsSaved);
        }

        private async void AnalyticsToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_syncingFromStore)
            {
                return;
            }

            await ApplyAsync(AnalyticsToggle.IsChecked == true);
        }

        private async void RetrySaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button prevents overlapping retries. The finally block re-enables it
            // even if the save throws.
            RetrySaveButton.IsEnabled = false;
            try
            {
                // A retry resends the value the store holds rather than reading the checkbox.
                await ApplyAsync(App.AnalyticsConsentStore.IsGranted);
            }
            finally
            {
                RetrySaveButton.IsEnabled = true;
            }
        }

        private async Task ApplyAsync(bool granted)
        {
            await App.AnalyticsConsentStore.SetGrantedAsync(granted);
            ShowSaveStatus(App.AnalyticsConsentStore.IsSaved);
        }

        private void ShowSaveStatus(bool saved)
        {
            // The text follows the current choice. The panel's visibility reflects the save result.
            SaveStatusText.Text = App.AnalyticsConsentStore.IsGranted ? SessionOnlyOnMessage : SessionOnlyMessage;
            SaveStatusPanel.Visibility = saved ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
