/*
 * Drives a WPF page that reads and changes how a Bluetooth-connected power device limits charging
 * by itself. On load it subscribes to the shared Bluetooth engine's events, starts a one-second
 * poll and sends a burst of AT+ queries. Replies are queued onto the UI thread, routed by
 * ProcessIncomingCommand into private fields, and surfaced through bound text and visibility
 * properties. User actions first check the connection and the capability bitmask, then send AT+
 * sequences that stop at the first unsent step, and only then change local state and save it to
 * JSON settings. A connection epoch, bumped on every connect or disconnect, and an editor target
 * captured when a dialog opens keep late replies, re-query sweeps and dialog edits from acting on
 * a different device link.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ZenbeTro.Dialogs;
using ZenbeTro.Engines;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Layout;
using ZenbeTro.Settings;

namespace ZenbeTro.Pages
{
    public partial class HardwareModePage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Shown by RequireConnection whenever an action needs a live link. Every user-driven edit
        /// path goes through that check before it sends anything.
        /// </summary>
        private const string NotConnectedMessage =
            "Please connect to a Sysanix device for this to work.";
        private const string NotSupportedTitle = "Not Supported";
        /// <summary>
        /// Shared by two checks: the hardware-limiter-disable capability in
        /// SetHardwareLimiterEnabledAsync, and the power-injection capability in
        /// CheckConnectionAndCapability.
        /// </summary>
        private const string NotSupportedMessage =
            "This function is only available on Sysanix A Gold Edition, Sysanix C Basic or newer.";
        /// <summary>
        /// Shown when the current-sensor capability bit is missing. The threshold, Smart Mode,
        /// retry-time and injector cards all require that bit.
        /// </summary>
        private const string CurrentSensorUnsupportedMessage =
            "Hardware-based charge limiting is only supported on Sysanix A and newer devices.";
        /// <summary>
        /// Shown by SetForceHardwareModeAsync when capabilities have arrived but the reported mask
        /// is zero.
        /// </summary>
        private const string HardwareLimiterUnsupportedMessage =
            "This feature is only available on newer Sysanix devices with hardware limiter capability.";
        /// <summary>
        /// Shown instead of a "not supported" verdict while no CAPA reply has arrived yet. A fresh
        /// AT+CAPA? is sent alongside it.
        /// </summary>
        private const string CapabilitiesPendingMessage =
            "Still reading this device's capabilities. Try again in a moment.";

        /// <summary>
        /// Title and text of the box that RequireEditorTarget shows when a dialog's captured link
        /// is no longer the current one. At that point nothing has been sent or saved.
        /// </summary>
        private const string DeviceChangedTitle = "Device Changed";
        private const string DeviceChangedMessage =
            "The connected device changed while this editor was open. Nothing was sent or saved. " +
            "Please reopen the editor to configure the current device.";

        /// <summary>
        /// Shared engine taken from the main window; it is null when the app's main window is not a
        /// MainWindow. In that case IsDeviceConnected stays false, RegisterEventHandlers does
        /// nothing, and the untargeted SendAsync refuses every command.
        /// </summary>
        private readonly BluetoothEngine _bluetoothEngine;
        /// <summary>
        /// One-second poll that sends AT+STAT? and AT+PWGA?. It is started on Loaded and stopped on
        /// Unloaded, so it only runs while the page is shown.
        /// </summary>
        private readonly DispatcherTimer _updateTimer;
        /// <summary>
        /// Each save reloads the whole settings file and overwrites only the HardwareMode section,
        /// so other sections written elsewhere survive.
        /// </summary>
        private readonly JsonSettingsManager _settingsManager;

        private string _connectionStatus = "Disconnected";
        /// <summary>
        /// Null means the enabled state is not known yet. Bindings see it only through
        /// PresentedHardwareLimiterEnabled, while the raw nullable value is what gets saved.
        /// </summary>
        private bool? _isHardwareLimiterEnabled;
        /// <summary>
        /// Set from each AUTO reply ("1" means active) and from a successful force-mode switch.
        /// Also loaded from and saved to settings.
        /// </summary>
        private bool _isHardwareLimiterActive;
        /// <summary>
        /// Smart Mode drop percentage. It is clamped to the dialog's range on load and kept at
        /// least 5 when it comes from an HWSM reply.
        /// </summary>
        private int _smartModePercentage = 10;
        private HardwareLimiterMode _hardwareLimiterMode = HardwareLimiterMode.Basic;
        /// <summary>
        /// Cutoff threshold in watts. A value of 0 or below is shown as "Not Set".
        /// </summary>
        private double _lowPowerThreshold;
        /// <summary>
        /// Filled from HPWR replies and settings and written back on save. No displayed text is
        /// derived from it.
        /// </summary>
        private double _highPowerThreshold;
        /// <summary>
        /// Retry time in minutes. For display it is split into hours and minutes, and the retry
        /// card clamps it to 1 through the firmware-dependent maximum.
        /// </summary>
        private int _remeasureTimeValueInternal;
        /// <summary>
        /// Injection amount in watt-hours. A value of 0 or below means disabled and shows "Not
        /// Set".
        /// </summary>
        private double _powerInjectionAmountValueInternal;
        /// <summary>
        /// Capability bitmask from the last CAPA report, kept as the low 32 bits. It is read only
        /// through HasCapability and the zero check.
        /// </summary>
        private uint _capabilities;
        /// <summary>
        /// Separates "not reported yet" from a reported mask of zero. Without it, a zero mask
        /// before the first reply would look like an unsupported device. It is cleared on
        /// disconnect.
        /// </summary>
        private bool _capabilitiesReceived;
        /// <summary>
        /// Null means the PD status is unknown. It is reset on every load and disconnect, and only
        /// an ISPD reply of true or a missing PD capability bit (which forces false) sets it.
        /// </summary>
        private bool? _isPdSupply;
        /// <summary>
        /// Raw FWVR payload. SendHlenQueryIfSupportedAsync and the retry-time maximum both read it,
        /// and an empty string counts as unknown.
        /// </summary>
        private string _firmwareVersion = string.Empty;
        /// <summary>
        /// Raw HWVR payload, shown in the version label as "--" while empty.
        /// </summary>
        private string _hardwareVersion = string.Empty;

        private string _hwFwVersion = "HW:--/FW:--";
        private string _powerHandledByTitle = "Disconnected";
        private string _powerHandledByMessage = "Please connect to a Sysanix device.";
        private string _currentWh = "-- Wh";
        private string _instantPowerText = "--W";
        private string _powerThresholdText = "Not Set";
        private string _remeasureTimeText = "Not Set";
        private string _powerInjectionAmountText = "Not Set";
        private string _smartModePercentageText = "10% power drop";
        private string _hardwareLimiterExplanation =
            "When enabled, the hardware limiter function goes active if Bluetooth is disconnected.";
        /// <summary>
        /// One <c>AT+HLEN?</c> per <see cref="RequestDeviceStateAsync"/> pass.
        /// </summary>
        private bool _hlenQueriedThisRequest;
        /// <summary>
        /// Set on mouse-down over the limiter card and cleared on leave or mouse-up. A release
        /// therefore only acts when the press started on the card.
        /// </summary>
        private bool _limiterCardPressPending;
        /// <summary>
        /// True while a card-triggered enable is awaiting its sends. A second release during that
        /// time is ignored instead of sending the sequence twice.
        /// </summary>
        private bool _limiterCardEnableInFlight;

        // ---- Connection-epoch guards ----
        private int _connectionEpoch;
        /// <summary>
        /// Owned by the re-query sweep that is currently running. CancelInjectionRequery cancels
        /// it, and the sweep's finally clears it only if the field still points to its own source.
        /// </summary>
        private CancellationTokenSource _injectionRequeryCts;
        /// <summary>
        /// Completion source that a pending AUTO? re-read waits on. The AUTO branch of
        /// ProcessIncomingCommand completes it with true when the payload is "1".
        /// </summary>
        private TaskCompletionSource<bool> _autoStateReportWaiter;
        /// <summary>
        /// How long ReconcileHardwareLimiterOffAsync waits for the AUTO reply before giving up and
        /// reporting failure.
        /// </summary>
        private static readonly TimeSpan AutoStateReportTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Calls ApplyHeaderLayout when the shell viewport changes. It is attached on Loaded and
        /// detached on Unloaded.
        /// </summary>
        private readonly ShellViewportWatcher _headerShellWatcher;

        public event PropertyChangedEventHandler PropertyChanged;

        public enum HardwareLimiterMode
        {
            Basic,
            Smart,
        }

        /// <summary>
        /// The getter hands bindings a plain bool derived from the nullable field. The setter
        /// raises change events for every property computed from it, so the mode panel, icon colour
        /// and activate state follow together. It notifies even when the value is unchanged.
        /// </summary>
        public bool IsHardwareLimiterEnabled
        {
            get => PresentedHardwareLimiterEnabled;
            set
            {
                _isHardwareLimiterEnabled = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ModeSelectionVisibility));
                OnPropertyChanged(nameof(HardwareLimiterIconColor));
                OnPropertyChanged(nameof(CanActivateHardwareLimiter));
                UpdateHardwareLimiterEnabledTexts();
            }
        }

        /// <summary>
        /// All visible enabled/disabled state passes through this one mapping of the nullable
        /// field, so bindings never see null directly.
        /// </summary>
        private bool PresentedHardwareLimiterEnabled =>
            HardwareLimiterPresentation.Shown(_isHardwareLimiterEnabled);

        /// <summary>
        /// Setting this also rewrites the status title and message, which depend on it and on the
        /// connection.
        /// </summary>
        public bool IsHardwareLimiterActive
        {
            get => _isHardwareLimiterActive;
            set
            {
                _isHardwareLimiterActive = value;
                OnPropertyChanged();
                UpdateTextStatusHardwareLimiterActive();
            }
        }

        public bool IsBasicMode => _hardwareLimiterMode == HardwareLimiterMode.Basic;

        public bool IsSmartMode => _hardwareLimiterMode == HardwareLimiterMode.Smart;

        /// <summary>
        /// Only a confirmed true PD status enables Smart mode; both null and false disable it and
        /// show the overlay.
        /// </summary>
        public bool IsSmartModeAvailable => _isPdSupply == true;

        /// <summary>
        /// Activation needs three things: the limiter shown as enabled, a received capability
        /// report, and a non-zero mask. For example, a mask of 0 after the reply keeps this false
        /// even with the limiter enabled.
        /// </summary>
        public bool CanActivateHardwareLimiter =>
            PresentedHardwareLimiterEnabled && _capabilitiesReceived && _capabilities != 0;

        /// <summary>
        /// Uses SetProperty, so the change event fires only when the text actually changes.
        /// </summary>
        public string ConnectionStatus
        {
            get => _connectionStatus;
            private set => SetProperty(ref _connectionStatus, value);
        }

        /// <summary>
        /// The Basic/Smart selector is collapsed while the limiter is shown as disabled.
        /// </summary>
        public Visibility ModeSelectionVisibility =>
            PresentedHardwareLimiterEnabled ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Exactly one of the threshold card and the Smart Mode card is visible, chosen by the
        /// current mode.
        /// </summary>
        public Visibility PowerThresholdVisibility =>
            _hardwareLimiterMode == HardwareLimiterMode.Basic ? Visibility.Visible : Visibility.Collapsed;

        public Visibility SmartModeVisibility =>
            _hardwareLimiterMode == HardwareLimiterMode.Smart ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The inverse of IsSmartModeAvailable. The overlay covers the Smart option until a PD
        /// supply is confirmed.
        /// </summary>
        public Visibility SmartModeOverlayVisibility =>
            IsSmartModeAvailable ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Builds a new brush on every read: green when the limiter is shown as enabled, grey
        /// otherwise.
        /// </summary>
        public Brush HardwareLimiterIconColor =>
            new SolidColorBrush(
                PresentedHardwareLimiterEnabled ? Colors.Green : Colors.Gray
            );

        public string SmartModeTooltip => "Adaptive power drop";

        public string HwFwVersion
        {
            get => _hwFwVersion;
            set { _hwFwVersion = value; OnPropertyChanged(); }
        }

        public string PowerHandledByTitle
        {
            get => _powerHandledByTitle;
            set { _powerHandledByTitle = value; OnPropertyChanged(); }
        }

        public string PowerHandledByMessage
        {
            get => _powerHandledByMessage;
            set { _powerHandledByMessage = value; OnPropertyChanged(); }
        }

        public string CurrentWh
        {
            get => _currentWh;
            set { _currentWh = value; OnPropertyChanged(); }
        }

        public string InstantPowerText
        {
            get => _instantPowerText;
            set { _instantPowerText = value; OnPropertyChanged(); }
        }

        public string PowerThresholdText
        {
            get => _powerThresholdText;
            set { _powerThresholdText = value; OnPropertyChanged(); }
        }

        public string RemeasureTimeText
        {
            get => _remeasureTimeText;
            set { _remeasureTimeText = value; OnPropertyChanged(); }
        }

        public string PowerInjectionAmountText
        {
            get => _powerInjectionAmountText;
            set { _powerInjectionAmountText = value; OnPropertyChanged(); }
        }

        public string SmartModePercentageText
        {
            get => _smartModePercentageText;
            set { _smartModePercentageText = value; OnPropertyChanged(); }
        }

        public string HardwareLimiterExplanation
        {
            get => _hardwareLimiterExplanation;
            set { _hardwareLimiterExplanation = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Wires the page up without touching the device. Saved settings are loaded before
        /// InitializeValues, so the first texts reflect persisted values. The timer and event
        /// subscriptions only start on Loaded.
        /// </summary>
        public HardwareModePage()
        {
            LoggingHelper.Log("HardwareModePage: Constructor called - initializing page");
            InitializeComponent();
            DataContext = this;

            // Get the shared BluetoothEngine from MainWindow
            var mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;
            // Null when the main window is not a MainWindow. The log line below records which case
            // occurred.
            _bluetoothEngine = mainWindow?.GetBluetoothEngine();

            // Initialize settings manager
            _settingsManager = new JsonSettingsManager();
            LoggingHelper.Log($"HardwareModePage: Engines initialized - BluetoothEngine: {(_bluetoothEngine != null ? "Available" : "NULL")}");

            // Created but not started here; HardwareModePage_Loaded starts it.
            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _updateTimer.Tick += UpdateTimer_Tick;

            // Created once per page and reused across load/unload cycles through Attach and
            // Detach.
            _headerShellWatcher = new ShellViewportWatcher(ApplyHeaderLayout);

            Loaded += HardwareModePage_Loaded;
            Unloaded += HardwareModePage_Unloaded;

            // Must run before InitializeValues, which formats the texts from the fields this
            // fills.
            LoadSettingsValues();
            InitializeValues();
            LoggingHelper.Log("HardwareModePage: Constructor completed successfully");
        }

        /* ------------------------------------------------------------------
         * SETTINGS PERSISTENCE
         * ------------------------------------------------------------------ */
        private void LoadSettingsValues()
        {
            // On failure, the numeric settings fall back to zero and the percentage to 10. The
            // enabled, active and mode fields keep whatever they held before the failing step,
            // which may include values already assigned from the loaded settings.
            try
            {
                var settings = _settingsManager.Load();

                _isHardwareLimiterEnabled = settings.HardwareMode.IsHardwareLimiterEnabled;
                _isHardwareLimiterActive = settings.HardwareMode.IsHardwareLimiterActive;
                _lowPowerThreshold = settings.HardwareMode.LowPowerThreshold;
                _highPowerThreshold = settings.HardwareMode.HighPowerThreshold;
                _remeasureTimeValueInternal = settings.HardwareMode.RemeasureTimeMinutes;
                _powerInjectionAmountValueInternal = settings.HardwareMode.PowerInjectionAmount;
                // A saved percentage outside the dialog's bounds is pulled to the nearest bound,
                // so the Smart Mode dialog never opens with a value it cannot show.
                _smartModePercentage = Math.Clamp(settings.HardwareMode.SmartModePercentage, SmartModeDialog.MinimumPercentage, SmartModeDialog.MaximumPercentage);
                // A stored 0 means Basic and any other integer means Smart. This matches the enum
                // cast used when saving (Basic is 0, Smart is 1).
                _hardwareLimiterMode = settings.HardwareMode.HardwareLimiterMode == 0
                    ? HardwareLimiterMode.Basic
                    : HardwareLimiterMode.Smart;

                LoggingHelper.Log($"HardwareModePage: Loaded settings - LowPowerThreshold: {Fixed2(_lowPowerThreshold)}W, SmartModePercentage: {_smartModePercentage}%, HardwareLimiterEnabled: {_isHardwareLimiterEnabled?.ToString() ?? "unknown"}, Mode: {_hardwareLimiterMode}");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"HardwareModePage: Failed to load settings, using defaults: {ex.Message}");
                _lowPowerThreshold = 0.0;
                _highPowerThreshold = 0.0;
                _remeasureTimeValueInternal = 0;
                _powerInjectionAmountValueInternal = 0.0;
                _smartModePercentage = 10;
            }
        }

        /// <summary>
        /// Reloads the settings, overwrites the HardwareMode fields and saves. A failure is only
        /// logged, so the page keeps its new values even if they were not persisted.
        /// </summary>
        private void SaveSettingsValues()
        {
            try
            {
                var settings = _settingsManager.Load();

                // Power settings (0 = not set)
                settings.HardwareMode.IsHardwareLimiterEnabled = _isHardwareLimiterEnabled;
                settings.HardwareMode.IsHardwareLimiterActive = _isHardwareLimiterActive;
                settings.HardwareMode.LowPowerThreshold = _lowPowerThreshold;
                settings.HardwareMode.HighPowerThreshold = _highPowerThreshold;
                settings.HardwareMode.RemeasureTimeMinutes = _remeasureTimeValueInternal;
                settings.HardwareMode.PowerInjectionAmount = _powerInjectionAmountValueInternal;
                settings.HardwareMode.SmartModePercentage = _smartModePercentage;
                settings.HardwareMode.HardwareLimiterMode = (int)_hardwareLimiterMode;

                _settingsManager.Save(settings);

                LoggingHelper.Log($"HardwareModePage: Saved settings - LowPowerThreshold: {Fixed2(_lowPowerThreshold)}W, SmartModePercentage: {_smartModePercentage}%");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"HardwareModePage: Failed to save settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Pushes every field into its display text once. It runs after settings load, before any
        /// device reply arrives.
        /// </summary>
        private void InitializeValues()
        {
            UpdateHwFwVersionLabel();
            UpdateLowPowerText();
            UpdateRemeasureTimeText();
            UpdatePowerInjectionText();
            UpdateSmartModePercentageText();
            UpdateHardwareLimiterEnabledTexts();
            UpdateTextStatusHardwareLimiterActive();
        }

        /// <summary>
        /// Unsubscribing first makes this idempotent. Loaded can fire more than once, and a
        /// duplicate subscription would run each handler twice per reply.
        /// </summary>
        private void RegisterEventHandlers()
        {
            if (_bluetoothEngine == null) return;

            // Unsubscribe first to prevent duplicate subscriptions.
            UnregisterEventHandlers();

            _bluetoothEngine.HardwareModeDataReceived +=
                OnBluetoothHardwareModeDataReceived;

            _bluetoothEngine.StatMessageReceived +=
                OnStatMessageReceived;

            _bluetoothEngine.ChargedAmountReceived +=
                OnChargedAmountReceived;

            _bluetoothEngine.OnSysanixConnectionChanged +=
                OnConnectionStateChanged;

            _bluetoothEngine.CapabilitiesReceived += OnCapabilitiesReceived;
            _bluetoothEngine.PdSupplyStatusReceived += OnPdSupplyStatusReceived;
        }

        /// <summary>
        /// Mirrors RegisterEventHandlers handler for handler. Removing a handler that was never
        /// added has no effect, so calling this early is harmless.
        /// </summary>
        private void UnregisterEventHandlers()
        {
            if (_bluetoothEngine == null)
                return;

            _bluetoothEngine.HardwareModeDataReceived -=
                OnBluetoothHardwareModeDataReceived;

            _bluetoothEngine.StatMessageReceived -=
                OnStatMessageReceived;

            _bluetoothEngine.ChargedAmountReceived -=
                OnChargedAmountReceived;

            _bluetoothEngine.OnSysanixConnectionChanged -=
                OnConnectionStateChanged;

            _bluetoothEngine.CapabilitiesReceived -= OnCapabilitiesReceived;
            _bluetoothEngine.PdSupplyStatusReceived -= OnPdSupplyStatusReceived;
        }

        /// <summary>
        /// Engine events are queued onto the page's dispatcher, so bound properties and the waiters
        /// that ProcessIncomingCommand touches are changed only on the UI thread.
        /// </summary>
        private void OnBluetoothHardwareModeDataReceived(string command, string data)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ProcessIncomingCommand(command, data);
            }));
        }

        /// <summary>
        /// Instant power is amps times volts. For example, 1.5 A at 5 V shows "7.50W". The status
        /// text is refreshed too, because it depends on the connection state.
        /// </summary>
        private void OnStatMessageReceived((double amps, double volts) statData, ChargingProfileRecorder.BleSession session)
        {
            // Update instant power display
            Dispatcher.BeginInvoke(new Action(() =>
            {
                InstantPowerText = Fixed2(statData.amps * statData.volts) + "W";
                UpdateTextStatusHardwareLimiterActive();
            }));
        }

        /// <summary>
        /// The reported energy is shown with two decimals, for example 3.4 becomes "3.40 Wh".
        /// </summary>
        private void OnChargedAmountReceived(double currentWh)
        {
            // Update current Wh display
            Dispatcher.BeginInvoke(new Action(() =>
            {
                CurrentWh = Fixed2(currentWh) + " Wh";
            }));
        }

        /// <summary>
        /// Watches the shell's banner-visibility dependency property on this page, so the header is
        /// laid out again whenever the banner appears or disappears.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (ReferenceEquals(e.Property, ShellViewport.BluetoothBannerVisibleProperty))
                ApplyHeaderLayout();
        }

        /// <summary>
        /// The named header elements are null until InitializeComponent has connected them, and a
        /// property change can arrive before that; the null check skips such early calls.
        /// </summary>
        private void ApplyHeaderLayout()
        {
            if (HwHeaderBand == null)
                return;

            // Compact header while the Bluetooth banner is shown or the layout is landscape,
            // decided before the banner clearance is added.
            bool hasBanner = ShellViewport.HasBluetoothBanner(this);
            // Compact mode applies with a banner, or when the layout size is known and landscape.
            // If the size cannot be read and there is no banner, the normal layout is used.
            bool compactOrientation =
                hasBanner ||
                (ShellViewport.TryLayoutSize(this, out double width, out double height) &&
                 HeaderLayoutRules.IsLandscape(width, height));

            double headerTopPadding = compactOrientation ? HeaderLayoutRules.HardwareCompactTopInset : CustomControls.PageHeader.DefaultTopInset;
            double headerMinHeight = compactOrientation ? HeaderLayoutRules.HardwareCompactBandMinHeight : 125.0;

            // The banner clearance is applied after the compact/normal choice.
            // BelowBluetoothBanner receives the already chosen padding and minimum height and
            // returns the adjusted pair.
            if (hasBanner)
            {
                var raised = HeaderLayoutRules.BelowBluetoothBanner(headerTopPadding, headerMinHeight);
                headerTopPadding = raised.Item1;
                headerMinHeight = raised.Item2;
            }

            HwHeaderBand.Padding = new Thickness(20, headerTopPadding, 20, 0);
            HwHeaderBand.MinHeight = headerMinHeight;
            // The title row, icon box, gap, font sizes and subtitle margin all switch together
            // between the compact and normal values.
            HwTitleRow.Height = compactOrientation ? 27 : 36;
            double iconBoxSize = compactOrientation ? HeaderLayoutRules.LandscapeIconSize : HeaderLayoutRules.PortraitIconSize;
            HwIconBox.Width = iconBoxSize;
            HwIconBox.Height = iconBoxSize;
            HwIconBox.Margin = new Thickness(0, 0, compactOrientation ? HeaderLayoutRules.LandscapeIconGap : HeaderLayoutRules.PortraitIconGap, 0);
            HwTitle.FontSize = compactOrientation ? HeaderLayoutRules.LandscapeTitleFontSize : HeaderLayoutRules.PortraitTitleFontSize;
            HwSubtitle.FontSize = compactOrientation ? HeaderLayoutRules.LandscapeSubtitleFontSize : HeaderLayoutRules.PortraitSubtitleFontSize;
            HwSubtitle.Margin = new Thickness(0, compactOrientation ? HeaderLayoutRules.HardwareCompactSubtitleTopMargin : HeaderLayoutRules.PortraitSubtitleTopMargin, 0, 0);
        }

        /// <summary>
        /// Event handlers are registered before any query goes out, so early replies are not lost.
        /// The PD status is cleared, because the device may have changed while the page was
        /// unloaded. Being async void, the whole body sits in a try, and a failure is only logged.
        /// </summary>
        private async void HardwareModePage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _headerShellWatcher.Attach(this);
                ApplyHeaderLayout();
                LoggingHelper.Log("HardwareModePage: Page loaded - starting timer and requesting device information");

                RegisterEventHandlers();

                _updateTimer.Start();
                LoggingHelper.Log("HardwareModePage: Timer started");

                // The device may have changed while unloaded, so the PD status is read again.
                _isPdSupply = null;
                NotifyPdDependentState();

                // With no link, nothing is queried; HandleConnectionStateChanged runs the same
                // request once a connection arrives while the page is loaded.
                if (IsDeviceConnected)
                {
                    await RequestDeviceStateAsync();
                }
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"HardwareModePage_Loaded failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Runs in the reverse order of Loaded. Stopping the timer and cancelling the sweep first
        /// means neither sends again after the handlers are gone.
        /// </summary>
        private void HardwareModePage_Unloaded(object sender, RoutedEventArgs e)
        {
            LoggingHelper.Log("HardwareModePage: Page unloaded - stopping timer and cleaning up");

            _headerShellWatcher.Detach();
            _updateTimer?.Stop();
            CancelInjectionRequery();
            UnregisterEventHandlers();

            LoggingHelper.Log("HardwareModePage: Timer stopped and event handlers unregistered");
        }

        /// <summary>
        /// Sends the startup queries in a fixed order, awaiting each hand-off. AT+HLEN? is only
        /// sent once the firmware version is known. On a fresh connection the firmware string is
        /// usually still empty here, so the HLEN query is sent later from the FWVR reply handler.
        /// The per-pass flag keeps the two paths from both sending it.
        /// </summary>
        private async Task RequestDeviceStateAsync()
        {
            // Reset at the start of each pass, so each pass can send AT+HLEN? at most once,
            // whichever path gets there first.
            _hlenQueriedThisRequest = false;

            await SendAsync("AT+CAPA?");
            await SendAsync("AT+HWVR?");
            await SendAsync("AT+FWVR?");
            await SendAsync("AT+AUTO?");

            await SendHlenQueryIfSupportedAsync();

            await SendAsync("AT+LPWR?");
            await SendAsync("AT+HWSM?");
        }

        /// <summary>
        /// Sends AT+HLEN? only when the firmware string parses as an integer above 2. For example,
        /// "3" sends, while "2", an empty string, or "1.2" (which fails to parse) skip it. Only a
        /// sent query sets the per-pass flag.
        /// </summary>
        private async Task SendHlenQueryIfSupportedAsync()
        {
            if (_hlenQueriedThisRequest)
                return;

            if (!int.TryParse(_firmwareVersion, NumberStyles.Integer, CultureInfo.InvariantCulture, out int firmware) ||
                firmware <= 2)
            {
                return;
            }

            _hlenQueriedThisRequest = true;
            await SendAsync("AT+HLEN?");
        }

        /// <summary>
        /// Each tick first checks the connection and IsLoaded, because a tick can already be queued
        /// when the page unloads or the link drops.
        /// </summary>
        private async void UpdateTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!IsDeviceConnected || !IsLoaded)
                    return;

                // Poll for current state
                await SendAsync("AT+STAT?");
                await SendAsync("AT+PWGA?");
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"HardwareModePage.UpdateTimer_Tick failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Only the connected flag is used; the description text is ignored. The work is queued
        /// onto the UI thread.
        /// </summary>
        private void OnConnectionStateChanged(object sender, string description, bool isConnected)
        {
            Dispatcher.BeginInvoke((Action)(() => HandleConnectionStateChanged(isConnected)));
        }

        /// <summary>
        /// Every connect or disconnect bumps the epoch and cancels the re-query sweep, so work
        /// started on the previous link stops matching. On connect, state is re-read if the page is
        /// shown. On disconnect, all device-derived facts are cleared so capability checks report
        /// "pending" rather than the last device's answers.
        /// </summary>
        private async void HandleConnectionStateChanged(bool isConnected)
        {
            try
            {
                // A new device link has begun or ended, so any operation still awaiting a reply or
                // a re-query belongs to the old device.
                _connectionEpoch++;
                CancelInjectionRequery();

                ConnectionStatus = isConnected ? "Connected" : "Disconnected";

                if (isConnected)
                {
                    if (IsLoaded)
                        await RequestDeviceStateAsync();
                }
                else
                {
                    // Resetting both the mask and the received flag sends later capability checks
                    // down the "still reading" path until the new device reports.
                    _capabilities = 0;
                    _capabilitiesReceived = false;
                    _isPdSupply = null;
                    _hardwareVersion = string.Empty;
                    _firmwareVersion = string.Empty;
                    UpdateHwFwVersionLabel();
                    InstantPowerText = "--W";
                    OnPropertyChanged(nameof(CanActivateHardwareLimiter));
                    NotifyPdDependentState();
                }

                // Runs for both branches, so the status title switches between Disconnected,
                // Active and Inactive straight away.
                UpdateTextStatusHardwareLimiterActive();
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"HandleConnectionStateChanged failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// The long value is passed to the UI thread and cast there.
        /// </summary>
        private void OnCapabilitiesReceived(long capabilities)
        {
            Dispatcher.BeginInvoke(new Action(() => HandleCapabilitiesReceived(capabilities)));
        }

        /// <summary>
        /// Stores the mask, then sends follow-up reads that depend on it. Every capability report,
        /// including a repeated one, re-sends the threshold, retry and injection reads that apply.
        /// </summary>
        private async void HandleCapabilitiesReceived(long reported)
        {
            try
            {
                // The cast keeps only the low 32 bits of the reported long.
                _capabilities = (uint)reported;
                _capabilitiesReceived = true;

                LoggingHelper.Log($"HardwareModePage: Capabilities received: 0x{_capabilities:X}");
                OnPropertyChanged(nameof(CanActivateHardwareLimiter));

                // Smart Mode needs a PD supply; ask for the PD status only when the device can report it.
                if (!HasCapability(Constants.CAPA_PD))
                {
                    _isPdSupply = false;
                    NotifyPdDependentState();
                }
                else if (!_isPdSupply.HasValue)
                {
                    await SendAsync("AT+ISPD?");
                }

                // The current sensor gates the threshold and retry reads, and power injection the
                // injection read, matching the checks used by the edit cards.
                if (HasCapability(Constants.CAPA_CURRENT_SENSOR))
                {
                    await SendAsync("AT+LPWR?");
                    await SendAsync("AT+RETR?");

                    if (HasCapability(Constants.CAPA_POWER_INJECTION))
                    {
                        await SendAsync("AT+INJP?");
                    }
                }
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"HandleCapabilitiesReceived failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// The status is applied on the UI thread, like every other engine event.
        /// </summary>
        private void OnPdSupplyStatusReceived(bool isPdSupply)
        {
            Dispatcher.BeginInvoke(new Action(() => ApplyPdSupplyStatus(isPdSupply)));
        }

        private void ApplyPdSupplyStatus(bool isPdSupply)
        {
            _isPdSupply = isPdSupply;
            LoggingHelper.Log($"HardwareModePage: PD supply status (AT+ISPD?): {isPdSupply}");
            NotifyPdDependentState();
        }

        /// <summary>
        /// Both Smart-availability properties are derived from the PD status and must be raised
        /// together, or the overlay and the Smart button would disagree.
        /// </summary>
        private void NotifyPdDependentState()
        {
            OnPropertyChanged(nameof(IsSmartModeAvailable));
            OnPropertyChanged(nameof(SmartModeOverlayVisibility));
        }

        /// <summary>
        /// Routes a parsed reply by its command name. Unknown names are ignored. A payload that
        /// fails to parse leaves the stored value and its text unchanged.
        /// </summary>
        private void ProcessIncomingCommand(string command, string payload)
        {
            LoggingHelper.Log($"HardwareModePage: ProcessIncomingCommand - Command: {command}, Payload: {payload}");

            switch (command)
            {
                case "LPWR":
                    LoggingHelper.Log($"HardwareModePage: Processing LPWR response: {payload}");
                    ProcessLpwrCommand(payload);
                    break;

                // The high threshold is only stored; no display text depends on it.
                case "HPWR":
                    LoggingHelper.Log($"HardwareModePage: Processing HPWR response: {payload}");
                    if (double.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out double highPowerThreshold))
                        _highPowerThreshold = highPowerThreshold;
                    break;

                // For example, a payload of "135" stores 135 minutes and shows "2h15m".
                case "RETR":
                    LoggingHelper.Log($"HardwareModePage: Processing RETR response: {payload}");
                    if (!int.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out int remeasureMinutes))
                        break;

                    _remeasureTimeValueInternal = remeasureMinutes;
                    UpdateRemeasureTimeText();
                    break;

                case "INJP":
                    LoggingHelper.Log($"HardwareModePage: Processing INJP response: {payload}");
                    if (!double.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out double injectionAmount))
                        break;

                    _powerInjectionAmountValueInternal = injectionAmount;
                    UpdatePowerInjectionText();
                    break;

                case "AUTO":
                    LoggingHelper.Log($"HardwareModePage: Processing AUTO response: {payload}");
                    // Only the exact payload "1" counts as active; "0", "01" or any other text
                    // sets inactive.
                    IsHardwareLimiterActive = payload == "1";
                    // Resolves a pending AUTO? re-read; the waiter checks the connection epoch itself.
                    _autoStateReportWaiter?.TrySetResult(payload == "1");
                    break;

                case "OK":
                    LoggingHelper.Log($"HardwareModePage: Received OK response: {payload}");
                    break;

                case "HLEN":
                    LoggingHelper.Log($"HardwareModePage: Processing HLEN response: {payload}");
                    // The nullable result goes through the enabled setter, so the visibility, icon
                    // and explanation all update.
                    IsHardwareLimiterEnabled = HardwareLimiterPresentation.FromHlenReply(payload);
                    break;

                case "HWSM":
                    LoggingHelper.Log($"HardwareModePage: Processing HWSM response: {payload}");
                    ProcessHwsmCommand(payload);
                    break;

                case "HWVR":
                    LoggingHelper.Log($"HardwareModePage: Processing HWVR response: {payload}");
                    _hardwareVersion = payload;
                    UpdateHwFwVersionLabel();
                    break;

                case "FWVR":
                    LoggingHelper.Log($"HardwareModePage: Processing FWVR response: {payload}");
                    // Handled in a separate async method, because it may need to send AT+HLEN?
                    // after storing the version.
                    HandleFirmwareVersionReceived(payload);
                    break;
            }
        }

        /// <summary>
        /// Stores the version and refreshes the label before deciding on the HLEN query.
        /// SendHlenQueryIfSupportedAsync reads the new value, and its per-pass flag prevents a
        /// second send if the startup pass already queried.
        /// </summary>
        private async void HandleFirmwareVersionReceived(string payload)
        {
            try
            {
                _firmwareVersion = payload;
                UpdateHwFwVersionLabel();
                await SendHlenQueryIfSupportedAsync();
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"HandleFirmwareVersionReceived failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Parsed with the invariant culture, so a payload such as "12.50" is read the same way in
        /// every locale. A parse failure is logged and changes nothing.
        /// </summary>
        private void ProcessLpwrCommand(string payload)
        {
            // Direct value from device
            if (double.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out double lowPowerThreshold))
            {
                LoggingHelper.Log($"HardwareModePage: Received LPWR directly: {Fixed2(lowPowerThreshold)}W");
                _lowPowerThreshold = lowPowerThreshold;
                UpdateLowPowerText();
                return;
            }

            LoggingHelper.Log($"HardwareModePage: Failed to parse LPWR value: {payload}");
        }

        /// <summary>
        /// A payload of 0 selects Basic and keeps the stored percentage. A payload from 2 to 50
        /// selects Smart and stores at least 5, so "20" shows 20% and "3" shows 5%. Other integers,
        /// such as 1 or 60, leave the mode unchanged. The radios are refreshed for any integer that
        /// parses.
        /// </summary>
        private void ProcessHwsmCommand(string payload)
        {
            if (int.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out int smartModePercentage))
            {
                if (smartModePercentage == 0)
                {
                    _hardwareLimiterMode = HardwareLimiterMode.Basic;
                }
                else if (smartModePercentage >= 2 && smartModePercentage <= 50)
                {
                    _hardwareLimiterMode = HardwareLimiterMode.Smart;
                    _smartModePercentage = Math.Max(smartModePercentage, 5);
                    UpdateSmartModePercentageText();
                }

                RefreshModeSelection();
            }
        }

        /// <summary>
        /// Picks one of three status texts, checking the connection before the active flag.
        /// IsDeviceConnected is computed from the engine and has no event of its own, so it is
        /// raised here for any binding on it.
        /// </summary>
        private void UpdateTextStatusHardwareLimiterActive()
        {
            if (!IsDeviceConnected)
            {
                PowerHandledByTitle = "Disconnected";
                PowerHandledByMessage = "Please connect to a Sysanix device.";
            }
            else if (_isHardwareLimiterActive)
            {
                PowerHandledByTitle = "Active";
                PowerHandledByMessage = "Power is now managed by the physical Sysanix device.\nMoving the slider on the Control page or the switch above will restore app control.";
            }
            else
            {
                PowerHandledByTitle = "Inactive";
                PowerHandledByMessage = "Power is now managed by the Sysanix app. Use Cutoff Threshold or Power Injector to set up app-less operation. After disconnection, the Sysanix hardware takes control automatically.";
            }

            OnPropertyChanged(nameof(IsDeviceConnected));
        }

        /// <summary>
        /// The explanation follows the presented enabled value, so an unknown state shows whichever
        /// text the presentation mapping chooses.
        /// </summary>
        private void UpdateHardwareLimiterEnabledTexts()
        {
            HardwareLimiterExplanation = PresentedHardwareLimiterEnabled
                ? "When enabled, the hardware limiter function goes active if Bluetooth is disconnected."
                : "When disabled, you will be able to use wireless charging pads that consume more than 100mA while idle. Hardware Limiter won't work at all. Persistent option.";
        }

        /// <summary>
        /// For example, a threshold of 12.5 shows "Cuts off below 12.50W". A value of 0 or below
        /// shows "Not Set".
        /// </summary>
        private void UpdateLowPowerText()
        {
            if (_lowPowerThreshold > 0.0)
            {
                PowerThresholdText = "Cuts off below " + Fixed2(_lowPowerThreshold) + "W";
            }
            else
            {
                PowerThresholdText = "Not Set";
            }
        }

        /// <summary>
        /// Integer division splits the minutes. For example, 135 gives "2h15m", 45 gives "0h45m",
        /// and 0 gives "Not Set".
        /// </summary>
        private void UpdateRemeasureTimeText()
        {
            if (_remeasureTimeValueInternal > 0)
            {
                int hours = _remeasureTimeValueInternal / 60;
                int minutes = _remeasureTimeValueInternal % 60;
                RemeasureTimeText = $"{hours}h{minutes}m";
            }
            else
            {
                RemeasureTimeText = "Not Set";
            }
        }

        /// <summary>
        /// For example, 20 shows "Cuts off after: 20.00Wh". A value of 0 or below shows "Not Set".
        /// </summary>
        private void UpdatePowerInjectionText()
        {
            PowerInjectionAmountText = _powerInjectionAmountValueInternal > 0.0
                ? "Cuts off after: " + Fixed2(_powerInjectionAmountValueInternal) + "Wh"
                : "Not Set";
        }

        private void UpdateSmartModePercentageText()
        {
            SmartModePercentageText = $"{_smartModePercentage}% power drop";
        }

        /// <summary>
        /// Each empty part becomes "--". For example, with no hardware version and firmware "3",
        /// the label reads "HW:--/FW:3".
        /// </summary>
        private void UpdateHwFwVersionLabel()
        {
            string hwVersion = string.IsNullOrEmpty(_hardwareVersion) ? "--" : _hardwareVersion;
            string fwVersion = string.IsNullOrEmpty(_firmwareVersion) ? "--" : _firmwareVersion;
            HwFwVersion = "HW:" + hwVersion + "/FW:" + fwVersion;
        }

        /// <summary>
        /// Re-raising these makes the radio buttons and cards re-read _hardwareLimiterMode. This is
        /// how a rejected or unchanged click is reverted.
        /// </summary>
        private void RefreshModeSelection()
        {
            OnPropertyChanged(nameof(IsBasicMode));
            OnPropertyChanged(nameof(IsSmartMode));
            OnPropertyChanged(nameof(PowerThresholdVisibility));
            OnPropertyChanged(nameof(SmartModeVisibility));
        }

        /// <summary>
        /// The CheckBox has already flipped when Click fires. On failure, raising the property
        /// makes the binding read back the previous value, which puts the switch back.
        /// </summary>
        private async void HardwareLimiterEnabledSwitch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var isOn = (sender as CheckBox)?.IsChecked == true;

                if (!await SetHardwareLimiterEnabledAsync(isOn))
                {
                    // Restore the toggle when the change was not applied.
                    OnPropertyChanged(nameof(IsHardwareLimiterEnabled));
                }
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"HardwareLimiterEnabledSwitch_Click failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Returns false without changing anything when the link, the capability or either send is
        /// missing. On success, enabling reapplies the current Basic or Smart mode, and disabling
        /// while force mode is active also turns force mode off. The result is then saved.
        /// </summary>
        private async Task<bool> SetHardwareLimiterEnabledAsync(bool isOn)
        {
            if (!RequireConnection())
                return false;

            if (!RequireCapability(Constants.CAPA_HW_LIMITER_DISABLE, NotSupportedTitle, NotSupportedMessage))
                return false;

            // The persistent HLEN gate and the session PLEN gate are switched together.
            var command = isOn ? "1" : "0";

            // Uses the untargeted sequence, so it stops at the first command that could not be
            // sent. If HLEN went out and PLEN did not, the method still returns false.
            if (!await SendSequenceAsync(new[] { "AT+HLEN" + command, "AT+PLEN" + command }))
                return false;

            // Local state changes only after both commands were sent.
            IsHardwareLimiterEnabled = isOn;

            if (isOn)
            {
                await ApplyHardwareLimiterModeAsync(_hardwareLimiterMode);
            }
            else if (_isHardwareLimiterActive)
            {
                await SetForceHardwareModeAsync(false);
            }

            SaveSettingsValues();
            return true;
        }

        /// <summary>
        /// A press on the whole limiter card enables the limiter, like the switch does.
        ///
        /// <para>Pressing any control inside the panel (e.g. the mode radios) lands on the panel
        /// too and would otherwise switch the limiter on; those presses are ignored.</para>
        /// </summary>
        private void HardwareLimiterCard_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only records the press; the release decides whether to act.
            _limiterCardPressPending = true;
        }

        /// <summary>
        /// A drag that starts on the card and is released elsewhere does nothing, because leaving
        /// clears the pending press before any release.
        /// </summary>
        private void HardwareLimiterCard_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Leaving the card cancels the pending press.
            _limiterCardPressPending = false;
        }

        /// <summary>
        /// The pending flag is read and cleared first, so every exit path, including the early
        /// returns, leaves it false for the next press.
        /// </summary>
        private async void HardwareLimiterCard_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var pendingPress = _limiterCardPressPending;
            _limiterCardPressPending = false;

            try
            {
                if (!pendingPress)
                    return;

                // The panel only enables; the in-flight flag keeps a second press from enabling twice.
                if (PresentedHardwareLimiterEnabled || _limiterCardEnableInFlight)
                    return;

                // Releases on a button inside the card (such as the mode radios or the switch) are
                // left to that control's own handler.
                if (IsInsideButton(e.OriginalSource as DependencyObject))
                    return;

                // The flag is always cleared in the finally, even when the enable sequence throws,
                // so the card never stays blocked.
                _limiterCardEnableInFlight = true;

                // Failures are reported by SetHardwareLimiterEnabledAsync.
                try { await SetHardwareLimiterEnabledAsync(true); }
                finally { _limiterCardEnableInFlight = false; }
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"HardwareLimiterCard_MouseLeftButtonUp failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element, stopping at the card. RadioButton and
        /// CheckBox derive from ButtonBase, so both count as buttons here.
        /// </summary>
        private bool IsInsideButton(DependencyObject source)
        {
            for (var current = source; current != null && current != HardwareLimiterCard;
                 current = VisualTreeHelper.GetParent(current))
            {
                if (current is System.Windows.Controls.Primitives.ButtonBase)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Same revert pattern as the enable switch: on failure, re-raising the property restores
        /// the switch to the stored active state.
        /// </summary>
        private async void ForceHardwareModeSwitch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var isOn = (sender as CheckBox)?.IsChecked == true;

                if (!await SetForceHardwareModeAsync(isOn))
                {
                    // Restore the toggle when the change was not applied.
                    OnPropertyChanged(nameof(IsHardwareLimiterActive));
                }
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"ForceHardwareModeSwitch_Click failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Returns whether the change was applied and saved.
        /// </summary>
        private async Task<bool> SetForceHardwareModeAsync(bool isOn)
        {
            // Turning on needs a received, non-zero capability mask, and sends AT+PDMO2 first only
            // when PD is confirmed. Turning off goes through the running control engine if there
            // is one, otherwise it sends AT+AUTO0. Local state and settings change only when every
            // required step succeeded.
            if (!RequireConnection())
                return false;

            if (isOn)
            {
                // The query is fire-and-forget. The user gets the "please wait" box and must press
                // again once capabilities arrive.
                if (!_capabilitiesReceived)
                {
                    ShowCapabilitiesPending();
                    // Make sure a query is actually in flight - if the original request died
                    // (a CAPA? timeout), the handler will never fire and the user would be stuck.
                    _ = SendAsync("AT+CAPA?");
                    return false;
                }

                if (_capabilities == 0)
                {
                    System.Windows.MessageBox.Show(HardwareLimiterUnsupportedMessage, "Hardware Limiter Not Supported", MessageBoxButton.OK, MessageBoxImage.Information);
                    return false;
                }

                var pdCapable = IsPdSupplyConfirmed;

                // If the PDMO2 send fails, the method returns before AUTO1, so the device never
                // gets the second command of the sequence.
                if (pdCapable)
                    if (!await SendAsync("AT+PDMO2")) return false;

                if (!await SendAsync("AT+AUTO1")) return false;
            }
            else
            {
                // Captured before the engine call, which receives whether the limiter was active
                // when the user asked.
                var wasHardwareLimiterActive = _isHardwareLimiterActive;

                var runningEngine = GetRunningControlEngine();

                if (runningEngine != null)
                {
                    // Let the running control engine leave the hardware limiter; if it cannot,
                    // confirm via AUTO? that the limiter is off before going on.
                    if (!await runningEngine.ExitHardwareLimiterForExplicitLimitAsync(
                            "forceHardwareModeOff", wasHardwareLimiterActive, true, null))
                    {
                        // The fallback treats success as a fresh AUTO reply of "0" on the same
                        // link within the timeout. Anything else leaves the switch reverted and
                        // nothing saved.
                        if (!await ReconcileHardwareLimiterOffAsync()) return false;
                    }
                }
                else
                {
                    // With no running engine, the page sends AT+AUTO0 directly and treats a
                    // successful hand-off as success.
                    if (!await SendAsync("AT+AUTO0")) return false;
                }
            }

            // Reached only on a successful path. The setter also refreshes the status texts before
            // the settings are saved.
            IsHardwareLimiterActive = isOn;

            SaveSettingsValues();
            return true;
        }

        /// <summary>
        /// Re-reads <c>AT+AUTO?</c> and returns true only when the device reports the limiter
        /// off on the same connection within <see cref="AutoStateReportTimeout"/>.
        /// </summary>
        private async Task<bool> ReconcileHardwareLimiterOffAsync()
        {
            // The epoch is captured before sending, so a reply that arrives after a reconnect
            // fails the comparison below.
            var epoch = _connectionEpoch;

            // With asynchronous continuations, completing the waiter from ProcessIncomingCommand
            // does not run the rest of this method inside that handler.
            var waiter = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // Only one waiter is active at a time. A newer call replaces this one, and the older
            // call then times out.
            _autoStateReportWaiter = waiter;

            try
            {
                if (!await SendAsync("AT+AUTO?"))
                    return false;

                // The reply can arrive arbitrarily late - and after a disconnect or a NEW
                // connection - so every outcome below must first prove the epoch still
                // matches, or a stale reply from the old connection would persist state on
                // the new device.
                if (await Task.WhenAny(waiter.Task, Task.Delay(AutoStateReportTimeout)) != waiter.Task)
                    return false;

                // A reply that came in time still counts only if no connect or disconnect happened
                // meanwhile and the link is still up.
                if (epoch != _connectionEpoch || !IsDeviceConnected)
                    return false;

                // The task has completed, so Result does not block. A "1" reply gives true, which
                // means the limiter is still on, so the method returns false.
                return !waiter.Task.Result;
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"ReconcileHardwareLimiterOffAsync failed: {ex.Message}"); } catch { }
                return false;
            }
            finally
            {
                // Clears the field only if it still holds this call's waiter, so a newer call's
                // waiter is left in place.
                if (ReferenceEquals(_autoStateReportWaiter, waiter))
                    _autoStateReportWaiter = null;
            }
        }

        /// <summary>
        /// Returns the running control engine - or <c>null</c> when it does not exist OR is
        /// stopped.
        /// </summary>
        private static ControlEngine GetRunningControlEngine()
        {
            // Both a missing main window and a missing engine give null. A present engine that is
            // not running also gives null.
            var engine = (System.Windows.Application.Current?.MainWindow as MainWindow)
                ?.GetControlEngine();

            return engine?.IsRunning == true ? engine : null;
        }

        /// <summary>
        /// Any exception is logged, because an async void handler cannot report one to the caller.
        /// </summary>
        private async void BasicModeButton_Click(object sender, RoutedEventArgs e)
        {
            try { await ChangeHardwareLimiterModeAsync(HardwareLimiterMode.Basic); }
            catch (Exception ex) { try { LoggingHelper.Log($"BasicModeButton_Click failed: {ex.Message}"); } catch { } }
        }

        private async void SmartModeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When PD is not confirmed, the click is ignored and the radios are reset to the
                // stored mode.
                if (!IsSmartModeAvailable)
                {
                    // Radio clicks fire even when the tap lands on the disabled Smart button.
                    RefreshModeSelection();
                    return;
                }

                await ChangeHardwareLimiterModeAsync(HardwareLimiterMode.Smart);
            }
            catch (Exception ex) { try { LoggingHelper.Log($"SmartModeButton_Click failed: {ex.Message}"); } catch { } }
        }

        /// <summary>
        /// In every outcome the radios end up matching _hardwareLimiterMode. Re-selecting the
        /// current mode or having no link just refreshes them. A new mode is stored and saved only
        /// when ApplyHardwareLimiterModeAsync reports that all its commands were sent.
        /// </summary>
        private async Task ChangeHardwareLimiterModeAsync(HardwareLimiterMode mode)
        {
            if (_hardwareLimiterMode == mode)
            {
                RefreshModeSelection();
                return;
            }

            if (!RequireConnection())
            {
                RefreshModeSelection();
                return;
            }

            // Only commit the change once the device has actually accepted it.
            if (await ApplyHardwareLimiterModeAsync(mode))
            {
                _hardwareLimiterMode = mode;
                SaveSettingsValues();
            }

            RefreshModeSelection();
        }

        /// <summary>
        /// Basic sends AT+HWSM0 then AT+PLEN1. Smart sends AT+PLEN0 then the percentage, so with
        /// 15% it sends "AT+PLEN0" then "AT+HWSM15". Both use the untargeted sequence and stop at
        /// the first unsent command.
        /// </summary>
        private Task<bool> ApplyHardwareLimiterModeAsync(HardwareLimiterMode mode)
        {
            if (mode == HardwareLimiterMode.Basic)
            {
                LoggingHelper.Log($"HardwareModePage: Applying Basic Mode - AT+HWSM0, AT+PLEN1");
                return SendSequenceAsync(new[] { "AT+HWSM0", "AT+PLEN1" });
            }

            var command = _smartModePercentage.ToString(CultureInfo.InvariantCulture);
            LoggingHelper.Log($"HardwareModePage: Applying Smart Mode - AT+PLEN0, AT+HWSM{command}");
            // Smart mode disables the session gate before the percentage write.
            return SendSequenceAsync(new[] { "AT+PLEN0", "AT+HWSM" + command });
        }

        /// <summary>
        /// Checks the link and current-sensor capability, captures the editor target, and opens the
        /// dialog. After the dialog closes, it checks the target, sends the new value, checks the
        /// target again, and only then stores and saves. Cancelling the dialog changes nothing.
        /// </summary>
        private async void PowerThresholdCard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!CheckConnectionAndCapability(requiresConnection: true, requiresCurrentSensor: true, requiresPowerInjection: false))
                {
                    return;
                }

                // Captured before the modal dialog opens, because the link can drop or be replaced
                // while the dialog is showing.
                var target = CaptureEditorTarget();

                var dialog = new PowerSettingDialog
                {
                    Title = "Cutoff Threshold",
                    Message = "This is the power value that the physical Sysanix device will cut off at when not connected to the app. You can use it to manage the charging process of any device or battery not running the Sysanix app.",
                    CurrentValue = _lowPowerThreshold,
                    Owner = Window.GetWindow(this)
                };

                if (dialog.ShowDialog() == true)
                {
                    // The connection may have changed while the dialog was open.
                    if (!RequireEditorTarget(target))
                        return;

                    var valueToSend = dialog.SelectedValue;

                    // The value is sent with two decimals, so 7.5 goes out as "AT+LPWR7.50".
                    if (!await SendAsync($"AT+LPWR{Fixed2(valueToSend)}", target))
                        return;

                    // Re-check before touching local state or persisting.
                    if (!RequireEditorTarget(target))
                        return;

                    // The stored value is the dialog's double as returned, not the rounded text
                    // that was sent.
                    _lowPowerThreshold = valueToSend;
                    UpdateLowPowerText();
                    SaveSettingsValues();
                }
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"PowerThresholdCard_Click failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// In Smart mode the new percentage is sent at once. In Basic mode it is only stored and
        /// saved, and ApplyHardwareLimiterModeAsync sends it when Smart is selected.
        /// </summary>
        private async void SmartModeCard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!CheckConnectionAndCapability(requiresConnection: true, requiresCurrentSensor: true, requiresPowerInjection: false))
                {
                    return;
                }

                var target = CaptureEditorTarget();

                var dialog = new SmartModeDialog
                {
                    Title = "Smart Mode",
                    Message = "Smart Mode automatically detects when to cut off charging based on a percentage drop in power consumption. Set the percentage drop threshold (5-50%) that triggers the cutoff.",
                    CurrentPercentage = _smartModePercentage,
                    Owner = Window.GetWindow(this)
                };

                if (dialog.ShowDialog() == true)
                {
                    if (!RequireEditorTarget(target))
                        return;

                    var chosen = dialog.SelectedPercentage;

                    // HWSM is only written while Smart mode is the active mode.
                    if (_hardwareLimiterMode == HardwareLimiterMode.Smart)
                    {
                        if (!await SendAsync("AT+HWSM" + chosen.ToString(CultureInfo.InvariantCulture), target))
                            return;

                        // Local state changes only once the write went out with the target still current.
                        if (!RequireEditorTarget(target))
                            return;
                    }

                    _smartModePercentage = chosen;
                    UpdateSmartModePercentageText();
                    SaveSettingsValues();
                }
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"SmartModeCard_Click failed: {ex.Message}"); } catch { }
            }
        }

        private async void RetryTimeCard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!CheckConnectionAndCapability(requiresConnection: true, requiresCurrentSensor: true, requiresPowerInjection: false))
                {
                    return;
                }

                // Firmware "1" or an unknown firmware caps the retry time at 99 minutes; any other
                // firmware string allows 2000.
                int maxMinutes = (_firmwareVersion == "1" || string.IsNullOrEmpty(_firmwareVersion)) ? 99 : 2000;

                var target = CaptureEditorTarget();

                var dialog = new RetryTimeDialog
                {
                    Title = "Retry Time",
                    Message = "The Hardware Limiter function makes charging stop when power goes below the set threshold. This option sets the time delay between power re-assessments. It is useful to maintain the battery state of charge at a relatively steady level.",
                    MaxMinutes = maxMinutes,
                    CurrentMinutes = _remeasureTimeValueInternal,
                    Owner = Window.GetWindow(this)
                };

                if (dialog.ShowDialog() == true)
                {
                    if (!RequireEditorTarget(target))
                        return;

                    // Clamped to 1 through the maximum. For example, a choice of 0 sends
                    // "AT+RETR1", and 150 on firmware "1" sends "AT+RETR99".
                    var valueToSend = Math.Max(1, Math.Min(dialog.SelectedMinutes, maxMinutes)).ToString(CultureInfo.InvariantCulture);

                    if (!await SendAsync("AT+RETR" + valueToSend, target))
                        return;

                    if (!RequireEditorTarget(target))
                        return;

                    // Uses the same clamp as the sent value, so the stored minutes match what went
                    // to the device.
                    _remeasureTimeValueInternal = Math.Max(1, Math.Min(dialog.SelectedMinutes, maxMinutes));
                    UpdateRemeasureTimeText();
                    SaveSettingsValues();
                }
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"RetryTimeCard_Click failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Needs the current-sensor and power-injection bits. The counter-reset callback captures
        /// the same editor target as the dialog, so a reset pressed after a reconnect is refused
        /// like any other edit.
        /// </summary>
        private async void PowerInjectorCard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!CheckConnectionAndCapability(requiresConnection: true, requiresCurrentSensor: true, requiresPowerInjection: true))
                {
                    return;
                }

                var target = CaptureEditorTarget();

                var dialog = new PowerInjectorDialog
                {
                    Title = "Power Injector",
                    Message = "Injects a preset amount of energy into your battery. Most useful when you know the battery capacity and its state of charge. Only works when the app is disconnected. Set 0 to disable.",
                    CurrentValue = _powerInjectionAmountValueInternal,
                    Owner = Window.GetWindow(this),
                    ResetCounterCallback = () =>
                    {
                        // Fire-and-forget, because the dialog callback is synchronous.
                        // ResetPowerCounterAsync shows its own message on a link change.
                        _ = ResetPowerCounterAsync(target);
                    }
                };

                if (dialog.ShowDialog() == true)
                {
                    if (!RequireEditorTarget(target))
                        return;

                    // Negative values are clamped to 0, which takes the disable path in
                    // CommitPowerInjectionAsync.
                    await CommitPowerInjectionAsync(Math.Max(0.0, dialog.SelectedValue), target);
                }
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"PowerInjectorCard_Click failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Zero disables injection with a single AT+INJP0.00. A positive amount sends the full
        /// sequence, commits only when every step was sent on the same link, and then starts a
        /// delayed read-back of the device's mode.
        /// </summary>
        private async Task CommitPowerInjectionAsync(double value, HardwareEditorTarget target)
        {
            if (value <= 0.0)
            {
                LoggingHelper.Log("HardwareModePage: Power Injector set to 0 - sending AT+INJP0.00 only");

                if (!await SendAsync("AT+INJP0.00", target))
                    return;

                if (!RequireEditorTarget(target))
                    return;

                _powerInjectionAmountValueInternal = 0.0;
                UpdatePowerInjectionText();
                SaveSettingsValues();
                return;
            }

            // For example, 20 Wh with PD confirmed sends AT+PDMO2, AT+AUTO1, AT+HLEN1, AT+HWSM0,
            // AT+PLEN0 and AT+INJP20.00, in that order. Without PD, the first command is left out.
            var commands = new List<string>();

            if (IsPdSupplyConfirmed)
                commands.Add("AT+PDMO2");

            commands.Add("AT+AUTO1");
            commands.Add("AT+HLEN1");
            commands.Add("AT+HWSM0");
            commands.Add("AT+PLEN0");
            commands.Add("AT+INJP" + Fixed2(value));

            // The targeted sequence stops at the first step refused for a changed link. Steps
            // already sent stay on the device, but local state and settings are not changed.
            if (!await SendSequenceAsync(commands, target))
                return;

            if (!RequireEditorTarget(target))
                return;

            // Only the injection amount is stored locally. The mode, enabled and active fields are
            // updated later from the read-back replies.
            _powerInjectionAmountValueInternal = value;
            UpdatePowerInjectionText();
            SaveSettingsValues();

            // Read back which mode the device actually ended up in.
            _ = RequeryModeStateAfterInjectionAsync();
        }

        /// <summary>
        /// Sends AT+HWSM?, AT+HLEN? and AT+AUTO? about 1.5, 2.5 and 3.5 seconds after the start.
        /// The sweep stops when it is superseded, the link changes, the page unloads or the device
        /// disconnects.
        /// </summary>
        private async Task RequeryModeStateAfterInjectionAsync()
        {
            // Cancel any sweep still running for an earlier action, then take ownership of
            // the fresh one.
            CancelInjectionRequery();

            var cts = new CancellationTokenSource();
            _injectionRequeryCts = cts;
            var token = cts.Token;
            // The epoch is captured after cancellation and before any delay, so each step can tell
            // whether a connect or disconnect happened while it waited.
            var epoch = _connectionEpoch;

            try
            {
                string[] queries = ["AT+HWSM?", "AT+HLEN?", "AT+AUTO?"];

                // Offsets from the sweep start, not gaps between queries.
                double[] offsetsSeconds = [1.5, 2.5, 3.5];

                // Deadlines are measured against one stopwatch, so a slow send does not push
                // the later queries back.
                var clock = Stopwatch.StartNew();

                for (var i = 0; i < queries.Length; i++)
                {
                    // For example, if the first send finishes at 1.8 seconds, the second waits
                    // only 0.7 seconds to land at 2.5. A negative result skips the wait and sends
                    // at once.
                    var delay = offsetsSeconds[i] - clock.Elapsed.TotalSeconds;

                    if (delay > 0)
                        await Task.Delay(TimeSpan.FromSeconds(delay), token);

                    // Checked after each wait, because the epoch, the page and the link can all
                    // change during a delay.
                    if (token.IsCancellationRequested || epoch != _connectionEpoch
                        || !IsLoaded || !IsDeviceConnected)
                    {
                        return;
                    }

                    // Uses the untargeted send; the epoch check just above guards the link for
                    // this sweep.
                    await SendAsync(queries[i]);
                }
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer action or the page was left.
            }
            catch (Exception ex)
            {
                try { LoggingHelper.Log($"RequeryModeStateAfterInjectionAsync failed: {ex.Message}"); } catch { }
            }
            finally
            {
                // Clears the field only if it still refers to this sweep, so a newer sweep's
                // source is not lost. Each sweep disposes its own source.
                if (ReferenceEquals(_injectionRequeryCts, cts))
                    _injectionRequeryCts = null;

                cts.Dispose();
            }
        }

        private void CancelInjectionRequery()
        {
            // Snapshot first: cancelling synchronously runs the continuation's finally,
            // which clears the field and disposes the source.
            var pending = _injectionRequeryCts;
            _injectionRequeryCts = null;

            // A source already disposed by a finished sweep throws ObjectDisposedException on
            // Cancel; that case is ignored.
            try { pending?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// The target is checked before and after the send, so the zero display only appears when
        /// the reset went out on the link the dialog was opened for.
        /// </summary>
        private async Task ResetPowerCounterAsync(HardwareEditorTarget target)
        {
            // Counter resets target the same connection the dialog was opened on - after an
            // intervening disconnect or replug the receiving device would differ from the
            // one the user asked.
            if (!RequireEditorTarget(target))
                return;

            if (!await SendAsync("AT+PWGA0", target))
                return;

            if (!RequireEditorTarget(target))
                return;

            // The display shows zero right away instead of waiting for the next energy report.
            CurrentWh = "0.00 Wh";
        }

        // ------------------- HELPERS -------------------

        private static string Fixed2(double value) => value.ToString("F2", CultureInfo.InvariantCulture);

        // Device connectivity lives on BluetoothEngine, not on this page - every command
        // send below gates on it.
        public bool IsDeviceConnected => _bluetoothEngine?.IsConnected ?? false;

        /// <summary>
        /// Null and false both count as unconfirmed, so AT+PDMO2 is only sent for a confirmed PD
        /// supply.
        /// </summary>
        private bool IsPdSupplyConfirmed => _isPdSupply == true;

        /// <summary>
        /// Every bit of the requested mask must be set, and nothing counts before the first report.
        /// For example, a reported 0b0110 satisfies 0b0100 but not 0b1000.
        /// </summary>
        private bool HasCapability(uint capability) => _capabilitiesReceived && (_capabilities & capability) == capability;

        /// <summary>
        /// Shows the not-connected box when there is no link and returns false, so callers can
        /// simply stop.
        /// </summary>
        private bool RequireConnection()
        {
            if (IsDeviceConnected)
                return true;

            System.Windows.MessageBox.Show(NotConnectedMessage, "Not connected", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        private void ShowCapabilitiesPending() =>
            System.Windows.MessageBox.Show(CapabilitiesPendingMessage, "Please wait", MessageBoxButton.OK, MessageBoxImage.Information);

        /// <summary>
        /// Three outcomes: the capability is present; capabilities are still pending, so the wait
        /// box is shown and CAPA is asked again; or the reply arrived without the bit, so the
        /// caller's message is shown.
        /// </summary>
        private bool RequireCapability(uint capability, string title, string message)
        {
            if (HasCapability(capability))
                return true;

            // Capabilities not read yet: ask again - the connect-path query may have timed
            // out - and say so instead of the misleading "not supported" verdict.
            if (!_capabilitiesReceived)
            {
                ShowCapabilitiesPending();
                _ = SendAsync("AT+CAPA?");
                return false;
            }

            System.Windows.MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// Checks run in the order connection, current sensor, power injection, and only the first
        /// failing check shows its box.
        /// </summary>
        private bool CheckConnectionAndCapability(bool requiresConnection, bool requiresCurrentSensor, bool requiresPowerInjection)
        {
            if (requiresConnection && !RequireConnection())
                return false;

            if (requiresCurrentSensor && !RequireCapability(Constants.CAPA_CURRENT_SENSOR, NotSupportedTitle, CurrentSensorUnsupportedMessage))
                return false;

            if (requiresPowerInjection && !RequireCapability(Constants.CAPA_POWER_INJECTION, NotSupportedTitle, NotSupportedMessage))
                return false;

            return true;
        }

        /// <summary>
        /// True means the command was handed to the engine and that call completed. It does not
        /// mean the device replied. The only refusal here is a missing link.
        /// </summary>
        private async Task<bool> SendAsync(string command)
        {
            if (!IsDeviceConnected)
            {
                LoggingHelper.Log($"HardwareModePage: Not sent '{command}' - Bluetooth not connected");
                return false;
            }

            LoggingHelper.Log($"HardwareModePage: Sending {command}");
            await _bluetoothEngine.SendString(command);
            return true;
        }

        /// <summary>
        /// Sends a device sequence in order and stops at the first failed step, so a partial
        /// write is never followed by the rest of the sequence.
        /// </summary>
        private async Task<bool> SendSequenceAsync(IEnumerable<string> commands)
        {
            // Stops at the first command that was not sent, so later commands never run after a
            // refused one.
            foreach (var command in commands)
            {
                if (!await SendAsync(command))
                    return false;
            }

            return true;
        }

        // ------------------- EPOCH-GUARDED EDITOR SENDS -------------------
        //
        // A dialog can stay open across an entire disconnect/reconnect. These capture the
        // link identity when the dialog opens and compare it before sending and before
        // saving, so a device swap fails here instead of writing the edited value to a
        // different device.

        /// <summary>
        /// Captures the connection the dialog is about to act against: the page's connection
        /// epoch and the engine's connection generation.
        /// </summary>
        private HardwareEditorTarget CaptureEditorTarget()
        {
            // Pairs the page's epoch with the engine's connection generation, using 0 when there
            // is no engine.
            return new HardwareEditorTarget(_connectionEpoch, _bluetoothEngine?.ConnectionGeneration ?? 0);
        }

        /// <summary>
        /// The current epoch, generation and connected flag are all passed, so the target decides
        /// whether the link it captured is still the live one.
        /// </summary>
        private bool EditorTargetStillCurrent(HardwareEditorTarget target)
        {
            return target.IsCurrent(_connectionEpoch, _bluetoothEngine?.ConnectionGeneration ?? 0, IsDeviceConnected);
        }

        /// <summary>
        /// Every failed check shows the device-changed box, so an edit never disappears silently.
        /// </summary>
        private bool RequireEditorTarget(HardwareEditorTarget target)
        {
            if (EditorTargetStillCurrent(target))
                return true;

            // Always tell the user why their edit was not applied.
            System.Windows.MessageBox.Show(DeviceChangedMessage, DeviceChangedTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// Epoch-guarded single send for editor-driven commands. The engine re-checks the
        /// target before writing and reports whether the command was written; the completion
        /// source runs its continuation asynchronously so this method never resumes inside
        /// the engine's send.
        /// </summary>
        private async Task<bool> SendAsync(string command, HardwareEditorTarget target)
        {
            // The target is checked once here and again by the engine just before writing, through
            // the predicate passed below.
            if (!EditorTargetStillCurrent(target))
            {
                LoggingHelper.Log($"HardwareModePage: Not sent '{command}' - editor's device link is no longer current");
                return false;
            }

            LoggingHelper.Log($"HardwareModePage: Sending {command}");
            // The engine's callback reports whether the command was actually written. The result
            // comes from that report, not from SendString finishing.
            var outcome = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _bluetoothEngine.SendString(command, CancellationToken.None, "hardwareMode",
                () => EditorTargetStillCurrent(target), written => outcome.TrySetResult(written));
            // Asynchronous continuations mean the code after this await does not run inside the
            // engine's callback.
            return await outcome.Task;
        }

        /// <summary>
        /// Epoch-guarded sequence send. Each step is checked against the caller's target, so
        /// a reconnect in the middle aborts before the next step lands on a later link.
        /// </summary>
        private async Task<bool> SendSequenceAsync(IEnumerable<string> commands, HardwareEditorTarget target)
        {
            // Each step is checked against the caller's target, so a reconnect between steps stops
            // the sequence before the next command goes out.
            foreach (var command in commands)
            {
                if (!await SendAsync(command, target))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is passed. This string
        /// overload is separate from the dependency-property override above.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the new value equals the old. For example, setting
        /// "Connected" twice raises one event.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
