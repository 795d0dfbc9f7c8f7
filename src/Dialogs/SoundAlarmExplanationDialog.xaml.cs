using ZenbeTro.Services.SoundAlarm;
using System.Windows;
using System.Windows.Controls;

namespace ZenbeTro.Dialogs
{
    // The setting is never persisted until the user explicitly turns it on here -
    // closing without enabling leaves it off.
    public partial class SoundAlarmExplanationDialog : Window
    {
        public SoundAlarmExplanationDialog()
        {
            InitializeComponent();
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // Start is the only place that sets and saves Enabled.
            SoundAlarmSettings.Current.Enabled = true;
            SoundAlarmSettings.Current.Save();
            DialogResult = true;
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The checkbox is honoured on every close path, including Later and the close button,
            // independently of whether the alarm was enabled.
            base.OnClosed(e);

            // Also reached via the window close button / Esc, which set DON'T set Enabled,
            // matching "Start" being the only path that actually turns the feature on.
            if (DontShowAgainCheckBox.IsChecked == true)
            {
                SoundAlarmSettings.Current.ExplanationDismissed = true;
                SoundAlarmSettings.Current.Save();
            }
        }
    }
}
