/*
 * Shows and changes manual mode and USB power through a ControlEngine. Each Render captures a
 * fresh snapshot, updates the controls from it and stores the binding that came with it in shown.
 * The mode toggle and the power buttons send their request against that stored binding, await the
 * outcome, then render again with the outcome's message. A flag refuses a second request while one
 * is awaited; the refused click re-renders with a busy message instead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZenbeTro.Engines.ManualSwitch;

namespace ZenbeTro.Dialogs
{
    /// <summary>
    /// Manual mode and USB power. Every render reads a fresh device snapshot,
    /// and each write is requested against the binding that snapshot produced.
    /// </summary>
    public partial class ManualSwitchDialog : Window
    {
        // Unknown power keeps both buttons at 0.8 opacity; otherwise the active
        // button reaches 1.0 and the other dims to 0.55.
        private const double NeutralOpacity = 0.8;
        private const double ActiveOpacity = 1.0;
        private const double InactiveOpacity = 0.55;

        /// <summary>
        /// Green is used for ON and red for OFF on the power status text.
        /// </summary>
        private static readonly Brush ActiveOn = new SolidColorBrush(Color.FromRgb(0x30, 0xD1, 0x58));
        private static readonly Brush ActiveOff = new SolidColorBrush(Color.FromRgb(0xFF, 0x45, 0x3A));

        private readonly ControlEngine engine;
        /// <summary>
        /// The binding returned by the most recent Render. Every mode or power request is made
        /// against it.
        /// </summary>
        private ManualSwitchBinding shown;

        /// <summary>
        /// Single-flight at the UI layer: a click that arrives while a mode or
        /// power write is in flight only reports that a change is in progress.
        /// </summary>
        private bool actionInFlight;

        private const string BusyMessage = "A Manual Switch change is already in progress. Wait for its result.";

        public ManualSwitchDialog(ControlEngine engine)
        {
            InitializeComponent();

            this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
            Render(string.Empty);
        }

        private void Render(string message)
        {
            ManualSwitchSnapshot snapshot;
            // The snapshot and the binding come from the same call, so the controls and the next
            // write refer to the same captured state.
            shown = engine.CaptureManualSwitch(out snapshot);

            ModeToggle.IsChecked = snapshot.ModeEnabled;
            DetailText.Text = ManualSwitchRules.DetailText(snapshot.ModeEnabled, snapshot.PowerOn, snapshot.PowerKnown);
            PowerPanel.Visibility = snapshot.ModeEnabled ? Visibility.Visible : Visibility.Collapsed;

            if (!snapshot.PowerKnown)
            {
                PowerStatusText.Text = "USB power is unknown";
                // Clearing the value drops an earlier ON or OFF brush, so the text falls back to
                // its default foreground.
                PowerStatusText.ClearValue(TextBlock.ForegroundProperty);
                PowerOnButton.Opacity = NeutralOpacity;
                PowerOffButton.Opacity = NeutralOpacity;
            }
            else
            {
                PowerStatusText.Text = snapshot.PowerOn ? "USB power is ON" : "USB power is OFF";
                PowerStatusText.Foreground = snapshot.PowerOn ? ActiveOn : ActiveOff;
                PowerOnButton.Opacity = snapshot.PowerOn ? ActiveOpacity : InactiveOpacity;
                PowerOffButton.Opacity = snapshot.PowerOn ? InactiveOpacity : ActiveOpacity;
            }

            MessageText.Text = message;
        }

        private async void ModeToggle_Click(object sender, RoutedEventArgs e)
        {
            if (actionInFlight)
            {
                // Re-rendering sets ModeToggle.IsChecked back to the snapshot's mode, undoing the
                // flip the refused click already made.
                Render(BusyMessage);
                return;
            }

            // The toggle has already flipped before Click fires, so IsChecked holds the state
            // being requested.
            bool enabled = ModeToggle.IsChecked == true;
            actionInFlight = true;
            try
            {
                ManualSwitchOutcome outcome = await engine.RequestManualModeAsync(shown, enabled);
                // Rendering after the await captures a new snapshot, so shown reflects the state
                // after the request.
                Render(outcome.Message);
            }
            finally
            {
                // The finally block clears the flag even if the request throws.
                actionInFlight = false;
            }
        }

        private async void Power_Click(object sender, RoutedEventArgs e)
        {
            if (actionInFlight)
            {
                Render(BusyMessage);
                return;
            }

            // Both power buttons share this handler. Any sender other than PowerOnButton requests
            // power off.
            bool on = sender == PowerOnButton;
            actionInFlight = true;
            try
            {
                ManualSwitchOutcome outcome = await engine.RequestManualPowerAsync(shown, on);
                Render(outcome.Message);
            }
            finally
            {
                actionInFlight = false;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
