/*
 * A WPF dialog that checks whether Bluetooth Low Energy is ready, shows a success or problem
 * state, and reports the outcome through DialogResult. The constructor builds a 3-second polling
 * timer without starting it, then runs one check at once. Every check is dispatched to the UI
 * thread and passes through CheckBluetoothStatusAsyncSafe, whose lock-guarded _isChecking flag
 * keeps two checks from overlapping. Opening Bluetooth settings starts polling, Retry stops
 * polling and checks once, and a ready result stops polling and closes the dialog after 1.5
 * seconds. Closing always reaches CleanupResources through OnClosed, which stops and disposes the
 * timer.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media.Imaging;
using ZenbeTro.Helpers;
using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace ZenbeTro.Dialogs
{
    /// <summary>
    ///     Interaction logic for BluetoothLEStatusDialog.xaml
    /// </summary>
    public partial class BluetoothLEStatusDialog : Window
    {
        /// <summary>
        /// Written only by a completed check; CloseButton_Click returns it as DialogResult, and
        /// BleAvailable exposes it to the caller.
        /// </summary>
        private bool _bleAvailable;
        private Timer _statusCheckTimer;
        /// <summary>
        /// Gates timer ticks: a tick that fires after StopAutoChecking sees false and returns
        /// without checking.
        /// </summary>
        private bool _autoCheckingEnabled;
        private string _statusMessage = "";
        private readonly object _checkLock = new();
        /// <summary>
        /// Elapsed reads this without the lock only as an early skip; the check-and-set that
        /// actually blocks overlapping checks is done under _checkLock.
        /// </summary>
        private bool _isChecking;

        public bool BleAvailable => _bleAvailable;

        public BluetoothLEStatusDialog()
        {
            // Must come first, because the check started below writes to named controls such as
            // TitleText.
            InitializeComponent();
            InitializeAutoCheckTimer();
            CheckBluetoothStatus();
        }

        private void InitializeAutoCheckTimer()
        {
            // Create a timer to automatically check for BLE availability
            _statusCheckTimer = new Timer(3000); // Check every 3 seconds
            // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, which
            // is why the handler goes through Dispatcher.
            _statusCheckTimer.Elapsed += StatusCheckTimer_Elapsed;
            // AutoReset true keeps the event firing every 3000 ms until Stop is called.
            _statusCheckTimer.AutoReset = true;
        }

        /// <summary>
        /// As an async void handler, an exception escaping it would not be observed by any caller,
        /// so the whole body is wrapped and even the logging call is guarded.
        /// </summary>
        private async void StatusCheckTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            try
            {
                if (!_autoCheckingEnabled || _isChecking)
                {
                    return;
                }

                // Hops to the UI thread because the check sets control text; errors raised by the
                // check itself are handled inside CheckBluetoothStatusAsyncSafe.
                await Dispatcher.InvokeAsync(async () => await CheckBluetoothStatusAsyncSafe());
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"StatusCheckTimer_Elapsed failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Called from the constructor and from Retry without being awaited, so those callers
        /// return before the check finishes.
        /// </summary>
        private async void CheckBluetoothStatus()
        {
            try
            {
                await Dispatcher.InvokeAsync(async () => await CheckBluetoothStatusAsyncSafe());
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"CheckBluetoothStatus failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// A lock cannot span an await, so the flag is set in one short lock and cleared in
        /// another; a caller arriving while a check runs returns at once, so a timer tick during a
        /// manual retry is dropped rather than queued.
        /// </summary>
        private async Task CheckBluetoothStatusAsyncSafe()
        {
            lock (_checkLock)
            {
                if (_isChecking)
                {
                    return;
                }
                _isChecking = true;
            }

            try
            {
                await CheckBluetoothStatusAsync();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error in CheckBluetoothStatusAsyncSafe: {ex.Message}");
                ShowErrorState($"Unable to check Bluetooth status: {ex.Message}");
            }
            finally
            {
                // Runs even after a failure, so later ticks and retries are not blocked forever.
                lock (_checkLock)
                {
                    _isChecking = false;
                }
            }
        }

        /// <summary>
        /// Must run on the UI thread, since it sets control text before and after the await. The
        /// "checking" text stays visible until WindowsBluetoothAvailability.ReadAsync returns.
        /// </summary>
        private async Task CheckBluetoothStatusAsync()
        {
            try
            {
                // Update UI to show checking status
                TitleText.Text = "Checking Bluetooth Status...";
                SubtitleText.Text = "Please wait while we check your Bluetooth configuration.";
                MessageText.Text =
                    "Checking Bluetooth Low Energy availability...";

                // Check BLE status using the helper method
                var availability = await Services.WindowsBluetoothAvailability.ReadAsync();
                // Only BluetoothAvailability.Ready counts as available; for Ready the pair is
                // (true, "Bluetooth Low Energy status: Ready."), and any other value gives false
                // with that value's name in the message.
                var (isAvailable, message) = (availability == Services.BluetoothAvailability.Ready,
                    $"Bluetooth Low Energy status: {availability}.");
                _bleAvailable = isAvailable;
                _statusMessage = message;

                // Update UI based on status
                UpdateUIForStatus(isAvailable, message);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error checking Bluetooth status in dialog: {ex.Message}");
                ShowErrorState($"Unable to check Bluetooth status: {ex.Message}");
            }
        }

        private void UpdateUIForStatus(bool isAvailable, string message)
        {
            if (isAvailable)
            {
                // Success state
                TitleText.Text = "Bluetooth Ready";
                SubtitleText.Text = "Bluetooth Low Energy is working correctly.";
                MessageText.Text = $"{message}\n\nYou can now use Sysanix to connect to your battery management device.";

                // Update icon to success
                SetStatusIcon(true);

                // Stop auto-checking since we're done
                StopAutoChecking();

                // Auto-close after a short delay to provide visual feedback
                Task.Delay(1500).ContinueWith(_ =>
                {
                    // The ContinueWith callback runs off the UI thread, so setting DialogResult
                    // and closing are marshalled back through the dispatcher.
                    Dispatcher.InvokeAsync(() =>
                    {
                        CleanupResources();
                        DialogResult = true;
                        Close();
                    });
                });
            }
            else
            {
                // Warning/Error state
                TitleText.Text = "Bluetooth Issue Detected";
                SubtitleText.Text = "Bluetooth Low Energy is not available.";
                MessageText
                    .Text = $"{message}\n\nTo use Sysanix, you need:\n• Bluetooth hardware that supports Low Energy\n• Bluetooth enabled in system settings\n• Bluetooth Low Energy functionality\n\nPlease check your Bluetooth settings and try again.";

                // Update icon to warning
                SetStatusIcon(false);

                // Show action buttons
                SettingsButton.Visibility = Visibility.Visible;
                // On failure the user gets Settings, Retry and Continue; RetryButton_Click hides
                // them again before rechecking, so this branch restores them if the new check also
                // fails.
                RetryButton.Visibility = Visibility.Visible;
                ContinueButton.Visibility = Visibility.Visible;
                ContinueButton.Content = "Continue Anyway";
                CloseButton.Content = "Close";
            }
        }

        private void SetStatusIcon(bool success)
        {
            // After a failed load hides the icon, no code here makes it visible again; Hidden
            // keeps its layout space, unlike Collapsed.
            try
            {
                // Try to load icons, but gracefully handle if they don't exist
                var successIconPath = "pack://application:,,,/Images/success_icon.png";
                var warningIconPath = "pack://application:,,,/Images/warning_icon.png";

                var iconPath = success ? successIconPath : warningIconPath;
                StatusIcon.Source = new BitmapImage(new Uri(iconPath));
            }
            catch
            {
                // If icons don't exist, hide the image and keep it simple
                StatusIcon.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Shows only Retry and leaves polling as it was, so a running timer keeps checking in the
        /// background.
        /// </summary>
        private void ShowErrorState(string errorMessage)
        {
            TitleText.Text = "Error";
            SubtitleText.Text = "Unable to check Bluetooth status.";
            MessageText.Text = errorMessage;

            // Show warning icon
            SetStatusIcon(false);

            // Show retry option
            RetryButton.Visibility = Visibility.Visible;
            CloseButton.Content = "Close";
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Open Windows Bluetooth settings
                var processInfo = new ProcessStartInfo
                {
                    FileName = "ms-settings:bluetooth",
                    UseShellExecute = true
                };
                // A URI such as ms-settings:bluetooth can only be opened through the shell, which
                // is why UseShellExecute is true; if this throws, auto-checking is not started.
                Process.Start(processInfo);

                // Start automatically checking for Bluetooth changes
                StartAutoChecking();

                // Update UI to show auto-checking is active
                SubtitleText.Text =
                    "We've opened Bluetooth settings for you. We'll automatically check when Bluetooth becomes available.";
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error opening Bluetooth settings: {ex.Message}");
                MessageBox.Show(
                    "Unable to open Bluetooth settings. Please open Settings manually and navigate to Devices > Bluetooth.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The null check matters because CleanupResources disposes and nulls the timer, after
        /// which starting or stopping does nothing.
        /// </summary>
        private void StartAutoChecking()
        {
            if (_statusCheckTimer == null)
            {
                return;
            }

            _autoCheckingEnabled = true;
            _statusCheckTimer.Start();
            LoggingHelper.Log("Started auto-checking BLE status");
        }

        private void StopAutoChecking()
        {
            if (_statusCheckTimer == null)
            {
                return;
            }

            _autoCheckingEnabled = false;
            _statusCheckTimer.Stop();
            LoggingHelper.Log("Stopped auto-checking BLE status");
        }

        /// <summary>
        /// Hiding the buttons first lets UpdateUIForStatus decide what to show again; if the check
        /// ends in ShowErrorState instead, only Retry comes back.
        /// </summary>
        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Hide action buttons during retry
                SettingsButton.Visibility = Visibility.Collapsed;
                RetryButton.Visibility = Visibility.Collapsed;
                ContinueButton.Visibility = Visibility.Collapsed;

                // Stop auto-checking before checking manually
                StopAutoChecking();

                // Check status again
                CheckBluetoothStatus();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error in RetryButton_Click: {ex.Message}");
                ShowErrorState($"Unable to retry Bluetooth check: {ex.Message}");
            }
        }

        /// <summary>
        /// Continue returns true whether or not BLE was found, and still closes with true if
        /// cleanup throws.
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CleanupResources();
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error in ContinueButton_Click: {ex.Message}");
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Returns whether the last completed check found BLE ready, or false if cleanup throws.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CleanupResources();
                DialogResult = _bleAvailable;
                Close();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error in CloseButton_Click: {ex.Message}");
                DialogResult = false;
                Close();
            }
        }

        /// <summary>
        /// Can run more than once, for example from a button handler and then from OnClosed; the
        /// second call finds the timer null and only repeats the no-op stop.
        /// </summary>
        private void CleanupResources()
        {
            try
            {
                StopAutoChecking();
                if (_statusCheckTimer != null)
                {
                    _statusCheckTimer.Dispose();
                    _statusCheckTimer = null;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error during cleanup: {ex.Message}");
            }
        }

        /// <summary>
        /// Covers closes that bypass the buttons, such as the window's title-bar close, so the
        /// timer never keeps firing against a closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            CleanupResources();
            base.OnClosed(e);
        }
    }
}
