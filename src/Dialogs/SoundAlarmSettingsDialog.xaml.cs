/*
 * Settings dialog for the sound alarm that loads SoundAlarmSettings.Current into its controls and
 * writes changes back as they happen: the toggle sets Enabled and saves, and the slider passes its
 * value through ValidTarget to SetOfflineTarget. RefreshState shows or hides the cards from the
 * toggle and SoundAlarmMonitor.BleLinkSuppressesSound, and a two-second timer re-runs it while the
 * dialog is open.
 */
using ZenbeTro.Services.SoundAlarm;
using System.Windows;
using System.Windows.Controls;

namespace ZenbeTro.Dialogs
{
    public partial class SoundAlarmSettingsDialog : Window
    {
        private readonly System.Windows.Threading.DispatcherTimer _connectionTimer;

        public SoundAlarmSettingsDialog()
        {
            InitializeComponent();

            var settings = SoundAlarmSettings.Current;
            EnabledToggle.IsChecked = settings.Enabled;
            TargetSlider.Value = settings.EffectiveTargetPercent;
            TargetValueText.Text = $"{settings.EffectiveTargetPercent}%";
            // Subscribed only after the initial value is set, so loading the saved target does not
            // write it back.
            TargetSlider.ValueChanged += TargetSlider_ValueChanged;

            RefreshState();

            // Keeps the "active while in use" / "app's BLE link is live" line fresh while
            // this dialog is open - a charge alarm can start/end at any time independently
            // of anything this dialog is being used for.
            _connectionTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _connectionTimer.Tick += (s, e) => RefreshState();
            _connectionTimer.Start();
            // Stopping on close ends the polling; a running DispatcherTimer would otherwise keep
            // ticking after the window is gone.
            Closed += (s, e) => _connectionTimer.Stop();
        }

        private void EnabledToggle_Click(object sender, RoutedEventArgs e)
        {
            SoundAlarmSettings.Current.Enabled = EnabledToggle.IsChecked == true;
            SoundAlarmSettings.Current.Save();
            RefreshState();
        }

        private void TargetSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var value = SoundAlarmSettings.ValidTarget(e.NewValue);
            TargetValueText.Text = $"{value}%";
            SoundAlarmSettings.Current.SetOfflineTarget(value);
        }

        private void Done_Click(object sender, RoutedEventArgs e) => Close();

        private void RefreshState()
        {
            var enabled = EnabledToggle.IsChecked == true;
            var suppressed = SoundAlarmMonitor.BleLinkSuppressesSound;

            TargetCard.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            HowItWorksCard.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            // The active card needs both conditions: when enabled but the link suppresses sound,
            // it is hidden while the other two cards stay visible.
            ActiveCard.Visibility = enabled && !suppressed ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
