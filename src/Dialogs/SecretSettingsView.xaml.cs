/*
 * Hosts the heartbeat-interval controls (slider, preset buttons, reset) plus Done, Escape and Lock
 * actions, all reported through events. Every user change ends up in the slider's ValueChanged
 * handler, which refreshes the label and preset highlight and raises HeartbeatIntervalChanged,
 * while presets only move the slider. The _loading flag, shared by the constructor, reset and that
 * handler, keeps programmatic slider moves from raising the event.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZenbeTro.Dialogs
{
    public partial class SecretSettingsView : UserControl
    {
        /// <summary>
        /// True while the code itself sets the slider, so HeartbeatSlider_ValueChanged ignores
        /// those moves; it starts true to cover construction.
        /// </summary>
        private bool _loading = true;

        public event Action? Dismissed;
        public event Action? LockRequested;
        public event Action<int>? HeartbeatIntervalChanged;

        public SecretSettingsView(int heartbeatSeconds)
        {
            InitializeComponent();
            ShowHeartbeat(BleHeartbeatPolicy.Resolve(heartbeatSeconds));
            _loading = false;
        }

        private void ShowHeartbeat(int seconds)
        {
            HeartbeatSlider.Value = seconds;
            HeartbeatValue.Text = $"{seconds} s";
            UpdatePresetSelection(seconds);
        }

        private void HeartbeatSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loading) return;

            var seconds = BleHeartbeatPolicy.Resolve((int)Math.Round(e.NewValue));
            HeartbeatValue.Text = $"{seconds} s";
            UpdatePresetSelection(seconds);
            HeartbeatIntervalChanged?.Invoke(seconds);
        }

        private void UpdatePresetSelection(int seconds)
        {
            // Each child of HeartbeatPresets is cast to Button, so a non-Button child would throw;
            // a preset whose Tag is not an integer string is never highlighted.
            foreach (Button button in HeartbeatPresets.Children)
            {
                var selected = int.TryParse(button.Tag as string, out var value) && value == seconds;
                button.SetResourceReference(Control.BackgroundProperty,
                    selected ? "ShellBrushPurple" : "ShellBrushSecondaryFill");

                if (selected)
                    button.Foreground = System.Windows.Media.Brushes.White;
                else
                    button.SetResourceReference(Control.ForegroundProperty, "ShellBrushTextPrimary");

                // Announce the chosen speed instead of leaving it as a purely visual marker.
                System.Windows.Automation.AutomationProperties.SetHelpText(button, selected ? "Selected" : string.Empty);
            }
        }

        private void HeartbeatPreset_Click(object sender, RoutedEventArgs e)
        {
            // Moving the slider lets its ValueChanged handler do the work; if the slider already
            // holds this value WPF raises no ValueChanged, so no event fires.
            if (sender is Button button && button.Tag is string tag && int.TryParse(tag, out var seconds))
                HeartbeatSlider.Value = seconds;
        }

        private void HeartbeatReset_Click(object sender, RoutedEventArgs e)
        {
            // The default is shown with the handler muted and then announced once explicitly, so
            // listeners get it even when the slider already held that value.
            _loading = true;
            ShowHeartbeat(BleHeartbeatPolicy.DefaultSeconds);
            _loading = false;
            HeartbeatIntervalChanged?.Invoke(BleHeartbeatPolicy.DefaultSeconds);
        }

        private void SecretSettingsView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;

            // Marking the tunnelling event handled keeps child controls from also acting on
            // Escape.
            e.Handled = true;
            Dismissed?.Invoke();
        }

        private void Done_Click(object sender, RoutedEventArgs e)
            => Dismissed?.Invoke();

        private void Lock_Click(object sender, RoutedEventArgs e)
            => LockRequested?.Invoke();
    }
}
