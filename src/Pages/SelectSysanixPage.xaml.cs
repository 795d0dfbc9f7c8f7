using ZenbeTro.Common;
using ZenbeTro.CustomControls;
using ZenbeTro.Dialogs;
using ZenbeTro.Extensions;
using ZenbeTro.Helpers;
using ZenbeTro.Models;
using ZenbeTro.Services;
using ZenbeTro.Services.Layout;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ZenbeTro.Pages
{
    /// <summary>
    /// Redesigned SelectSysanixPage with modern UI and improved scanning workflow
    /// </summary>
    public partial class SelectSysanixPage : Page, INotifyPropertyChanged
    {
        private enum ScannerState
        {
            WaitingToStart,      // Initial state - "Plug in to your Sysanix to start"
            ConnectingToLast,    // "Reconnecting to your last device..."
            Scanning,
            Connecting,          // "Connecting to [Device Name]"
            Testing,            // "Establishing secure connection..."
            Connected,          // "Connected to [Device Name]"
            Disconnected,       // "Connection lost"
            Failed              // "Connection failed"
        }

        private ScannerState _currentScannerState = ScannerState.WaitingToStart;
        private readonly IDeviceScannerStatusHandler _deviceScannerStatusHandler;
        private readonly IScanManager _scanManager;
        private readonly IDeviceManager _deviceManager;
        private readonly ISystemEventsService _systemEventsService;

        private readonly IControlManager _controlManager;

        private readonly VariablesSingleton vars = VariablesSingleton.Instance;

        // Make SignalStrengthStatusMessage bindable
        private string signalStrengthStatusMessage;

        public ObservableCollection<FoundDevice> FoundDevices { get; private set; } = new ObservableCollection<FoundDevice>();
        private List<FoundDevice> HiddenDevices = new List<FoundDevice>();
        public bool ConnectingToSysanix { get; private set; }

        private readonly IPageManager _pageManager;
        private FoundDevice _selectedDevice;
        private CancellationTokenSource autoScanCancellationTokenSource = null;
        private CancellationTokenSource autoConnectToFirstDeviceCancellationTokenSource = null;
        private CancellationTokenSource connectingToDeviceCancellationTokenSource;
        private CancellationTokenSource delayedAutoConnectTokenSource;
        private DispatcherTimer replugSuggestionTimer;
        private bool autoConnectRunning = false;
        private bool autoSetPageStateToScan;
        private bool manualScan;
        private bool busy = false;
        private bool connected = false;
        private bool wasAlreadyConnectingToADevice = false;
        private bool pendingAutoConnect;

        // Flag to prevent scanner state changes when navigating to main page
        private bool navigatingToMainPage = false;

        /// <summary>
        /// Set when the page loads while a device is already connected.
        /// </summary>
        private bool suppressAutoNavigateOnInitialConnected;

        private bool scanTriggeredByPowerState = false;
        private double SignalStrengthLimit
        {
            get
            {
                // The limit is -100 ("all devices") until the slider exists.
                return SignalStrengthSlider?.Value ?? -100;
            }
        }
        private double LastSignalStrengthLimit { get; set; }

        /// <summary>
        /// Timer to refresh devices from global array periodically
        /// </summary>
        private DispatcherTimer globalArrayRefreshTimer;

        /// <summary>
        /// True once the device handshake (Testing / Connecting) has begun; drives the
        /// auto-connect countdown.
        /// </summary>
        private bool _automaticPhaseActive;

        private readonly ScannerCountdown _autoConnectCountdown = new ScannerCountdown();
        private DispatcherTimer? _autoConnectCountdownTimer;
        private const int AutoConnectCountdownTickMs = 1000;

        /// <summary>
        /// Devices that exist only in HiddenDevices still count as found here.
        /// </summary>
        private bool AnyDevices { get { return (this.FoundDevices.Count > 0 || HiddenDevices.Count > 0); } }
        private ulong prefferedDeviceAddress { get { return _scanManager?.PrefferedDeviceAddress ?? 0; } }

        public string SignalStrengthStatusMessage
        {
            get { return signalStrengthStatusMessage; }
            set { signalStrengthStatusMessage = value; NotifyPropertyChanged("SignalStrengthStatusMessage"); }
        }

        public SelectSysanixPage(IPageManager pageManager, IDeviceScannerStatusHandler deviceScanner, IScanManager scanManager, IDeviceManager deviceManager, ISystemEventsService systemEventsService)
        {
            _pageManager = pageManager;
            _deviceScannerStatusHandler = deviceScanner;
            _scanManager = scanManager;
            _deviceManager = deviceManager;
            _systemEventsService = systemEventsService;
            _controlManager = deviceManager as IControlManager;

            InitializeComponent();
            DataContext = this;
            // Set in code: the Items setter is what hooks the list's CollectionChanged.
            ScanResults.Items = FoundDevices;
            AutoConnectCountdownGuidance.Text =
                "No need to tap anything. Pressing Scan or connecting manually starts the process over.";

            this.Loaded += OnPage_Loaded;
            this.Unloaded += OnPage_Unloaded;
            this.SizeChanged += (s, e) => ApplyDiscoverLayout();

            _discoverShellWatcher = new ShellViewportWatcher(ApplyDiscoverLayout);

            DiscoverViewport.SizeChanged += (s, e) => ApplyDiscoverLayout();
            _shopCardDismissed = ReadShopDismissed();

            // Initialize replug suggestion timer
            replugSuggestionTimer = new DispatcherTimer();
            replugSuggestionTimer.Interval = TimeSpan.FromSeconds(30);
            replugSuggestionTimer.Tick += ReplugSuggestionTimer_Tick;

            // Initialize global array refresh timer for real-time device list updates
            globalArrayRefreshTimer = new DispatcherTimer();
            globalArrayRefreshTimer.Interval = TimeSpan.FromMilliseconds(250); // Refresh every 250ms for near real-time updates
            globalArrayRefreshTimer.Tick += GlobalArrayRefreshTimer_Tick;

            // Setup back button to use PageManager navigation
            if (ScannerHeader != null)
            {
                ScannerHeader.BackButtonCommand = () => _pageManager.Back();
            }
        }

        #region New Redesigned State Management

        /// <summary>
        /// Update the scanner state and update UI accordingly
        /// </summary>
        private void UpdateScannerState(ScannerState newState)
        {
            // CRITICAL: Block all state changes when connected or navigating to main page
            // This prevents old scan messages from overriding the connected state
            if (connected || navigatingToMainPage)
            {
                if (newState != ScannerState.Connected)
                {
                    LoggingHelper.Log($"Blocking state change to {newState} - already connected/navigating", "SelectSysanixPage");
                    return;
                }
            }

            // Don't override Scanning state if BLE scanner is actively scanning
            // This prevents status messages from overriding the scanning state
            try
            {
                // Idle is never shown while the BLE engine still reports scanning. The request is
                // turned into Scanning instead.
                if (newState == ScannerState.WaitingToStart &&
                    App.BLEScanEngine != null &&
                    App.BLEScanEngine.IsScanning)
                {
                    // BLE scanner is still scanning, don't change the state
                    newState = ScannerState.Scanning;
                }
            }
            catch { }

            // When the state is unchanged, this returns before panels are rebuilt and before the
            // countdown is refreshed.
            if (_currentScannerState == newState) return;

            _currentScannerState = newState;

            // The automatic phase only lasts through Testing and Connecting.
            if (newState != ScannerState.Testing && newState != ScannerState.Connecting)
            {
                _automaticPhaseActive = false;
            }

            // Ensure all UI updates happen on the UI thread
            DispatchOnUI(() =>
            {
                // Hide ALL panels first
                IdleStatePanel.Visibility = Visibility.Collapsed;
                ActiveStatePanel.Visibility = Visibility.Collapsed;
                ConnectedStatePanel.Visibility = Visibility.Collapsed;
                DeviceListSection.Visibility = Visibility.Collapsed;
                SignalFilterSection.Visibility = Visibility.Collapsed;

                switch (newState)
                {
                    case ScannerState.WaitingToStart:
                        SetWaitingToStartState();
                        break;

                    case ScannerState.ConnectingToLast:
                        SetConnectingToLastState();
                        break;

                    case ScannerState.Scanning:
                        SetScanningState();
                        break;

                    case ScannerState.Connecting:
                        SetConnectingState();
                        break;

                    case ScannerState.Testing:
                        SetTestingState();
                        break;

                    case ScannerState.Connected:
                        SetConnectedState();
                        break;

                    case ScannerState.Disconnected:
                        SetDisconnectedState();
                        break;

                    case ScannerState.Failed:
                        SetFailedState();
                        break;
                }

                RefreshDiscoverActions();
                RefreshAutoConnectCountdown();
            });
        }

        private void SetWaitingToStartState()
        {
            IdleStatePanel.Visibility = Visibility.Visible;
            IdleStatusText.Text = "Plug in to your Sysanix to start";
            StatusSubtitle.Text = "Tap 'Start Scanning' to begin device discovery";
            SetScanButtonLabel("Start Scanning", badged: true);
            ScanButton.Visibility = Visibility.Visible;
            StopButton.Visibility = Visibility.Collapsed;
            AnimatedBackground.Visibility = Visibility.Collapsed;

            // Hide replug suggestion
            replugSuggestionTimer?.Stop();
            ReplugSuggestionText.Visibility = Visibility.Collapsed;
        }

        private void SetConnectingToLastState()
        {
            ActiveStatePanel.Visibility = Visibility.Visible;
            ActiveStatusText.Text = "Reconnecting to your last device...";
            StatusSubtitle.Text = "Attempting to reconnect to your last device";

            // Set spinner colors for reconnecting (orange/gold)
            SetSpinnerColors(Colors.Orange, Colors.Gold);
            ModernSpinnerComponent.IsSpinning = ShellThemeHelper.AnimationsEnabled;

            // Update animated text component - hide it and just show our custom text
            AnimatedScanningTextComponent.Visibility = Visibility.Collapsed;
            ActiveStatusText.Visibility = Visibility.Visible;

            ScanButton.Visibility = Visibility.Collapsed;
            StopButton.Visibility = Visibility.Visible;
            SetAnimatedBackground(Colors.Orange);
        }

        private void SetScanningState()
        {
            // Hide detection state and show active scanning state
            ActiveStatePanel.Visibility = Visibility.Visible;

            // Set spinner colors for scanning (blue/teal)
            SetSpinnerColors(Color.FromRgb(0, 191, 255), Color.FromRgb(0, 139, 139));
            ModernSpinnerComponent.IsSpinning = ShellThemeHelper.AnimationsEnabled;

            // Start replug suggestion timer
            ReplugSuggestionText.Visibility = Visibility.Collapsed;
            replugSuggestionTimer?.Stop();
            replugSuggestionTimer?.Start();

            // Update animated text component to show Sysanix - Scanning in blue
            AnimatedScanningTextComponent.Visibility = Visibility.Visible;
            AnimatedScanningTextComponent.IsAnimating = ShellThemeHelper.AnimationsEnabled;
            AnimatedScanningTextComponent.SetGradientColors(Color.FromRgb(0, 191, 255), Color.FromRgb(0, 139, 139));

            // Hide the separate ActiveStatusText since we're using AnimatedScanningTextComponent
            ActiveStatusText.Visibility = Visibility.Collapsed;
            StatusSubtitle.Text = "";

            ScanButton.Visibility = Visibility.Collapsed;
            StopButton.Visibility = Visibility.Visible;
            SetAnimatedBackground(Color.FromRgb(0, 191, 255));

            // Show the signal filter while scanning.
            SignalFilterSection.Visibility = Visibility.Visible;
        }

        private void SetConnectingState(string deviceName = null)
        {
            ActiveStatePanel.Visibility = Visibility.Visible;

            // Show the device name when it is known
            if (!string.IsNullOrEmpty(deviceName))
            {
                ActiveStatusText.Text = $"Connecting to {deviceName}";
            }
            else
            {
                ActiveStatusText.Text = "Connecting...";
            }
            StatusSubtitle.Text = "Establishing Bluetooth connection";

            // Set spinner colors for connecting (green)
            SetSpinnerColors(Color.FromRgb(50, 205, 50), Color.FromRgb(152, 251, 152));
            ModernSpinnerComponent.IsSpinning = ShellThemeHelper.AnimationsEnabled;

            // Hide animated text component during connecting state
            AnimatedScanningTextComponent.Visibility = Visibility.Collapsed;
            AnimatedScanningTextComponent.IsAnimating = false;

            // Show our custom ActiveStatusText for connecting state
            ActiveStatusText.Visibility = Visibility.Visible;

            ScanButton.Visibility = Visibility.Collapsed;
            StopButton.Visibility = Visibility.Visible;
            SetAnimatedBackground(Color.FromRgb(50, 205, 50));
        }

        private void SetTestingState()
        {
            ActiveStatePanel.Visibility = Visibility.Visible;
            ActiveStatusText.Text = "Establishing secure connection...";
            StatusSubtitle.Text = "Verifying device compatibility and optimizing connection";

            // Hide animated text component during testing state
            if (AnimatedScanningTextComponent != null)
            {
                AnimatedScanningTextComponent.Visibility = Visibility.Collapsed;
                AnimatedScanningTextComponent.IsAnimating = false;
            }

            // Show our custom ActiveStatusText for testing state
            if (ActiveStatusText != null)
            {
                ActiveStatusText.Visibility = Visibility.Visible;
            }

            if (FoundDevices.Any())
                DeviceListSection.Visibility = Visibility.Visible;
            // Set spinner colors for testing (purple/pink)
            SetSpinnerColors(Color.FromRgb(147, 112, 219), Color.FromRgb(255, 192, 203));
            ModernSpinnerComponent.IsSpinning = ShellThemeHelper.AnimationsEnabled;

            ScanButton.Visibility = Visibility.Collapsed;
            StopButton.Visibility = Visibility.Collapsed;
            SetAnimatedBackground(Color.FromRgb(147, 112, 219));
        }

        private void SetConnectedState()
        {
            ConnectedStatePanel.Visibility = Visibility.Visible;

            // Stop all animations and spinning IMMEDIATELY to prevent animation overrides
            ModernSpinnerComponent.IsSpinning = false;
            AnimatedScanningTextComponent.IsAnimating = false;
            AnimatedScanningTextComponent.Visibility = Visibility.Collapsed;

            // Ensure ScanButton remains hidden after successful connection
            ScanButton.Visibility = Visibility.Collapsed;
            StopButton.Visibility = Visibility.Collapsed;
            AnimatedBackground.Visibility = Visibility.Collapsed;

            // Cancel any ongoing replug suggestion timer when connected
            replugSuggestionTimer?.Stop();
            ReplugSuggestionText.Visibility = Visibility.Collapsed;

            StopGlobalArrayRefresh();

            // Show full ConnectedStatePanel for steady-state display
            ConnectedStatePanel.Visibility = Visibility.Visible;

            // Get current device name for disconnect functionality
            var deviceName = GetConnectedDeviceName();
            ConnectedStatusText.Text = !string.IsNullOrEmpty(deviceName) ? $"Connected to {deviceName}" : "Connected to Sysanix";

            StatusSubtitle.Text = "Your device is connected and charging is being managed";

            // Update UI elements - ensure spinner is completely stopped
            ModernSpinnerComponent.IsSpinning = false;
            AnimatedScanningTextComponent.IsAnimating = false;
            AnimatedScanningTextComponent.Visibility = Visibility.Collapsed;
            SetScanButtonLabel("Disconnect");
            ScanButton.Visibility = Visibility.Visible;
            StopButton.Visibility = Visibility.Collapsed;
            AnimatedBackground.Visibility = Visibility.Collapsed;

            if (!suppressAutoNavigateOnInitialConnected)
            {
                LoggingHelper.Log("SelectSysanixPage: Connected state set, navigation will be triggered by MainWindow after ControlEngine is ready");
            }
        }

        private void SetDisconnectedState()
        {
            IdleStatePanel.Visibility = Visibility.Visible;
            IdleStatusText.Text = "Connection lost";
            StatusSubtitle.Text = "Connection lost - check device power and proximity";

            SetScanButtonLabel("Retry Scanning", badged: true);
            ScanButton.Visibility = Visibility.Visible;
            StopButton.Visibility = Visibility.Collapsed;
            AnimatedBackground.Visibility = Visibility.Collapsed;
        }

        private void SetFailedState()
        {
            IdleStatePanel.Visibility = Visibility.Visible;
            IdleStatusText.Text = "Connection failed";
            IdleStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B));
            StatusSubtitle.Text = "Connection failed - try moving closer to device";

            if (FoundDevices.Count > 0)
                DeviceListSection.Visibility = Visibility.Visible;

            SetScanButtonLabel("Retry Scanning", badged: true);
            ScanButton.Visibility = Visibility.Visible;
            StopButton.Visibility = Visibility.Collapsed;
            AnimatedBackground.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Set spinner colors dynamically
        /// </summary>
        private void SetSpinnerColors(Color primary, Color secondary)
        {
            ModernSpinnerComponent.PrimaryColor = primary;
            ModernSpinnerComponent.SecondaryColor = secondary;
        }

        /// <summary>
        /// Set animated background gradient based on state
        /// </summary>
        private void SetAnimatedBackground(Color color)
        {
            AnimatedBackground.Fill = new SolidColorBrush(color);
            AnimatedBackground.Visibility = Visibility.Visible;

            // Create pulsing animation
            var pulseAnimation = new DoubleAnimation
            {
                From = 0.05,
                To = 0.15,
                Duration = TimeSpan.FromSeconds(2),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

            // The animation is cleared with null before Opacity is set. A running animation would
            // otherwise override the local value.
            if (!ShellThemeHelper.AnimationsEnabled)
            {
                AnimatedBackground.BeginAnimation(OpacityProperty, null);
                AnimatedBackground.Opacity = 0.1;
                return;
            }

            AnimatedBackground.BeginAnimation(OpacityProperty, pulseAnimation);
        }

        #endregion
        /// <summary>
        /// Automatic connect window: not during full pairing (<see cref="ConnectingToSysanix"/>).
        /// </summary>
        private void BeginAutomaticPhase()
        {
            // No automatic countdown runs while a user-chosen connection is in progress.
            if (ConnectingToSysanix)
            {
                return;
            }

            _automaticPhaseActive = true;
            DispatchOnUI(RefreshAutoConnectCountdown);
        }

        private void EndAutomaticPhase()
        {
            _automaticPhaseActive = false;
            DispatchOnUI(RefreshAutoConnectCountdown);
        }

        private void RefreshAutoConnectCountdown()
        {
            bool show = _automaticPhaseActive &&
                        !connected &&
                        !navigatingToMainPage &&
                        (_currentScannerState == ScannerState.Testing ||
                         _currentScannerState == ScannerState.Connecting);

            // When Sync returns false the countdown is off. The timer is released and the panel is
            // cleared.
            if (!_autoConnectCountdown.Sync(show, DateTime.UtcNow))
            {
                StopAutoConnectCountdownTimer();
                AutoConnectCountdownPanel.Visibility = Visibility.Collapsed;
                AutoConnectCountdownTitle.Text = string.Empty;
                return;
            }

            AutoConnectCountdownPanel.Visibility = Visibility.Visible;
            UpdateAutoConnectCountdownText();
            StartAutoConnectCountdownTimer();
        }

        private void UpdateAutoConnectCountdownText()
        {
            AutoConnectCountdownTitle.Text = _autoConnectCountdown.Title(DateTime.UtcNow) ?? string.Empty;
        }

        private void StartAutoConnectCountdownTimer()
        {
            // The timer is created once per countdown, so repeated refreshes do not stack tick
            // handlers.
            if (_autoConnectCountdownTimer != null)
            {
                return;
            }

            _autoConnectCountdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(AutoConnectCountdownTickMs)
            };
            _autoConnectCountdownTimer.Tick += AutoConnectCountdownTimer_Tick;
            _autoConnectCountdownTimer.Start();
        }

        private void StopAutoConnectCountdownTimer()
        {
            if (_autoConnectCountdownTimer == null)
            {
                return;
            }

            _autoConnectCountdownTimer.Stop();
            _autoConnectCountdownTimer.Tick -= AutoConnectCountdownTimer_Tick;
            _autoConnectCountdownTimer = null;
        }

        private void AutoConnectCountdownTimer_Tick(object? sender, EventArgs e)
        {
            UpdateAutoConnectCountdownText();
        }

        private void DeviceScanner_OnStatusMessageChanged(object sender, StatusMessageArgs<string> e)
        {
            e.Received = true;

            DispatchOnUI(() =>
            {
                // Ignore status lines once navigation to the main page has started.
                if (navigatingToMainPage)
                {
                    return;
                }

                string content = e.Content ?? string.Empty;

                // These outcomes mean the handshake has ended. The countdown is stopped before the
                // state checks below run.
                if (content.Contains("Disconnected") ||
                    content.Contains("Connection lost") ||
                    content.Contains("No valid") ||
                    content.Contains("Device testing timed out"))
                {
                    EndAutomaticPhase();
                }

                // Update reconnection badge based on message
                if (content.Contains("Reconnecting", StringComparison.OrdinalIgnoreCase))
                {
                    if (ReconnectionBadge != null)
                        ReconnectionBadge.Visibility = Visibility.Visible;
                }
                else if (content.Contains("Reconnected", StringComparison.OrdinalIgnoreCase) ||
                         content.Contains("Reconnect failed", StringComparison.OrdinalIgnoreCase) ||
                         content.Contains("Connection failed", StringComparison.OrdinalIgnoreCase) ||
                         content.Contains("Connected", StringComparison.OrdinalIgnoreCase) ||
                         content.Contains("Scanning", StringComparison.OrdinalIgnoreCase) ||
                         content.Contains("Connecting", StringComparison.OrdinalIgnoreCase) ||
                         content.Contains("Disconnected", StringComparison.OrdinalIgnoreCase))
                {
                    if (ReconnectionBadge != null)
                        ReconnectionBadge.Visibility = Visibility.Collapsed;
                }

                // Show Connected when the engine reports a connection, except while testing.
                if (IsDeviceConnected() &&
                    _currentScannerState != ScannerState.Testing &&
                    !e.Content.Contains("Testing") &&
                    !e.Content.Contains("testing"))
                {
                    UpdateScannerState(ScannerState.Connected);
                    return;
                }

                if (e.Content.Contains("✅ Connected"))
                {
                    UpdateScannerState(ScannerState.Connected);
                    return;
                }

                // Check for testing messages (highest priority for phase updates)
                if (e.Content.Contains("Testing") || e.Content.Contains("⚡") || e.Content.Contains("testing"))
                {
                    BeginAutomaticPhase();
                    UpdateScannerState(ScannerState.Testing);
                    return;
                }

                // This sets the state field directly and bypasses UpdateScannerState. Panels are
                // therefore not reset, and the device name reaches the label.
                if ((e.Content.Contains("Attempting to connect to device:")))
                {
                    // Extract device name from the message for better UX
                    string deviceName = ExtractDeviceNameFromConnectingMessage(e.Content);
                    // The field is set before SetConnectingState, so the countdown refresh in
                    // BeginAutomaticPhase sees Connecting.
                    _currentScannerState = ScannerState.Connecting;
                    SetConnectingState(deviceName);
                    BeginAutomaticPhase();
                    return;
                }

                if (e.Content.Contains("Connecting"))
                {
                    UpdateScannerState(ScannerState.Connecting);
                    return;
                }

                if (e.Content.Contains("Scanning"))
                {
                    UpdateScannerState(ScannerState.Scanning);
                    return;
                }
            });
        }

        /// <summary>
        /// Handle device removal requests from AutoScanStage
        /// </summary>
        private void DeviceScanner_OnDeviceRemovalRequested(object sender, StatusMessageArgs<string> e)
        {
            e.Received = true;

            string deviceAddress = e.Content ?? string.Empty;

            LoggingHelper.Log($"Device removal requested for address: {deviceAddress}");

            try
            {
                // Remove device from global array
                // Convert the address BluetoothEngine.MacToHex printed back to ulong for removal
                string cleanHex = deviceAddress.Replace(":", "").Replace("-", "").ToUpper();
                if (BluetoothEngine.TryParseMac(deviceAddress, out ulong addressValue))
                {
                    vars.RemoveDeviceFromGlobalResults(addressValue);
                    LoggingHelper.Log($"Removed device {deviceAddress} (0x{addressValue:X12}) from global scan results");

                    // Refresh the local device list
                    RefreshDevicesFromGlobalArray();
                }
                else
                {
                    LoggingHelper.Log($"Failed to parse device address for removal: {deviceAddress} -> {cleanHex}");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error removing device from global array: {ex.Message}");
            }
        }
        private void SetPageState(ScannerState state, bool refresh = false)
        {
            UpdateScannerState(state);
        }

        private void SetDeviceNotFoundState()
        {
            _scanManager?.StopDeviceScan();

            UpdateScannerState(ScannerState.WaitingToStart);
        }

        private void SetDeviceNotConnected()
        {
            UpdateScannerState(ScannerState.Disconnected);
        }

        private void SetDeviceScanningState()
        {
            // Clear old results before starting a new scan session
            DispatchOnUI(() => ClearDevices());

            scanTriggeredByPowerState = false; // Manual scan, not power state triggered
            UpdateScannerState(ScannerState.Scanning);

            // Start periodic refresh from global array for real-time updates
            StartGlobalArrayRefresh();

            try
            {
                var scanSvc = _scanManager;
                if (scanSvc != null)
                {
                    scanSvc.StartDeviceScan();
                }
                else
                {
                    LoggingHelper.Log("Scan manager is not available. Cannot start scan.", "SelectSysanixPage");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Failed to start device scan: {ex}", "SelectSysanixPage");
            }
        }

        private void SetDeviceFoundResultsState()
        {
            // CRITICAL: Block device list updates if already connected
            if (_currentScannerState == ScannerState.Connected || IsDeviceConnected())
            {
                LoggingHelper.Log("Skipping device list display - already connected", "SelectSysanixPage");
                return;
            }

            DispatchOnUI(() =>
            {
                DeviceListSection.Visibility = Visibility.Visible;
            });

            if (!AnyDevices)
            {
                UpdateScannerState(ScannerState.Scanning);
            }
        }

        private void SetConnectingToDeviceState()
        {
            DispatchOnUI(() =>
            {
                DeviceListSection.Visibility = Visibility.Visible;
                ScanResults.ConnectingDevicePosition = FoundDevices.IndexOf(_selectedDevice);
            });

            // The field is set directly, as in the status handler, so the device list stays
            // visible beside the connecting text.
            _currentScannerState = ScannerState.Connecting;
            SetConnectingState(_selectedDevice?.DeviceName);

            // A second call while a connection is already running only refreshes the UI and does
            // not start another attempt.
            if (ConnectingToSysanix)
            {
                LoggingHelper.Log("Was already connecting to the selected device", "SelectSysanixPage");
                return;
            }

            // A new token source is made for each attempt. SelectDevice's CancelOperations cancels
            // and disposes the previous one first.
            connectingToDeviceCancellationTokenSource = new CancellationTokenSource();
            CancellationToken ct = connectingToDeviceCancellationTokenSource.Token;

            lock (connectingToDeviceCancellationTokenSource)
                ConnectingToSysanix = true;

            // Stop scanning when connecting to a specific device
            _scanManager?.StopDeviceScan();

            Task.Run(async () =>
            {
                bool result = false;
                try
                {
                    // The attempt is limited to 30000 ms (30 s).
                    result = await _deviceManager.ConnectToDeviceAsync(_selectedDevice.ScanResult, ct)
                        .RunWithTimeout(connectingToDeviceCancellationTokenSource, 30000);

                    // After a failure that was not cancelled, a 500 ms pause comes before the UI
                    // is reset.
                    if (result == false)
                    {
                        if (!ct.IsCancellationRequested)
                            await Task.Delay(TimeSpan.FromMilliseconds(500));
                    }
                    else
                    {
                        LoggingHelper.Log("Confirmed device: " + _selectedDevice.DeviceMAC);

                        DispatchOnUI(() =>
                        {
                            // The connected flag guards against a second success path, for example
                            // from the status handler, repeating this teardown.
                            if (connected)
                                return;

                            // Set connected and stop scanning immediately
                            connected = true;
                            // This is set together with connected, so UpdateScannerState rejects
                            // every later non-Connected state.
                            navigatingToMainPage = true; // Set immediately to prevent any scan message updates

                            // Stop all scanning operations immediately
                            _scanManager?.StopDeviceScan();

                            // Stop all animations and spinning immediately
                            ModernSpinnerComponent.IsSpinning = false;
                            AnimatedScanningTextComponent.IsAnimating = false;
                            AnimatedScanningTextComponent.Visibility = Visibility.Collapsed;

                            // Hide all panels immediately
                            IdleStatePanel.Visibility = Visibility.Collapsed;
                            ActiveStatePanel.Visibility = Visibility.Collapsed;
                            ConnectedStatePanel.Visibility = Visibility.Collapsed;
                            DeviceListSection.Visibility = Visibility.Collapsed;
                            SignalFilterSection.Visibility = Visibility.Collapsed;
                        });
                    }
                }
                catch (TaskCanceledException)
                {
                    LoggingHelper.Log("Device connection was cancelled", "SelectSysanixPage");
                }

                // The pairing flag is cleared on the UI thread in every outcome, so a new
                // selection can start a connection.
                DispatchOnUI(() =>
                {
                    ConnectingToSysanix = false;
                    _selectedDevice.Connecting = false;
                });

                if (ct.IsCancellationRequested)
                {
                    // Cancelled by something other than a new connection attempt
                    DispatchOnUI(() =>
                    {
                        // This flag is set when a new pick cancelled this attempt. The new attempt
                        // owns the UI, so no reset to idle is done here.
                        if (wasAlreadyConnectingToADevice)
                            return;

                        if (!navigatingToMainPage)
                        {
                            // Cancelled without choosing any of the connection options,
                            // continue in scanning mode where we left off
                            UpdateScannerState(ScannerState.WaitingToStart);
                        }
                    });
                }
                else if (result == false)
                {
                    // A device that failed to connect is dropped from the list, so auto-connect
                    // does not pick it again.
                    DispatchOnUI(() =>
                    {
                        FoundDevices.Remove(_selectedDevice);
                        _selectedDevice = null;

                        if (!navigatingToMainPage)
                        {
                            UpdateScannerState(ScannerState.WaitingToStart);
                        }
                    });
                }

                // The flag is cleared last, after the cancellation branch has read it.
                DispatchOnUI(() => wasAlreadyConnectingToADevice = false);
            });
        }

        private void ClearOldPageState()
        {
            // this function just clears old state of the page in case we opened this page after choosing not to connect to device

            DispatchOnUI(() =>
            {
                SetScanButtonLabel("Refresh");
                ScanButton.IsEnabled = true;
                ModernSpinnerComponent.IsSpinning = false;
                DeviceListSection.Visibility = Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Connect automatically while scanning: to the preferred device when it is listed,
        /// otherwise to the first (strongest) found device.
        /// </summary>
        private void DeviceAutoconnect()
        {
            if (autoConnectRunning)
                return;

            if (_currentScannerState == ScannerState.Connected || IsDeviceConnected())
            {
                LoggingHelper.Log("Skipping auto-connect - already connected", "SelectSysanixPage");
                return;
            }

            // With a preferred address set, auto-connect is skipped when that address is present
            // in both the visible and the hidden lists.
            if (prefferedDeviceAddress > 0)
            {
                bool missingFromFound = FoundDevices.FirstOrDefault(x => x.ScanResult.deviceAddress == prefferedDeviceAddress) == null;
                bool missingFromHidden = HiddenDevices.FirstOrDefault(x => x.ScanResult.deviceAddress == prefferedDeviceAddress) == null;
                if (!missingFromFound && !missingFromHidden)
                    return;
            }

            autoConnectToFirstDeviceCancellationTokenSource = new CancellationTokenSource();
            var ct = autoConnectToFirstDeviceCancellationTokenSource.Token;

            lock (autoConnectToFirstDeviceCancellationTokenSource)
                autoConnectRunning = true;

            Task.Run(() =>
            {
                try
                {
                    // The state is checked again on the worker thread, because it may have left
                    // Scanning after the task was queued.
                    if (ct.IsCancellationRequested || _currentScannerState != ScannerState.Scanning)
                    {
                        autoConnectRunning = false;
                        return;
                    }

                    List<FoundDevice> devices;
                    // The collection is snapshotted off the UI thread. A concurrent change throws
                    // InvalidOperationException, and that run is abandoned.
                    try
                    {
                        devices = FoundDevices.ToList();
                    }
                    catch (InvalidOperationException)
                    {
                        LoggingHelper.Log("DeviceAutoconnect: FoundDevices modified during snapshot, aborting", "SelectSysanixPage");
                        autoConnectRunning = false;
                        return;
                    }

                    if (prefferedDeviceAddress != 0)
                    {
                        var preferredDevice = devices.FirstOrDefault(x => x.ScanResult.deviceAddress == prefferedDeviceAddress);
                        if (preferredDevice != null)
                        {
                            SelectDevice(preferredDevice);
                            autoConnectRunning = false;
                            return;
                        }

                        LoggingHelper.Log("Device with preffered adress is no longer in the FoundDevices list", "SelectSysanixPage");
                    }

                    // Index 0 is the strongest device, because FoundDevices is kept in descending
                    // RSSI order.
                    if (devices.Count > 0)
                        SelectDevice(devices[0]);
                }
                catch (TaskCanceledException)
                {
                }

                // After a cancellation, the status text is refreshed including hidden devices.
                if (ct.IsCancellationRequested)
                    UpdateDevicesCount(true);

                autoConnectRunning = false;
            });
        }

        private void CancelDeviceConnection()
        {
            connectingToDeviceCancellationTokenSource?.Cancel();
        }

        private void CancelDeviceAutoconnect()
        {
            autoConnectToFirstDeviceCancellationTokenSource?.Cancel();
        }

        private void CancelDeviceScanning()
        {
            _scanManager?.StopDeviceScan();
        }

        #region Event Handlers
        /// <summary>
        /// The connected flags are reset on every load. The real engine state is then read below to
        /// choose the first view.
        /// </summary>
        private void OnPage_Loaded(object sender, RoutedEventArgs e)
        {
            SubscribeEvents();

            _discoverShellWatcher.Attach(this);
            ApplyDiscoverLayout();

            busy = false;
            connected = false; // Reset connection state
            scanTriggeredByPowerState = false; // Reset power state flag

            // Set initial state
            DispatchOnUI(() =>
            {
                LastSignalStrengthLimit = SignalStrengthLimit;

                // Check if already connected
                if (IsDeviceConnected())
                {
                    LoggingHelper.Log("SelectSysanixPage: Device already connected - showing connected state");
                    // This marks that the page opened on an existing connection, not on one made
                    // here.
                    suppressAutoNavigateOnInitialConnected = true;
                    UpdateScannerState(ScannerState.Connected);
                }
                else if (App.BLEScanEngine != null && App.BLEScanEngine.IsScanning)
                {
                    // BLE scanner is currently scanning, don't interrupt
                    UpdateScannerState(ScannerState.Scanning);
                }
                else
                {
                    // Not connected, not scanning - show waiting state
                    UpdateScannerState(ScannerState.WaitingToStart);
                }

                RefreshDiscoverActions();
            });
        }
        /// <summary>
        /// The cover is dismissed and events are unsubscribed first, so no callback reaches a page
        /// that is being torn down.
        /// </summary>
        private void OnPage_Unloaded(object sender, RoutedEventArgs e)
        {
            DismissManualCover();
            UnsubscribeEvents();
            _discoverShellWatcher.Detach();
            EndAutomaticPhase();
            CancelOperations();
            StopGlobalArrayRefresh();
            // This is cleared so the next visit can change state again.
            navigatingToMainPage = false; // Reset for next visit
        }

        private void SubscribeEvents()
        {
            try
            {
                // Subscribe to scanner-to-page status messages
                if (_deviceScannerStatusHandler != null)
                {
                    _deviceScannerStatusHandler.DeviceScannerStatusMessageChanged += DeviceScanner_OnStatusMessageChanged;
                    // Subscribe to device removal requests from AutoScanStage
                    _deviceScannerStatusHandler.DeviceRemovalRequested += DeviceScanner_OnDeviceRemovalRequested;
                }
                else
                {
                    LoggingHelper.Log("DeviceScannerStatusHandler is null; status messages will not be received.", "SelectSysanixPage");
                }

                if (_scanManager != null)
                {
                    _scanManager.ScanResultReceived += ScanManager_ScanResultReceived;
                }
                else
                {
                    LoggingHelper.Log("ScanManager is null; scan results will not be received.", "SelectSysanixPage");
                }

                // Subscribe to scan completion event
                if (App.BLEScanEngine != null)
                {
                    App.BLEScanEngine.OnScanFinished += BLEScanEngine_OnScanFinished;
                }
                else
                {
                    LoggingHelper.Log("BLEScanEngine is null; scan finished events will not be received.", "SelectSysanixPage");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Failed to subscribe to events: {ex}", "SelectSysanixPage");
            }
        }

        private void UnsubscribeEvents()
        {
            try
            {
                if (_deviceScannerStatusHandler != null)
                {
                    _deviceScannerStatusHandler.DeviceScannerStatusMessageChanged -= DeviceScanner_OnStatusMessageChanged;
                    _deviceScannerStatusHandler.DeviceRemovalRequested -= DeviceScanner_OnDeviceRemovalRequested;
                }
                if (_scanManager != null)
                {
                    _scanManager.ScanResultReceived -= ScanManager_ScanResultReceived;
                }
                if (App.BLEScanEngine != null)
                {
                    App.BLEScanEngine.OnScanFinished -= BLEScanEngine_OnScanFinished;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Failed to unsubscribe from events: {ex}", "SelectSysanixPage");
            }
        }

        /// <summary>
        /// Each token source is cancelled, disposed and set to null. A later check for null then
        /// means that no operation is pending.
        /// </summary>
        private void CancelOperations()
        {
            CancelDeviceScanning();
            EndAutomaticPhase();

            // Dispose cancellation token source instead of just cancelling
            if (autoScanCancellationTokenSource != null)
            {
                autoScanCancellationTokenSource.Cancel();
                autoScanCancellationTokenSource.Dispose();
                autoScanCancellationTokenSource = null;
            }
            if (autoConnectToFirstDeviceCancellationTokenSource != null)
            {
                autoConnectToFirstDeviceCancellationTokenSource.Cancel();
                autoConnectToFirstDeviceCancellationTokenSource.Dispose();
                autoConnectToFirstDeviceCancellationTokenSource = null;
            }
            if (connectingToDeviceCancellationTokenSource != null)
            {
                connectingToDeviceCancellationTokenSource.Cancel();
                connectingToDeviceCancellationTokenSource.Dispose();
                connectingToDeviceCancellationTokenSource = null;
            }
            if (delayedAutoConnectTokenSource != null)
            {
                delayedAutoConnectTokenSource.Cancel();
                delayedAutoConnectTokenSource.Dispose();
                delayedAutoConnectTokenSource = null;
            }

            pendingAutoConnect = false;
            // This clears the manual-scan mark that StartScanning set.
            App.IsManualScan = false;

            // Stop the replug suggestion timer; it is reused by the next scan
            replugSuggestionTimer?.Stop();
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region UI Event Handlers

        /// <summary>
        /// Check if device is already connected
        /// </summary>
        private bool IsDeviceConnected()
        {
            try
            {
                var engine = App.BluetoothEngine;
                return engine != null && engine.IsConnected;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error checking device connection status: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Get connected device name
        /// </summary>
        private string GetConnectedDeviceName()
        {
            try
            {
                var engine = App.BluetoothEngine;
                if (engine != null && engine.IsConnected)
                {
                    // Try to get device name from the engine's current device address
                    var deviceAddress = engine.currentDeviceAddress;
                    if (deviceAddress > 0)
                    {
                        // A device name is built from the address. Example: 0x1A2B3C4D5E6F becomes
                        // "1A2B3C4D5E6F", which gives "Sysanix 5E6F". Four hex digits or fewer
                        // are used whole.
                        var addressHex = deviceAddress.ToString("X");
                        // Format as device name if possible
                        return addressHex.Length > 4 ?
                            $"Sysanix {addressHex.Substring(addressHex.Length - 4)}" :
                            $"Sysanix {addressHex}";
                    }
                    return "Sysanix Device";
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Disconnect the currently connected device and return to the disconnected state
        /// </summary>
        private async void DisconnectCurrentDevice()
        {
            try
            {
                LoggingHelper.Log("SelectSysanixPage: Disconnect button clicked - initiating full disconnection", "SelectSysanixPage");
                // The flags are cleared before the state update. Otherwise UpdateScannerState
                // would block Disconnected.
                connected = false;
                navigatingToMainPage = false;

                var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    // Disconnected is shown before the await, so the UI responds while the main
                    // window tears the connection down.
                    UpdateScannerState(ScannerState.Disconnected);
                    await mainWindow.DisconnectFromDevice();
                    LoggingHelper.Log("SelectSysanixPage: Full disconnection completed", "SelectSysanixPage");
                    return;
                }

                var engine = App.BluetoothEngine;
                if (engine != null && engine.IsConnected)
                {
                    engine.Disconnect(true, "");
                }

                UpdateScannerState(ScannerState.Disconnected);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error disconnecting device: " + ex.Message, "SelectSysanixPage");
                connected = false;
                navigatingToMainPage = false;
                UpdateScannerState(ScannerState.Failed);
            }
        }

        /// <summary>
        /// Handle a scan result from the scan manager
        /// </summary>
        private void ScanManager_ScanResultReceived(MyScanResult result)
        {
            if (result != null)
            {
                DispatchOnUI(() =>
                {
                    if (_currentScannerState == ScannerState.Connected || IsDeviceConnected())
                    {
                        LoggingHelper.Log("Ignoring scan result - already connected", "SelectSysanixPage");
                        return;
                    }

                    // A device found during Connecting or Testing is still recorded, but the
                    // status and the list section stay as the handshake left them.
                    AddDevice(ConvertMyScanResultToFoundDevice(result), result.ConnectedBefore);

                    // A device was found, no need to suggest replugging
                    replugSuggestionTimer?.Stop();
                    ReplugSuggestionText.Visibility = Visibility.Collapsed;

                    if (_currentScannerState == ScannerState.Connecting || _currentScannerState == ScannerState.Testing)
                        return;

                    UpdateDevicesCount();
                    SetDeviceFoundResultsState();
                });
            }

            // Any scan result, even a null one, cancels the pending auto-scan.
            if (autoScanCancellationTokenSource != null)
            {
                autoScanCancellationTokenSource.Cancel();
                autoScanCancellationTokenSource.Dispose();
                autoScanCancellationTokenSource = null;
            }

            DispatchOnUI(() =>
            {
                if (manualScan)
                    manualScan = false;
            });
        }

        /// <summary>
        /// Handle the end of a BLE scan
        /// </summary>
        private void BLEScanEngine_OnScanFinished(List<MyScanResult> scanResults)
        {
            DispatchOnUI(() =>
            {
                try
                {
                    LoggingHelper.Log($"Scan finished with {scanResults?.Count ?? 0} results. Auto-connect handled at App level.", "SelectSysanixPage");
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Error in BLEScanEngine_OnScanFinished: " + ex.Message, "SelectSysanixPage");
                }
            });
        }

        #region Discover viewport (shared orange accents, two-column shell layout)

        private readonly ShellViewportWatcher _discoverShellWatcher;
        private bool _discoverLandscape;

        private const double DiscoverStackWidth = 380;
        // Split: 45% left branding, 55% right action column.
        private const double DiscoverLandscapeLeftShare = 0.45;
        /// <summary>
        /// Example for a viewport 1200 wide: edge 16, so columnW = 0.55 × 1168 − 20 − 12 = 610.4,
        /// capped at 547. The shop card is then min(514, 547) = 514.
        /// </summary>
        private const double DiscoverLandscapeEdge = 16;
        private const double DiscoverLandscapeGap = 20;
        private const double DiscoverLandscapeActionMaxWidth = 547;
        private const double DiscoverLandscapeShopWidth = 514;
        private const double DiscoverRightLeadingInset = 12;
        private const double DiscoverRightMinHeightReserve = 120;
        // Header band floor in the split column while the fleet banner is visible.
        private const double DiscoverLandscapeHeaderBandMin = 0;

        // Idle logo centre in landscape, as a share of the viewport width.
        // Shifting the whole LeftPane right by (target − naturalCenter)·2 lands the
        // logo image centre at viewportWidth × 0.2598.
        private const double DiscoverLandscapeLogoCentreX = 0.2598;

        // Top margin of the left column in landscape.
        private const double DiscoverLandscapeLogoTopShift = 57;

        // Render-time vertical lift for the idle logo, applied only in landscape.
        private const double DiscoverLandscapeLogoLift = 20;

        // Upper bound for the idle logo width.
        private const double IdleLogoMaxWidth = 615;
        private const double IdleLogoLandscapeFraction = 0.8;
        private const double IdleLogoLandscapeInset = 32;
        private const double BusyStateGridMaxWidth = 560;

        // Portrait idle logo width: 80% of (viewportWidth − 32).
        private const double IdleLogoViewportFraction = 0.8;
        private const double IdleLogoHorizontalInset = 32; // 16 dp gutter pair.

        // Tall-aspect ramp (height / width) for the idle spacing.
        private const double IdleTallRampStartAspect = 0.9;
        private const double IdleTallRampEndAspect = 1.4;
        private const double IdleGridTopBase = 16;
        private const double IdleGridTopTallExtra = 36;
        private const double IdleStatusGapTall = 40.7;
        private const double DefaultStatusGap = 32;

        /// <summary>
        /// True only while idle: no found devices listed and the scanner
        /// is at rest (<see cref="ScannerState.WaitingToStart"/>,
        /// <see cref="ScannerState.Disconnected"/> or <see cref="ScannerState.Failed"/>).
        /// </summary>
        private bool IsDiscoverIdle()
        {
            // Idle needs both a resting state and an empty visible list. Devices that exist only
            // in HiddenDevices do not prevent idle.
            return (_currentScannerState == ScannerState.WaitingToStart
                    || _currentScannerState == ScannerState.Disconnected
                    || _currentScannerState == ScannerState.Failed)
                   && FoundDevices.Count == 0;
        }

        private void ApplyIdleLogoWidth(double viewportWidth, bool landscape, bool idle)
        {
            // Busy / found states share the same column so the content doesn't
            // reflow when scan results appear.
            if (!idle)
            {
                if (ScanningStateGrid.MaxWidth != BusyStateGridMaxWidth)
                    ScanningStateGrid.MaxWidth = BusyStateGridMaxWidth;
                return;
            }
            // Before the first layout the width is 0, so the sizes already applied are kept.
            if (viewportWidth <= 0) return;

            // Example: portrait at width 500 gives 0.8 × (500 − 32) = 374.4. Landscape at width
            // 1200 gives 0.8 × (0.45 × 1200 − 32) = 406.4. Both are capped at 615.
            double width = landscape
                ? Math.Max(0, Math.Min(IdleLogoMaxWidth,
                    IdleLogoLandscapeFraction * (DiscoverLandscapeLeftShare * viewportWidth
                                                  - IdleLogoLandscapeInset)))
                : Math.Max(0, Math.Min(IdleLogoMaxWidth,
                    IdleLogoViewportFraction * (viewportWidth - IdleLogoHorizontalInset)));
            if (IdleLogoImage.Width != width)
                IdleLogoImage.Width = width;
            // Cap the column to the logo width so the group scales as a unit.
            if (ScanningStateGrid.MaxWidth != width)
                ScanningStateGrid.MaxWidth = width;
        }

        /// <summary>
        /// Reassigns the DiscoverGrid's top margin and the IdleStatusText's bottom margin
        /// according to the tall-aspect ramp; the logo-to-text gap grows to
        /// <see cref="IdleStatusGapTall"/> on tall-narrow viewports.
        /// </summary>
        private void ApplyIdleSpacing(double width, double height, bool idle, bool landscape)
        {
            double topMargin = IdleGridTopBase;
            double statusBottom = DefaultStatusGap;

            // Example: aspect 1.15 gives ratio (1.15 − 0.9) / 0.5 = 0.5, so the top margin is 16 +
            // 18 = 34 and the status gap is 20.35. Landscape forces the ratio to 0, so the gap
            // there is 0, not the default 32.
            if (idle && width > 0 && height > 0)
            {
                double aspect = height / width;
                double rawRatio = landscape
                    ? 0.0
                    : (aspect - IdleTallRampStartAspect)
                      / (IdleTallRampEndAspect - IdleTallRampStartAspect);
                double ratio = Math.Max(0.0, Math.Min(1.0, rawRatio));
                topMargin = IdleGridTopBase + IdleGridTopTallExtra * ratio;
                statusBottom = IdleStatusGapTall * ratio;
            }

            Thickness gridMargin = DiscoverGrid.Margin;
            // Margins are written only when they differ, to avoid extra layout passes. This method
            // runs on every size change.
            if (gridMargin.Top != topMargin)
                DiscoverGrid.Margin = new Thickness(
                    gridMargin.Left, topMargin, gridMargin.Right, gridMargin.Bottom);

            Thickness statusMargin = IdleStatusText.Margin;
            if (statusMargin.Bottom != statusBottom)
                IdleStatusText.Margin = new Thickness(
                    statusMargin.Left, statusMargin.Top,
                    statusMargin.Right, statusBottom);
        }

        /// <summary>
        /// Moves the fleet banner up while the Bluetooth banner is shown and down otherwise.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ShellViewport.BluetoothBannerVisibleProperty && FleetBanner != null)
            {
                // 44 matches the margin in the XAML. 12 pulls the banner up while the Bluetooth
                // banner takes the space.
                FleetBanner.Margin = new Thickness(
                    DiscoverRightLeadingInset,
                    ShellViewport.HasBluetoothBanner(this) ? 12 : 44,
                    DiscoverRightLeadingInset, 0);
            }
        }

        private void ApplyDiscoverLayout()
        {
            // This does nothing until the shell reports a layout size.
            if (!ShellViewport.TryLayoutSize(this, out double w, out double h))
                return;

            bool landscape = LandscapeLayoutRules.IsLandscape(w, h);
            _discoverLandscape = landscape;

            bool idle = IsDiscoverIdle();
            ApplyIdleLogoWidth(w, landscape, idle);
            ApplyIdleSpacing(w, h, idle, landscape);
            AutoConnectCountdownTitle.FontSize = landscape ? 17 : 15;
            AutoConnectCountdownGuidance.FontSize = landscape ? 14 : 12;

            // Two-column grid: left intro stack, right scroller; Grid.Row 1 collapses.
            Grid.SetRow(DiscoverLeftPane, 0);
            Grid.SetColumn(DiscoverLeftPane, 0);
            // Portrait stacks the left pane over the right column, using row 1 and both columns.
            Grid.SetColumnSpan(DiscoverLeftPane, landscape ? 1 : 2);

            Grid.SetRow(DiscoverRightScroller, landscape ? 0 : 1);
            Grid.SetColumn(DiscoverRightScroller, landscape ? 1 : 0);
            Grid.SetColumnSpan(DiscoverRightScroller, landscape ? 1 : 2);

            DiscoverGrid.ColumnDefinitions[0].Width = landscape
                ? new GridLength(DiscoverLandscapeLeftShare, GridUnitType.Star)
                : new GridLength(1, GridUnitType.Star);
            DiscoverGrid.ColumnDefinitions[1].Width = landscape
                ? new GridLength(1 - DiscoverLandscapeLeftShare, GridUnitType.Star)
                : new GridLength(1, GridUnitType.Star);
            // Row 0 fills the height in landscape and sizes to content in portrait.
            DiscoverGrid.RowDefinitions[0].Height = landscape
                ? new GridLength(1, GridUnitType.Star)
                : GridLength.Auto;

            double edge = landscape ? DiscoverLandscapeEdge : IdleLogoHorizontalInset;
            DiscoverGrid.Margin = new Thickness(edge,
                DiscoverGrid.Margin.Top, edge, 0);

            // Before the viewport has been measured, the shell height is used.
            double viewportH = DiscoverViewport.ActualHeight > 0
                ? DiscoverViewport.ActualHeight
                : h;
            double gridH = Math.Max(0, viewportH - DiscoverGrid.Margin.Top);

            if (landscape)
            {
                // At least the viewport height, or the left column's height if taller.
                DiscoverGrid.Height = Math.Max(gridH, DiscoverLeftPane.DesiredSize.Height);
            }
            else
            {
                // Clear any previously applied landscape Height so the
                // portrait column doesn't stack extra viewport on top of its own
                // intrinsic height when re-entering from landscape.
                DiscoverGrid.Height = double.NaN;
            }

            // In landscape or while idle the grid takes the full width; otherwise it
            // keeps the centred stack width.
            if (landscape || idle)
            {
                DiscoverGrid.MaxWidth = double.PositiveInfinity;
                DiscoverGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            else
            {
                DiscoverGrid.MaxWidth = DiscoverStackWidth;
                DiscoverGrid.HorizontalAlignment = HorizontalAlignment.Center;
            }

            DiscoverRightScroller.Margin = new Thickness(
                landscape ? DiscoverLandscapeGap : 0, 0, 0, 0);
            DiscoverRightScroller.VerticalScrollBarVisibility = landscape
                ? ScrollBarVisibility.Auto
                : ScrollBarVisibility.Disabled;

            // Leading inset and minimum height of the right column host in landscape.
            DiscoverRightHost.Margin = new Thickness(
                landscape ? DiscoverRightLeadingInset : 0, 0, 0, 0);
            // DiscoverGrid.Height is read only in landscape. In portrait it is NaN.
            DiscoverRightHost.MinHeight = landscape
                ? Math.Max(0, DiscoverGrid.Height - DiscoverRightMinHeightReserve)
                : 0;

            // Action card width in the right landscape column.
            double viewportWidth = w;
            double columnW = (1 - DiscoverLandscapeLeftShare) * (viewportWidth - 2 * edge) - DiscoverLandscapeGap
                             - DiscoverRightLeadingInset;
            double rightWidth = Math.Max(0, Math.Min(DiscoverLandscapeActionMaxWidth, columnW));
            DiscoverRightPane.HorizontalAlignment = landscape ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
            DiscoverRightPane.Width = landscape ? rightWidth : double.NaN;
            DiscoverRightPane.MaxWidth = double.PositiveInfinity;
            ShopCard.HorizontalAlignment = landscape ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
            ShopCard.Width = landscape
                ? Math.Min(DiscoverLandscapeShopWidth, rightWidth)
                : double.NaN;

            // Center logo on logoCx without changing logo size. LeftPane starts at edge
            // within the Grid; its natural centre is the middle of the left share.
            // Shift right by twice the gap from the natural centre so only the logo moves.
            double naturalLogoCx = edge + DiscoverLandscapeLeftShare / 2
                                           * (viewportWidth - 2 * edge);
            double logoTargetCx = landscape
                ? DiscoverLandscapeLogoCentreX * viewportWidth
                : naturalLogoCx;

            DiscoverLeftPane.Margin = landscape
                ? new Thickness(
                    Math.Max(0, 2 * (logoTargetCx - naturalLogoCx)),
                    DiscoverLandscapeLogoTopShift,
                    0, 0)
                : new Thickness(0);

            // Small render-lift on the idle logo only (no layout impact).
            double logoUp = landscape ? DiscoverLandscapeLogoLift : 0;
            // A new transform is built only when the lift changes.
            if (IdleLogoViewbox.RenderTransform is not TranslateTransform t || t.Y != -logoUp)
                IdleLogoViewbox.RenderTransform = new TranslateTransform(0, -logoUp);

            // Header band floor in landscape while the fleet banner is visible.
            bool banner = FleetBanner.Visibility == Visibility.Visible;
            ScannerHeader.BandMinHeight = (landscape && banner)
                ? DiscoverLandscapeHeaderBandMin
                : double.NaN;

            ApplyShopCardVisibility(landscape);
        }

        private void ApplyShopCardVisibility(bool landscape)
        {
            // Promo lives only in the landscape right column.
            bool show = landscape
                        && (_currentScannerState == ScannerState.WaitingToStart
                            || _currentScannerState == ScannerState.Failed)
                        && FoundDevices.Count == 0
                        && !_shopCardDismissed;
            ShopCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private const string ShopDismissSettingPath = "DontShowAdvertisingSection";

        private bool _shopCardDismissed;

        private static bool ReadShopDismissed()
        {
            // A missing settings manager or setting counts as not dismissed.
            return App.JsonSettingsManager?.GetSetting<bool>(ShopDismissSettingPath) ?? false;
        }
        #endregion

        #endregion

        #region UI Button State Management & Actions

        /// <summary>
        /// Update the main button content: title text plus an optional badge.
        /// </summary>
        private void SetScanButtonLabel(string text, bool badged = false)
        {
            ScanButtonText.Text = text;
            ScanBadge.Visibility = badged ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Options row + doc button are idle-state content: shown at rest,
        /// parked away once a scan is running or a device is found/connecting.
        /// </summary>
        private void RefreshDiscoverActions()
        {
            Visibility visibility = IsDiscoverIdle() ? Visibility.Visible : Visibility.Collapsed;

            TryOfflineButton.Visibility = visibility;
            ManualConnectionButton.Visibility = visibility;
            ManageKnownDevicesButton.Visibility = visibility;
            // Button visibility changes the size of the right column, so layout is applied again.
            ApplyDiscoverLayout();
        }

        private async void TryOfflineButton_Click(object sender, RoutedEventArgs e)
        {
            if (_tryOfflineRouting)
            {
                return;
            }

            _tryOfflineRouting = true;
            try
            {
                if (_pageManager == null)
                {
                    return;
                }

                // The window is captured before navigation, while the page is still attached to
                // it.
                Window shell = Window.GetWindow(this);
                await _pageManager.NavigateToPage("MainPage");

                if (shell != null
                    && !ZenbeTro.Services.SoundAlarm.SoundAlarmSettings.Current.ExplanationDismissed)
                {
                    new SoundAlarmExplanationDialog { Owner = shell }.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("TryOfflineButton_Click failed: " + ex.Message, "SelectSysanixPage");
            }
            finally
            {
                _tryOfflineRouting = false;
            }
        }

        private ManualDeviceSelectionDialog _manualCover;
        private MainWindow _manualCoverShell;

        private void ManualConnectionButton_Click(object sender, RoutedEventArgs e)
        {
            // Manual selection is only offered while nothing is connecting or connected.
            if (connected || navigatingToMainPage || ConnectingToSysanix
                || IsDeviceConnected()
                || _currentScannerState == ScannerState.Connecting
                || _currentScannerState == ScannerState.Testing
                || _currentScannerState == ScannerState.Connected)
                return;

            // Only one cover at a time.
            if (_manualCover != null)
                return;

            try
            {
                if (Window.GetWindow(this) is not MainWindow shell)
                {
                    LoggingHelper.Log("ManualConnectionButton_Click: no shell window to host the cover", "SelectSysanixPage");
                    return;
                }

                var dialog = new ManualDeviceSelectionDialog();
                dialog.Finished += ManualSelectionCover_Finished;
                _manualCover = dialog;
                _manualCoverShell = shell;
                shell.PresentShellCover(dialog);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("ManualConnectionButton_Click failed: " + ex.Message, "SelectSysanixPage");
                _manualCover = null;
                _manualCoverShell = null;
            }
        }

        /// <summary>
        /// Cover outcome: <c>null</c> means cancelled (hand back to the idle wait);
        /// otherwise the concrete pick commits through the standard selection path.
        /// </summary>
        private void ManualSelectionCover_Finished(MyScanResult chosen)
        {
            // The cover is dismissed before the result is handled, so a repeated Finished finds no
            // cover.
            DismissManualCover();

            if (chosen == null)
            {
                // Cancel restores idle only while the user is still actually there.
                if (IsLoaded && !connected && !navigatingToMainPage && !IsDeviceConnected())
                {
                    UpdateScannerState(ScannerState.WaitingToStart);
                    UpdateDevicesCount(true);
                }
                return;
            }

            // Add the pick and select the listed entry for its address.
            var device = ConvertMyScanResultToFoundDevice(chosen);
            // Signal is ignored so the pick shows even when the slider would hide it. AddDevice
            // may keep an existing stronger entry, so the listed entry for the address is selected
            // rather than the new object.
            AddDevice(device, ignoreSignal: true);
            SelectDevice(FoundDevices.FirstOrDefault(d =>
                         (d.ScanResult?.deviceAddress ?? 0) == chosen.deviceAddress)
                         ?? device);
        }

        /// <summary>
        /// Dismiss the manual cover if one is up — idempotent so the page-exit / renavigation
        /// reset paths can call it unconditionally.
        /// </summary>
        private void DismissManualCover()
        {
            var cover = _manualCover;
            var shell = _manualCoverShell;
            // The fields are cleared before dismissal, so re-entry from page exit or from Finished
            // becomes a no-op.
            _manualCover = null;
            _manualCoverShell = null;

            if (cover == null)
                return;

            cover.Finished -= ManualSelectionCover_Finished;
            try
            {
                shell?.DismissShellCover(cover);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("DismissManualCover failed: " + ex.Message, "SelectSysanixPage");
            }
        }

        private void ManageKnownDevicesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new KnownDevicesDialog { Owner = Window.GetWindow(this) }.ShowDialog();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("ManageKnownDevicesButton_Click failed: " + ex.Message, "SelectSysanixPage");
            }
        }

        private void ShopBuyButton_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalLink("https://vendor.example/mobile-shop/?utm_source=androidapp&utm_medium=scanActivity&utm_campaign=app");
        }

        private void ShopLearnMoreButton_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalLink("http://vendor.example");
        }

        // Re-entrancy guard: navigation awaits, so a second click during the
        // transition could otherwise push MainPage onto itself.
        private bool _tryOfflineRouting;

        private const double ShopCtaGap = 8;

        /// <summary>
        /// With both buttons at MinWidth 120: 120 + 8 + 120 = 248. Narrower content stacks them.
        /// </summary>
        private double ShopCtaSideBySideWidth =>
            ShopLearnMoreButton.MinWidth + ShopCtaGap + ShopTryOfflineButton.MinWidth;

        private void ShopCardContent_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyShopCtaLayout(e.NewSize.Width);
        }

        /// <summary>
        /// Stacks the two shop call-to-action buttons when the card is too narrow
        /// to show them side by side.
        /// </summary>
        private void ApplyShopCtaLayout(double contentWidth)
        {
            if (contentWidth <= 0)
                return;

            bool stacked = contentWidth < ShopCtaSideBySideWidth;
            // Work is done only when the stacked/side-by-side decision flips.
            if (stacked == _shopCtaStacked)
                return;

            _shopCtaStacked = stacked;
            ShopCtaRow.Orientation = stacked ? Orientation.Vertical : Orientation.Horizontal;
            ShopCtaRow.HorizontalAlignment = stacked ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
            ShopTryOfflineButton.Margin = stacked
                ? new Thickness(0, 8, 0, 0)
                : new Thickness(8, 0, 0, 0);
        }

        private void ShopDismissCheckBox_Click(object sender, RoutedEventArgs e)
        {
            _shopCardDismissed = ShopDismissCheckBox.IsChecked == true;
            App.JsonSettingsManager?.SetSetting(ShopDismissSettingPath, _shopCardDismissed);
        }

        private bool _shopCtaStacked;

        // In portrait the whole column scrolls as one stack; never hand its wheel to the
        // action column's internal scroller.
        private void DiscoverRightScroller_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Landscape keeps the inner scroller's own wheel behaviour.
            if (_discoverLandscape)
                return;

            // Hand the wheel to the outer scroller.
            e.Handled = true;
            // The wheel event is raised again on the outer scroller, so the portrait page scrolls
            // as one.
            DiscoverScrollViewer.RaiseEvent(new MouseWheelEventArgs(
                e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = sender
            });
        }

        private static void OpenExternalLink(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Could not open {url}: {ex.Message}", "SelectSysanixPage");
            }
        }

        private async void StartScanning()
        {
            try
            {
                // Pending operations are cancelled first, so old tokens cannot act on the new
                // session.
                CancelOperations();
                connected = false; // Reset connection state
                // Reset navigation flag to allow scan result updates
                navigatingToMainPage = false;

                LoggingHelper.Log("SelectSysanixPage: Reset connection flags for new scanning session");

                // CRITICAL: Destroy ControlEngine BEFORE starting new scan
                // This ensures BLEScanEngine is completely free
                var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    LoggingHelper.Log("SelectSysanixPage: Destroying ControlEngine and SysanixDeviceChecker before starting scan");
                    // The connection is torn down before the scan engine is replaced.
                    await mainWindow.DisconnectFromDevice();
                }

                // CRITICAL: Dispose existing BLEScanEngine before creating new one
                // This ensures fresh mutex name generation with current connected devices
                App.DisposeBLEScanEngine();

                // Create fresh BLEScanEngine with updated mutex name
                App.CreateBLEScanEngine();

                // Update ScanManager with fresh BLEScanEngine reference
                if (App.ScanManager != null && App.BLEScanEngine != null)
                {
                    App.ScanManager.UpdateBLEScanEngine(App.BLEScanEngine);
                    LoggingHelper.Log("SelectSysanixPage: Updated ScanManager with new BLEScanEngine reference");
                }

                // Clear device lists for fresh scan
                DispatchOnUI(() =>
                {
                    FoundDevices.Clear();
                    HiddenDevices.Clear();
                });

                // Update state to scanning immediately
                UpdateScannerState(ScannerState.Scanning);

                // Start manual scan
                manualScan = true;
                // The manual-scan mark set here is cleared again by CancelOperations.
                App.IsManualScan = true; // Mark as manual scan to prevent automatic connections

                var scanSvc = _scanManager;
                if (scanSvc != null)
                {
                    scanSvc.StartDeviceScan();
                }
                else
                {
                    LoggingHelper.Log("SelectSysanixPage: Cannot start manual scan - ScanManager is null");
                    UpdateScannerState(ScannerState.Failed);
                }
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log("StartScanning failed: " + ex.Message); } catch { }
            }
        }

        private void StopCurrentOperation()
        {
            CancelOperations();

            // Stop the scanning operation
            _scanManager?.StopDeviceScan();

            UpdateScannerState(ScannerState.WaitingToStart);
        }

        private void ContinueToMainPage()
        {
            _pageManager?.NavigateToPage("MainPage");
        }
        private void LearnMoreButton_Clicked(object sender, EventArgs e)
        {
        }

        private void BuyASysanixButton_Clicked(object sender, EventArgs e)
        {
        }

        private async void BatteryHealthButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                CancelOperations();
                await _pageManager.NavigateToPage("BatteryHealth");
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log("BatteryHealthButton_Clicked failed: " + ex.Message); } catch { }
            }
        }

        private void SettingsButton_Clicked(object sender, EventArgs e)
        {
            DispatchOnUI(async () =>
            {
                await _pageManager.NavigateToPage("SettingsPage");
            });
        }

        private async void ExitAppButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (busy)
                    return;

                busy = true;

                if (await DialogExtensions.AskYesNoDialog(this, "Are you sure you want to exit Sysanix?"))
                {
                    // Unsubscribe from events first to prevent any callbacks during shutdown
                    UnsubscribeEvents();

                    // Stop all operations and scanning to allow app to close properly
                    CancelOperations();

                    // Shutdown the application
                    System.Windows.Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log("ExitAppButton_Clicked failed: " + ex.Message); } catch { }
            }
            finally
            {
                busy = false;
            }
        }

        /// <summary>
        /// Update the devices count and related UI elements
        /// </summary>
        private void UpdateDevicesCount(bool includeHiddenDevices = false)
        {
            DispatchOnUI(RefreshDiscoverActions);

            // Skip updating status during scanning to prevent unwanted result displays
            if (_currentScannerState == ScannerState.Scanning)
                return;

            int displayCount = includeHiddenDevices ? FoundDevices.Count + HiddenDevices.Count : FoundDevices.Count;

            var newStatusString = displayCount == 0
                ? "No device found"
                : (displayCount > 1 ? "Devices found" : "Device found");

            if (displayCount > 0)
            {
                DispatchOnUI(() =>
                {
                    DeviceListSection.Visibility = Visibility.Visible;
                    // Update status text instead of hiding panel
                    StatusSubtitle.Text = newStatusString;
                });
            }
            else
            {
                // With nothing to show, the page goes back to idle.
                UpdateScannerState(ScannerState.WaitingToStart);
            }
        }

        private void DispatchOnUI(Action action)
            => Dispatcher.SafeInvoke(action);

        /// <summary>
        /// Handle when user selects a device from the list
        /// </summary>
        private void FoundDevices_DeviceSelectionChanged(object sender, FoundDevice e)
        {
            if (e == null) return;

            SelectDevice(e);
        }

        private void SelectDevice(FoundDevice device)
        {
            DispatchOnUI(() =>
            {
                if (connected)
                    return;

                if (_selectedDevice != null)
                {
                    // A running connection here means the new pick is cancelling it. The old task
                    // reads this flag and skips its reset to idle.
                    wasAlreadyConnectingToADevice = connectingToDeviceCancellationTokenSource != null;
                    _selectedDevice.Connecting = false;
                }

                _selectedDevice = device;
                ConnectingToSysanix = false;
                _automaticPhaseActive = false; // A user pick ends the automatic phase.

                // This cancels the earlier connection, auto-connect and scan before the new
                // connection starts.
                CancelOperations();
                SetConnectingToDeviceState();
            });
        }

        /// <summary>
        /// Convert MyScanResult to FoundDevice
        /// </summary>
        private FoundDevice ConvertMyScanResultToFoundDevice(MyScanResult result)
        {
            return new FoundDevice
            {
                DeviceName = result.deviceName,
                DeviceMAC = BluetoothEngine.MacToHex(result.deviceAddress),
                DeviceSignalStrength = $"{result.RSSI} dBm",
                ScanResult = result
            };
        }

        /// <summary>
        /// Handle signal strength filter changes
        /// </summary>
        private void SignalStrengthFilter_ValueChanged(double value, bool stillChanging)
        {
            // Filtering runs only when the slider is released. The message still tracks every
            // move.
            if (!stillChanging)
            {
                // -100 is the "no filter" position, and every hidden device is brought back.
                if (value == -100)
                {
                    ResetDevicesFilter();
                }
                else
                {
                    FilterDevices();
                }
            }

            UpdateSignalStrengthMessage(value);

            if (stillChanging) return;

            // The auto-connect that is running is cancelled, and a new one starts for the filtered
            // list.
            if (autoConnectRunning)
                CancelDeviceAutoconnect();

            if (FoundDevices.Count > 0 && FoundDevices.Count > 0)
                DeviceAutoconnect();
        }

        private string FormatSignalStrengthStatusMessage(double value)
        {
            string message = "Filter devices by signal strength\n";

            if (value == -100)
            {
                message += "All devices selected";
            }
            else
            {
                int hiddenCount = HiddenDevices.Count;
                message += $"{value:0}dBm ({hiddenCount} hidden)";
            }

            return message;
        }

        private void UpdateSignalStrengthMessage(double? value = null)
        {
            var finalValue = value ?? SignalStrengthLimit;
            var newSignalStrengthStatusMessage = FormatSignalStrengthStatusMessage(finalValue);

            DispatchOnUI(() =>
            {
                SignalStrengthStatusMessage = newSignalStrengthStatusMessage;
            });
        }

        private void AddDevice(FoundDevice device, bool ignoreSignal = false)
        {
            short signal = device.ScanResult.RSSI;

            DispatchOnUI(() =>
            {
                // Check for existing device in FoundDevices list
                var existingDevice = FoundDevices.FirstOrDefault(d => d.ScanResult.deviceAddress == device.ScanResult.deviceAddress);
                if (existingDevice != null)
                {
                    // Only a strictly stronger reading replaces a listed duplicate; an equal or
                    // weaker one is dropped, so each address appears at most once in FoundDevices.
                    if (signal > existingDevice.ScanResult.RSSI)
                    {
                        // Update existing device with stronger signal
                        FoundDevices.Remove(existingDevice);
                        LoggingHelper.Log($"Updated device {device.DeviceMAC} with stronger signal: {signal} dBm", "SelectSysanixPage");
                    }
                    else
                    {
                        // Ignore weaker signal duplicate - don't add to list
                        LoggingHelper.Log($"Ignoring duplicate device {device.DeviceMAC} with weaker signal: {signal} dBm", "SelectSysanixPage");
                        return;
                    }
                }

                // Also check HiddenDevices for duplicates
                var hiddenDuplicate = HiddenDevices.FirstOrDefault(d => d.ScanResult.deviceAddress == device.ScanResult.deviceAddress);
                if (hiddenDuplicate != null)
                {
                    HiddenDevices.Remove(hiddenDuplicate);
                    LoggingHelper.Log($"Removed duplicate from hidden devices: {device.DeviceMAC}", "SelectSysanixPage");
                }

                // The comparison is strict, so a device exactly at the limit is hidden. At the
                // default limit of -100, a -100 dBm device is hidden too.
                bool signalStrengthIsHighEnough = SignalStrengthLimit < signal;

                // ignoreSignal makes the entry visible whatever the slider says. Manual picks and
                // filter resets depend on this.
                if (ignoreSignal || signalStrengthIsHighEnough)
                {
                    int index = GetIndexForSignal(signal);
                    FoundDevices.Insert(index, device);
                    return;
                }

                HiddenDevices.Add(device);
            });
        }

        /// <summary>
        /// This returns the first position whose RSSI is weaker than the signal, which keeps
        /// FoundDevices in descending RSSI order. Equal readings go after existing ones. Example:
        /// [-50, -60, -60] with -60 gives index 3.
        /// </summary>
        private int GetIndexForSignal(short signal)
        {
            int index = 0;
            for (; index < FoundDevices.Count; index++)
            {
                if (signal > FoundDevices[index].ScanResult.RSSI)
                    break;
            }

            return index;
        }

        /// <summary>
        /// This assumes FoundDevices is sorted strongest first, as GetIndexForSignal keeps it.
        /// Everything after the last entry at the weakest passing RSSI moves to HiddenDevices.
        /// </summary>
        private void FilterDevices()
        {
            // First put every hidden device back into FoundDevices, so the filter always works
            // from the full set.
            ResetDevicesFilter();

            // get list of devices above the signal limit
            var passingDevices = FoundDevices.Where(x => x.ScanResult.RSSI > SignalStrengthLimit).ToList();

            // No device passes the limit, so the whole list moves to HiddenDevices.
            if (passingDevices.Count == 0)
            {
                while (FoundDevices.Count > 0)
                {
                    HiddenDevices.Add(FoundDevices[0]);
                    FoundDevices.RemoveAt(0);
                }
                return;
            }

            var minimumSignal = passingDevices.Min(x => x.ScanResult.RSSI);

            // Example: the list is [-50, -60, -80, -90] and the limit is -70. The weakest passing
            // RSSI is -60, last at index 1, so the cut index is 2, and -80
            // and -90 become hidden.
            int index = 0;
            foreach (var device in passingDevices)
            {
                if (device.ScanResult.RSSI == minimumSignal)
                {
                    index = FoundDevices.IndexOf(device);
                }
            }

            index = index + 1;

            DispatchOnUI(() =>
            {
                // Hidden entries are copied first and then removed from the end of the cut. This
                // keeps the indices stable while the copy runs.
                for (int i = index; i < FoundDevices.Count; i++)
                {
                    HiddenDevices.Add(FoundDevices[i]);
                }

                while (FoundDevices.Count > index)
                {
                    FoundDevices.RemoveAt(index);
                }
            });
        }

        private void ResetDevicesFilter()
        {
            DispatchOnUI(() =>
            {
                // Each hidden entry is added with ignoreSignal, so it lands in sorted position.
                // The entry at index 0 is removed first, so the loop ends when HiddenDevices
                // is empty.
                while (HiddenDevices.Count > 0)
                {
                    var hiddenDevice = HiddenDevices[0];
                    HiddenDevices.RemoveAt(0);
                    AddDevice(hiddenDevice, true);
                }
            });
        }

        internal void ClearDevices()
        {
            FoundDevices.Clear();
            HiddenDevices.Clear();

            // Also clear the global scan results array for fresh scan sessions
            vars.ClearGlobalScanResults();

            LoggingHelper.Log("Cleared local and global device lists", "SelectSysanixPage");
        }

        /// <summary>
        /// Set device testing state for visual feedback during bond/testing process
        /// </summary>
        /// <param name="deviceAddress">Device MAC address</param>
        /// <param name="testing">True if device is being tested</param>
        public void SetDeviceTestingState(ulong deviceAddress, bool testing)
        {
            try
            {
                var device = FoundDevices.FirstOrDefault(d => d.ScanResult?.deviceAddress == deviceAddress);
                if (device != null)
                {
                    device.Testing = testing;
                    string formattedAddress = BluetoothEngine.MacToHex(deviceAddress);
                    LoggingHelper.Log($"Set device testing state: {device.DeviceName} ({formattedAddress}) = {testing}");
                }
                else
                {
                    string formattedAddress = BluetoothEngine.MacToHex(deviceAddress);
                    LoggingHelper.Log($"Device not found for testing state update: {formattedAddress}");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error setting device testing state: {ex.Message}");
            }
        }

        /// <summary>
        /// Set specific testing phase text on ActiveStatusText through the dispatcher.
        /// Leaves the subtitle and the spinner untouched.
        /// </summary>
        public void SetTestingPhase(string phaseName)
        {
            try
            {
                DispatchOnUI(() =>
                {
                    if (AnimatedScanningTextComponent != null)
                    {
                        AnimatedScanningTextComponent.Visibility = Visibility.Collapsed;
                        AnimatedScanningTextComponent.IsAnimating = false;
                    }

                    if (ActiveStatusText != null)
                    {
                        ActiveStatusText.Visibility = Visibility.Visible;
                        ActiveStatusText.Text = $"Establishing secure connection:\n{phaseName}";
                        LoggingHelper.Log($"Updated testing phase text: {phaseName}");
                    }
                });
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error setting testing phase: " + ex.Message);
            }
        }

        /// <summary>
        /// Show explicit connecting state with a found-device name, or the generic Connecting surface.
        /// </summary>
        public void SetConnectingToDevice(string deviceName)
        {
            try
            {
                DispatchOnUI(() =>
                {
                    _currentScannerState = ScannerState.Connecting;
                    SetConnectingState(deviceName);
                    LoggingHelper.Log($"Set connecting state: Connecting to {deviceName}");
                });
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error setting connecting state: {ex.Message}");
            }
        }

        /// <summary>
        /// Extract device name from "Attempting to connect to device: Sysanix Controller 3 Kick (90)" message
        /// </summary>
        private string ExtractDeviceNameFromConnectingMessage(string message)
        {
            try
            {
                // Message format: "Attempting to connect to device: Sysanix Controller 3 Kick (90)"
                int startIndex = message.IndexOf("device:") + 7;
                if (startIndex > 6)
                {
                    string namepart = message.Substring(startIndex).Trim();
                    // Remove the (90) part if present
                    int parenIndex = namepart.IndexOf("(");
                    if (parenIndex > 0)
                    {
                        return namepart.Substring(0, parenIndex).Trim();
                    }
                }
                return "device"; // Fallback
            }
            catch
            {
                return "device"; // Fallback on any error
            }
        }

        /// <summary>
        /// Refresh devices from the global scan results array.
        /// Uses HashSet-based lookup for deduplication.
        /// </summary>
        public void RefreshDevicesFromGlobalArray()
        {
            try
            {
                var globalDevices = vars.GetGlobalScanResults();
                DispatchOnUI(() =>
                {
                    // Addresses are taken before removals. Only addresses not already in
                    // FoundDevices or HiddenDevices are added.
                    var uiAddresses = FoundDevices.Concat(HiddenDevices).Select(d => d.ScanResult?.deviceAddress ?? 0).ToHashSet();
                    var globalAddresses = globalDevices.Select(d => d.deviceAddress).ToHashSet();

                    // Remove failed devices (in UI but not in global array)
                    foreach (var device in FoundDevices.ToList().Where(d => d.ScanResult != null && !globalAddresses.Contains(d.ScanResult.deviceAddress)))
                    {
                        FoundDevices.Remove(device);
                        LoggingHelper.Log($"Removed failed device {device.DeviceMAC} from UI (no longer in global array)", "SelectSysanixPage");
                    }
                    foreach (var device in HiddenDevices.ToList().Where(d => d.ScanResult != null && !globalAddresses.Contains(d.ScanResult.deviceAddress)))
                    {
                        HiddenDevices.Remove(device);
                        LoggingHelper.Log($"Removed failed device {device.DeviceMAC} from hidden devices", "SelectSysanixPage");
                    }

                    // Add new devices from global array
                    foreach (var device in globalDevices)
                    {
                        if (!uiAddresses.Contains(device.deviceAddress))
                        {
                            var foundDevice = new FoundDevice(device);
                            // The same strict rule as AddDevice: at or below the limit the device
                            // is hidden.
                            if (device.RSSI > SignalStrengthLimit)
                            {
                                var insertIndex = GetIndexForSignal(device.RSSI);
                                FoundDevices.Insert(insertIndex, foundDevice);
                                LoggingHelper.Log($"Added device {foundDevice.DeviceMAC} to UI from global array", "SelectSysanixPage");
                            }
                            else
                            {
                                HiddenDevices.Add(foundDevice);
                                LoggingHelper.Log($"Added device {foundDevice.DeviceMAC} to hidden devices (weak signal)", "SelectSysanixPage");
                            }
                        }
                    }

                    UpdateDevicesCount(true);
                    if (FoundDevices.Any())
                        DeviceListSection.Visibility = Visibility.Visible;
                    else if (!HiddenDevices.Any())
                        DeviceListSection.Visibility = Visibility.Collapsed;
                });
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error refreshing devices from global array: " + ex.Message, "SelectSysanixPage");
            }
        }

        /// <summary>
        /// Start periodic refresh of device list from global array
        /// </summary>
        private void StartGlobalArrayRefresh()
        {
            globalArrayRefreshTimer?.Stop();
            globalArrayRefreshTimer?.Start();
            LoggingHelper.Log("Started global array refresh timer", "SelectSysanixPage");
        }

        /// <summary>
        /// Stop periodic refresh of device list from global array
        /// </summary>
        private void StopGlobalArrayRefresh()
        {
            globalArrayRefreshTimer?.Stop();
            LoggingHelper.Log("Stopped global array refresh timer", "SelectSysanixPage");
        }

        #region Timer Event Handlers

        /// <summary>
        /// Timer event handler to show replug suggestion after 30 seconds
        /// </summary>
        private void ReplugSuggestionTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // This fires once per scan. SetScanningState restarts it.
                replugSuggestionTimer?.Stop();

                // Only show suggestion if we're still scanning and no devices found
                if (_currentScannerState == ScannerState.Scanning && FoundDevices.Count == 0)
                {
                    LoggingHelper.Log("Showing replug suggestion after 30 seconds with no devices found", "SelectSysanixPage");
                    ReplugSuggestionText.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error in ReplugSuggestionTimer_Tick: " + ex.Message, "SelectSysanixPage");
            }
        }

        /// <summary>
        /// Timer event handler for periodic global array refresh
        /// </summary>
        private void GlobalArrayRefreshTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                var globalDevices = vars.GetGlobalScanResults();
                var currentUiCount = FoundDevices.Count + HiddenDevices.Count;

                // Only refresh if there's a mismatch (new devices added to global array)
                if (globalDevices.Count != currentUiCount)
                {
                    LoggingHelper.Log($"Global array refresh: {globalDevices.Count} global devices, {currentUiCount} UI devices", "SelectSysanixPage");
                }

                // This runs every 250 ms whether or not the counts differ.
                RefreshDevicesFromGlobalArray();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error in GlobalArrayRefreshTimer_Tick: " + ex.Message, "SelectSysanixPage");
            }
        }

        #endregion
        #endregion

        #region Main Button Event Handlers

        private void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            // Go back button scenarios: Start Scanning, Retry Scanning, Refresh
            switch (_currentScannerState)
            {
                case ScannerState.WaitingToStart:
                case ScannerState.Failed:
                case ScannerState.Disconnected:
                    StartScanning();
                    break;

                case ScannerState.Connected:
                    DisconnectCurrentDevice();
                    break;

                // Scanning, ConnectingToLast, Connecting and Testing all act as stop.
                default:
                    StopCurrentOperation();
                    break;
            }
        }

        /// <summary>
        /// Stop button: cancels all tokens, stops scanning, and returns the page to
        /// the WaitingToStart state.
        /// </summary>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            StopCurrentOperation();
        }

        #endregion
    }
}
