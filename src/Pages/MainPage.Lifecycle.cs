/*
 * Glues MainPage to the engines and services it watches, and manages the page's lifetime.
 * OnPage_Loaded subscribes to those sources, refreshes every display and starts the page's timers.
 * OnPage_Unloaded stops the timers and animations, flushes pending actions, saves settings and
 * then unsubscribes. Events from the battery engine, status handlers, settings and timers are
 * moved onto the dispatcher before they touch UI elements. Charging and scheduler status lines are
 * merged through interlocked flags, so only one refresh of each is queued at a time. Queued charge
 * edits are committed together, the limit first and then the allowed charge drop.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using ZenbeTro.Engines;
using ZenbeTro.Engines.Battery;
using ZenbeTro.Engines.Passthrough;
using static ZenbeTro.Engines.ChargingProfileRecorder;
using ZenbeTro.Extensions;
using ZenbeTro.Helpers;
using ZenbeTro.Models;
using ZenbeTro.Services;
using ZenbeTro.Services.Fleet;
using ZenbeTro.Services.SoundAlarm;
using ZenbeTro.Settings;

namespace ZenbeTro.Pages
{
    public partial class MainPage : Page, INotifyPropertyChanged
    {
        #region Charge edit queueing

        // Commits every queued charge edit at once, in a fixed order: the limit
        // first, then the allowed charge drop.
        private void CommitPendingChargeEdits()
        {
            // Every queued field is copied to a local and cleared before anything is committed, so
            // a nested or repeated call made while committing finds an empty queue and commits
            // nothing twice.
            var pending = pendingDevice;
            var pendingBurst = pendingLimitBurst;
            var pendingTarget = pendingLimitTarget;
            var pendingDev = pendingLimitDevice;
            var pendingPrompt = _pendingManualPrompt;
            var pendingDrop = pendingAllowedChargeDropEdit;
            pendingDevice = null;
            pendingLimitBurst = null;
            pendingLimitTarget = null;
            pendingLimitDevice = null;
            _pendingManualPrompt = null;
            pendingAllowedChargeDropEdit = false;
            chargeEditsStartedUtc = null;
            // limitApplied is true only when both the burst and the target were queued and
            // CommitChargeLimitBurst returned true. If either value is null, the && short-circuits
            // and the burst is never sent.
            bool limitApplied = pendingBurst != null
                && pendingTarget != null
                && CommitChargeLimitBurst(
                    pendingBurst.Value, pendingTarget.Value, pendingDev, pendingPrompt);
            // The queued drop (also picked up by a pending limit burst) commits after
            // the limit, so its refresh keeps the local cap just applied.
            CommitPendingOfflineAllowedChargeDrop();
            // The limit and drop commits above have already run at this point; pendingDevice, the
            // binding stamped at input time, only gates the charge action below.
            if (pending == null) return;
            var captured = pending.Value;
            // The policy compares the captured engine and address with the current engine, address
            // and connection state. On a mismatch no charge action is taken and the cards are
            // reset instead.
            if (!IsSameActiveDevice(captured))
            {
                LoggingHelper.Log(
                    "MainPage: active device changed before queued charge edits were committed; not applied to the new connection", "MainPage");
                // Switch the cards back to the current connection's settings.
                RefreshControlCards();
                return;
            }
            // A charge action is needed only when a drop edit was queued and no limit burst was
            // committed. When the limit applied, this step is skipped.
            if (pendingDrop && !limitApplied)
            {
                App.TakeChargeAction("MainPage.AllowedChargeDrop", false);
            }
        }

        /// <summary>
        /// True while the user is editing a charge limit: the value is queued but not
        /// sent yet.
        /// </summary>
        internal bool HasOpenChargeLimitEdit
            => _limitGesture != null
               || pendingLimitBurst != null
               || BatteryComponent.IsPointerEditing
               || BatteryComponent.HasPendingLimitEdit;

        /// <summary>
        /// Refreshes the charge limit display and the allowed charge drop buttons for the tray.
        /// </summary>
        internal void RefreshChargeLimitFromTray()
        {
            // The limit display is hydrated before the drop buttons are updated.
            HydrateChargeLimitDisplay();
            UpdateAllowedChargeDropButtons();
        }

        /// <summary>
        /// The connection the page is bound to right now. Edits are stamped with it at
        /// input time, so a queued edit does not drain into a different device.
        /// </summary>
        private DeviceBinding CurrentDeviceBinding()
            => new DeviceBinding(App.ControlEngine, App.GetCurrentDeviceAddressAsULong());

        /// <summary>
        /// True when an edit stamped with the captured binding may still be applied. The decision
        /// is left to OfflineLocalProfilePolicy, which is given both the captured and the current
        /// engine and address.
        /// </summary>
        private bool IsSameActiveDevice(DeviceBinding captured)
            => OfflineLocalProfilePolicy.ConnectedEditApplies(captured.Engine, captured.Address,
                IsDeviceConnected, App.ControlEngine, App.GetCurrentDeviceAddressAsULong());

        #endregion

        /// <summary>
        /// Reacts only to "chargeLevel". The level is read on the raising thread, and may be
        /// uint.MaxValue when it is unknown; the UI work then goes through Dispatcher.SafeInvoke.
        /// </summary>
        private void BatteryManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName == "chargeLevel")
                {
                    // The meter shows the engine's confirmed percentage only.
                    var newLevel = SocForDisplay();
                    LoggingHelper.LogDebug($"MainPage: Battery level changed to {newLevel}%");

                    Dispatcher.SafeInvoke(() =>
                    {
                        // Update the BatteryControl ChargeLevel property
                        BatteryComponent.ChargeLevel = newLevel;
                        // After the meter changes, the scheduler notice, the resume card and the
                        // status card are redrawn. The status card reuses the last stored status
                        // text rather than a new one.
                        RefreshSchedulerNotice();
                        RefreshSchedulerResumeCard();
                        ApplyChargingStatusPresentation(chargingStatusMessage);
                        LoggingHelper.LogDebug($"MainPage: BatteryComponent.ChargeLevel updated to {newLevel}%");
                    });
                }
            }
            catch (Exception ex)
            {
                // Failures are logged by message only and are not rethrown to the engine that
                // raised the event.
                LoggingHelper.Log("MainPage: Error handling battery property change: " + ex.Message);
            }
        }

        /// <summary>
        /// Raised by NotifyPropertyChanged so that WPF bindings on this page re-read their values.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no argument, CallerMemberName passes the calling member's name, such as a property
        /// setter's. OnPage_Loaded passes explicit names instead.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Records the start time and duration, then replaces any previous timer with a new
        /// 1-second System.Timers.Timer. The timer fires off the UI thread, so each tick marshals
        /// to the dispatcher. There it redraws the mode text and stops the countdown once elapsed
        /// time reaches the duration. For example, with a duration of 30, the tick about 30 s after
        /// the start sees elapsed ≥ 30 and calls StopHalfPowerModeCountdown.
        /// </summary>
        public void StartHalfPowerModeCountdown(int durationSeconds)
        {
            try
            {
                isHalfPowerModeActive = true;
                halfPowerModeStartTime = DateTime.Now;
                halfPowerModeDurationSeconds = durationSeconds;

                // Stop any existing timer
                halfPowerCountdownTimer?.Stop();
                // The old timer is stopped and disposed before being replaced, so two countdowns
                // do not tick at once.
                halfPowerCountdownTimer?.Dispose();

                // Create new timer that updates every second
                halfPowerCountdownTimer = new System.Timers.Timer(1000);
                halfPowerCountdownTimer.Elapsed += (sender, e) =>
                {
                    try
                    {
                        Dispatcher.SafeInvoke(() =>
                        {
                            UpdatePdModeDescription();

                            // Check if half power mode has expired
                            var elapsedSeconds = (DateTime.Now - halfPowerModeStartTime).TotalSeconds;
                            // A duration of 0 or less stops the countdown on its first tick.
                            if (elapsedSeconds >= halfPowerModeDurationSeconds)
                            {
                                StopHalfPowerModeCountdown();
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper.Log("Error in half power countdown timer: " + ex.Message);
                    }
                };

                // The timer is started first and the description is redrawn straight away, so the
                // countdown suffix shows without waiting a full second.
                halfPowerCountdownTimer.Start();

                // Immediately update the display
                UpdatePdModeDescription();

                LoggingHelper.Log($"Started half power mode countdown: {durationSeconds} seconds");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error starting half power mode countdown: " + ex.Message);
            }
        }

        /// <summary>
        /// Resets the three fields to the values UpdatePdModeDescription treats as inactive (false,
        /// DateTime.MinValue, 0), which removes the countdown suffix. It is called from the timer
        /// tick on the dispatcher and from OnPage_Unloaded.
        /// </summary>
        public void StopHalfPowerModeCountdown()
        {
            try
            {
                isHalfPowerModeActive = false;
                halfPowerModeStartTime = DateTime.MinValue;
                halfPowerModeDurationSeconds = 0;

                // Stop and dispose of the timer
                halfPowerCountdownTimer?.Stop();
                halfPowerCountdownTimer?.Dispose();
                // Clearing the field makes later ?. calls on the timer do nothing.
                halfPowerCountdownTimer = null;

                // Update the display
                UpdatePdModeDescription();

                LoggingHelper.Log("Stopped half power mode countdown");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error stopping half power mode countdown: " + ex.Message);
            }
        }

        public void UpdateBatteryCapacity(double capacityPercentage)
        {
            try
            {
                // The setter carries the value to the display; OnPage_Loaded computes it as 100
                // minus Degradation.
                BatteryCapacityPercentage = capacityPercentage;

                LoggingHelper.Log($"Updated battery capacity: {capacityPercentage:F1}%");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error updating battery capacity: " + ex.Message);
            }
        }

        /// <summary>
        /// Updates the RSSI display for the connected device.
        /// </summary>
        /// <param name="rssi">Signal strength in dBm</param>
        public void UpdateConnectedDeviceRssi(short rssi)
        {
            try
            {
                // A change goes through the ConnectedDeviceRssi property so bound views update.
                ConnectedDeviceRssi = rssi;
                LoggingHelper.Log($"Updated connected device RSSI: {rssi} dBm");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error updating connected device RSSI: " + ex.Message);
            }
        }

        /// <summary>
        /// Refreshes RSSI from current scan results (called when page loads to get initial value).
        /// </summary>
        private void RefreshRssiFromScanResults()
        {
            try
            {
                // Finds the Bluetooth engine through the hosting MainWindow. If the page is not in
                // a MainWindow, the chain yields null and nothing happens.
                var mainWindow = Window.GetWindow(this) as MainWindow;
                var bluetoothEngine = mainWindow?.GetBluetoothEngine();

                if (bluetoothEngine != null && bluetoothEngine.IsConnected && bluetoothEngine.currentDeviceAddress != 0)
                {
                    // The connected device is matched in the scan list by address. An RSSI of 0 is
                    // treated as no reading and leaves the display as it is.
                    var currentDevice = bluetoothEngine.SysanixDevices.FirstOrDefault(d => d.deviceAddress == bluetoothEngine.currentDeviceAddress);
                    if (currentDevice != null && currentDevice.RSSI != 0)
                    {
                        // Only update when the value has changed
                        if (ConnectedDeviceRssi != currentDevice.RSSI)
                        {
                            // An update is made only when the value differs, so repeated refreshes
                            // with the same reading write no log lines.
                            UpdateConnectedDeviceRssi(currentDevice.RSSI);
                            LoggingHelper.Log($"Refreshed RSSI from scan results: {currentDevice.RSSI} dBm");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error refreshing RSSI from scan results: " + ex.Message);
            }
        }

        /// <summary>
        /// Chooses one of three texts: "Not connected" when disconnected, the handler's current
        /// status when it is non-empty, and "Connected" otherwise. Each text is applied on the
        /// dispatcher.
        /// </summary>
        private void RefreshStatusLabel()
        {
            try
            {
                if (!IsDeviceConnected)
                {
                    Dispatcher.SafeInvoke(() =>
                    {
                        ApplyChargingStatusPresentation("Not connected");
                    });
                    return;
                }

                // Try to get the current charging status from the handler
                var currentStatus = _deviceScannerStatusHandler?.GetCurrentChargingStatus();
                if (!string.IsNullOrEmpty(currentStatus))
                {
                    Dispatcher.SafeInvoke(() =>
                    {
                        ApplyChargingStatusPresentation(currentStatus);
                        LoggingHelper.LogDebug("Status label refreshed with: " + currentStatus, "MainPage");
                    });
                }
                else
                {
                    // Fall back to a default status
                    Dispatcher.SafeInvoke(() =>
                    {
                        ApplyChargingStatusPresentation("Connected");
                        LoggingHelper.LogDebug("Status label refreshed with default: Connected", "MainPage");
                    });
                }
            }
            catch (Exception ex)
            {
                // On failure, one more attempt is made with a text based only on the connection
                // state. Any error from that attempt is swallowed.
                LoggingHelper.Log("Error refreshing status label: " + ex.Message, "MainPage");

                try
                {
                    Dispatcher.SafeInvoke(() =>
                    {
                        ApplyChargingStatusPresentation(IsDeviceConnected ? "Connected" : "Not connected");
                    });
                }
                catch
                {
                    // If we can't set the status label, we'll skip it
                }
            }
        }

        private void ApplyChargingStatusPresentation(string text)
        {
            // The text is stored first so that later redraws from the battery and scheduler
            // handlers can reapply the same status. This method sets element properties directly,
            // so it must run on the UI thread.
            chargingStatusMessage = text;
            // PresentChargingStatus turns the text into a title, subtitle, glyph and tint. Through
            // out parameters it also gives the countdown and the scheduler binding that the
            // subtitle renderer needs.
            var presentation = PresentChargingStatus(
                text, out var countdownSeconds, out var schedulerResumeBinding);
            ChargingStatusLabel.Text = presentation.Title;
            RenderChargingStatusSubtitle(
                presentation.Subtitle, countdownSeconds, schedulerResumeBinding);
            ChargingStatusGlyph.Text = presentation.Glyph;
            bool highContrast = SystemParameters.HighContrast;
            // In high contrast the card background is cleared, and the glyph, ring and disc use
            // ShellBrushTextPrimary. Otherwise the resource keys are chosen by tint.
            // SetResourceReference keeps these brushes following later changes to the resource
            // dictionaries.
            if (highContrast)
            {
                // In high contrast the card falls back to its default background.
                ChargingStatusCard.ClearValue(Border.BackgroundProperty);
            }
            else
            {
                // The card takes the tint's background resource.
                ChargingStatusCard.SetResourceReference(Border.BackgroundProperty,
                    ChargingStatusTintKey(presentation.Tint));
            }
            string accentKey = highContrast
                ? "ShellBrushTextPrimary"
                : ChargingStatusGlyphAccentKey(presentation.Tint);
            ChargingStatusGlyph.SetResourceReference(TextBlock.ForegroundProperty, accentKey);
            ChargingStatusRing.SetResourceReference(Shape.StrokeProperty, accentKey);
            // Same tint as its ring and glyph.
            ChargingStatusDisc.SetResourceReference(Shape.FillProperty, accentKey);
            // The action is refreshed last, after the message and visuals for this status are in
            // place.
            RefreshChargingStatusAction();
        }

        /// <summary>
        /// Maps each of the five tints to a card background resource. Any other value throws
        /// SwitchExpressionException, so a new tint needs an arm here and in
        /// ChargingStatusGlyphAccentKey.
        /// </summary>
        private static string ChargingStatusTintKey(ChargingStatusTint tint)
            => tint switch
            {
                ChargingStatusTint.Blue => "ShellControlTintBlue",
                ChargingStatusTint.Green => "ShellControlTintGreen",
                ChargingStatusTint.Orange => "ShellControlTintOrange",
                ChargingStatusTint.Violet => "ShellControlTintViolet",
                ChargingStatusTint.Yellow => "ShellControlTintYellow",
                _ => throw new SwitchExpressionException(tint),
            };

        /// <summary>
        /// The ink resource for the status glyph, ring and disc of each tint.
        /// </summary>
        private static string ChargingStatusGlyphAccentKey(ChargingStatusTint tint)
            => tint switch
            {
                ChargingStatusTint.Blue => "MacBrushAccent",
                ChargingStatusTint.Green => "MacBrushSuccess",
                ChargingStatusTint.Orange => "MacBrushWarning",
                ChargingStatusTint.Violet => "ControlStatusVioletAccent",
                ChargingStatusTint.Yellow => "ControlStatusYellowAccent",
                _ => throw new SwitchExpressionException(tint),
            };

        /// <summary>
        /// The engine's confirmed percentage. Without one it returns uint.MaxValue,
        /// the unknown value.
        /// </summary>
        private uint SocForDisplay()
            => batteryEngine == null || !batteryEngine.HasCurrentPercent
                ? uint.MaxValue
                : batteryEngine.chargeLevel;

        private void RefreshSoCDisplay()
        {
            // The engine is updated before it is read, so the meter gets the newest value.
            // SocForDisplay yields uint.MaxValue when no confirmed percentage exists.
            try
            {
                // First update the battery engine to get the latest values
                batteryEngine?.UpdateBatteryInfo();
                
                // Then update the display
                BatteryComponent.ChargeLevel = SocForDisplay();
                LoggingHelper.LogDebug($"SoC display refreshed: {batteryEngine.chargeLevel}%", "MainPage");
            }
            catch (Exception ex)
            {
                // Any exception, including one from UpdateBatteryInfo, is logged. The meter is
                // then set once more from SocForDisplay, and a failure there is ignored.
                LoggingHelper.Log("Error refreshing SoC display: " + ex.Message, "MainPage");

                try
                {
                    // Try to set a default value
                    BatteryComponent.ChargeLevel = SocForDisplay();
                }
                catch
                {
                    // If we can't set the default, we'll skip it
                }
            }
        }

        /// <summary>
        /// Applies the visual state for both connected and disconnected pages. When connected, the
        /// limit text gets the ControlLimitGradient brush through a one-time FindResource lookup.
        /// When disconnected, it follows ShellBrushTextPrimary dynamically, and the status card is
        /// collapsed with its slides stopped.
        /// </summary>
        private void ApplyDisconnectedVisualState()
        {
            bool connected = IsDeviceConnected;

            ApplyMainChargeLimitGate();

            if (connected)
            {
                ChargeLimitValueText.Foreground = (Brush)FindResource("ControlLimitGradient");
            }
            else
            {
                ChargeLimitValueText.SetResourceReference(TextBlock.ForegroundProperty, "ShellBrushTextPrimary");
            }

            ChargingStatusCard.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
            if (!connected)
            {
                StopChargingStatusSlides();
            }

            // While connected the offline drop row is not used.
            if (IsDeviceConnected)
            {
                _offlineDropRow = null;
            }
            else if (_offlineDropRow == null)
            {
                RefreshOfflineDropRow();
            }

            UpdateAllowedChargeDropButtons();
            // The reset button's enabled state is taken from AllowedChargeDropEditable after the
            // drop buttons have been updated.
            AllowedChargeDropResetButton.IsEnabled = AllowedChargeDropEditable;
        }

        private void ControlManager_ConnectionLost(object sender, EventArgs e)
        {
            // Losing the connection navigates the page manager back from this page.
            LoggingHelper.Log("Connection lost", "MainPage");
            _pageManager.Back();
        }

        /// <summary>
        /// Subscribes first so that no event is missed, then refreshes every display from current
        /// state. Everything runs in one outer try, so an exception not caught inside a step skips
        /// every later step and is only logged.
        /// </summary>
        private void OnPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SubscribeEvents();
                AttachLocalProfileIdentity();
                LoadCompactCardOrder();
                // Removing the handler before adding it keeps one subscription when Loaded fires
                // more than once, which WPF pages can do across navigations.
                FleetController.Instance.Changed -= RefreshFleetControls;
                FleetController.Instance.Changed += RefreshFleetControls;
                RefreshFleetControls();
                SubscribeFleetCounts();
                RefreshSoCDisplay();
                RefreshStatusLabel();

                // Explicitly update IsDeviceConnected property
                NotifyPropertyChanged("IsDeviceConnected");
                NotifyPropertyChanged("Watts");
                NotifyPropertyChanged("Amps");
                NotifyPropertyChanged("Volts");
                NotifyPropertyChanged("VoltsAmps");
                NotifyPropertyChanged("ChargingSchedulerStatus");
                RefreshSchedulerNotice();
                ConnectedDevice = "";
                NotifyPropertyChanged("AllowedChargeDrop");
                NotifyPropertyChanged("AllowedChargeDropValue");
                UpdateAllowedChargeDropButtons();
                UpdatePdModeDescription();
                // Cleared so that ApplyDisconnectedVisualState rebuilds the offline drop row when
                // disconnected.
                _offlineDropRow = null;
                ApplyDisconnectedVisualState();
                RefreshControlCards();
                // Same remove-then-add guard as the fleet handler, so repeated loads do not stack
                // Tick handlers.
                schedulerSummaryTimer.Tick -= SchedulerSummaryTimer_Tick;
                schedulerSummaryTimer.Tick += SchedulerSummaryTimer_Tick;
                schedulerSummaryTimer.Start();
                StartSoundAlarmTile();
                UpdateControlLayoutMetrics();

                // The capacity and RSSI lookups each have their own try block, so a failure in one
                // does not stop the other or the rest of the load.
                try
                {
                    // Initialize battery capacity display
                    var mainWindow = Window.GetWindow(this) as MainWindow;
                    var batteryInfo = mainWindow?.GetBatteryInfo();
                    if (batteryInfo != null)
                    {
                        // Refresh battery info to get current capacity
                        batteryInfo.Refresh();
                        // Calculate capacity percentage (100 - Degradation)
                        double capacityPercentage = 100 - batteryInfo.Degradation;
                        // For example, a Degradation of 12.5 gives a capacity of 87.5, logged as
                        // "87.5%".
                        UpdateBatteryCapacity(capacityPercentage);
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Error initializing battery capacity: " + ex.Message);
                }

                try
                {
                    // Initialize RSSI display by getting current value from scan results
                    var mainWindow = Window.GetWindow(this) as MainWindow;
                    var bluetoothEngine = mainWindow?.GetBluetoothEngine();

                    // Unlike RefreshRssiFromScanResults, this sets the RSSI without a change check
                    // and logs when no reading is present.
                    if (bluetoothEngine != null && bluetoothEngine.IsConnected && bluetoothEngine.currentDeviceAddress != 0)
                    {
                        var currentDevice = bluetoothEngine.SysanixDevices.FirstOrDefault(d => d.deviceAddress == bluetoothEngine.currentDeviceAddress);
                        if (currentDevice != null && currentDevice.RSSI != 0)
                        {
                            UpdateConnectedDeviceRssi(currentDevice.RSSI);
                            LoggingHelper.Log($"Initialized RSSI from scan results: {currentDevice.RSSI} dBm");
                        }
                        else
                        {
                            LoggingHelper.Log("RSSI not available for connected device (normal behavior)");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log("Error initializing connected device RSSI: " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("MainPage: Error during page load: " + ex.Message);
            }
        }

        private void OnPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Teardown order: gestures and prompts are cancelled first, then timers, holds and
            // animations are stopped. The pending charge action is flushed next, then settings are
            // saved, then handlers are removed. The identity attached at load is detached last.
            // There is no try block here, so an exception in one step skips the steps after it.
            CancelCompactCardGesture();
            CancelManualLimitPrompt();
            StopHalfPowerModeCountdown();
            StopControlHolds();
            StopSoundAlarmTile();
            schedulerSummaryTimer.Stop();
            schedulerSummaryTimer.Tick -= SchedulerSummaryTimer_Tick;
            StopChargingStatusSlides();
            // A false flag stops each scheduler pulse; the numeric arguments are passed as they
            // are.
            SetSchedulerPulse(SchedulerNoticeRing, SchedulerNoticeScale, false, ref animateSchedulerNotice,
                2.0, 1.15);
            SetSchedulerPulse(SchedulerResumeRing, SchedulerResumeScale, false, ref animateSchedulerResume,
                1.5, ControlFontScaleFactor);
            CloseControlEngineDebugPanel();
            // A restart pending behind an open cap slider must not outlive the page.
            FlushPendingChargeAction();
            UnsubscribeFleetCounts();
            // Settings are saved while the local profile identity is still attached.
            SaveAttachedDeviceSettings();
            UnsubscribeEvents();
            DetachLocalProfileIdentity();
        }

        /// <summary>
        /// Adds each handler with += and no earlier removal, so every call adds one more handler
        /// per source. It must be balanced by one UnsubscribeEvents call.
        /// </summary>
        private void SubscribeEvents()
        {
            // Subscribe to BatteryManager events
            batteryEngine.PropertyChanged += BatteryManager_PropertyChanged;

            // Subscribe to ControlManager events
            _controlManager.ConnectionLost += ControlManager_ConnectionLost;

            // Subscribe to DeviceScannerStatusHandler events
            _deviceScannerStatusHandler.ChargingStatusChanged += DeviceScannerStatusHandler_ChargingStatusChanged;

            // Subscribe to EnergyService events
            _energyService.ValuesChanged += EnergyService_ValuesChanged;

            // Subscribe to VariablesSingleton events using the new event system
            vars.SettingsUpdated += OnSettingsUpdated;

            // Subscribe to the settings save timer
            saveSettingsTimer.Elapsed += SaveSettingsTimer_Elapsed;

            // Subscribe to SchedulerStatusMessage events
            _schedulerStatusMessageHandler.SchedulerStatusUpdated += SchedulerStatusMessage_SchedulerStatusUpdated;

            // Check if there's already a scheduler status that we might have missed
            var existingStatus = _schedulerStatusMessageHandler.GetCurrentStatus();
            // Picks up a scheduler status raised before this subscription existed. A
            // whitespace-only status is stored as null.
            if (!string.IsNullOrEmpty(existingStatus))
            {
                LoggingHelper.LogDebug($"MainPage: Found existing scheduler status on subscription: '{existingStatus}'", "MainPage");
                // Update the UI immediately with the existing status
                ChargingSchedulerStatus = string.IsNullOrWhiteSpace(existingStatus) ? null : existingStatus;
            }

            // Subscribe to ControlEngine events for HardwareModeData updates
            try
            {
                // The control engine is reached through the hosting MainWindow; failures here are
                // logged and the rest of the subscription goes on.
                var mainWindow = Window.GetWindow(this) as MainWindow;
                var controlEngine = mainWindow?.GetControlEngine();
                if (controlEngine != null)
                {
                    controlEngine.HardwareModeDataUpdated += ControlEngine_HardwareModeDataUpdated;
                    controlEngine.PropertyChanged += ControlEngine_PropertyChanged;
                    LoggingHelper.LogDebug("Subscribed to ControlEngine events", "MainPage");
                }

            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error subscribing to ControlEngine events: " + ex.Message);

            }

            // Subscribe to BluetoothEngine events for connected device RSSI updates
            try
            {
                var mainWindow = Window.GetWindow(this) as MainWindow;
                var bluetoothEngine = mainWindow?.GetBluetoothEngine();
                if (bluetoothEngine != null)
                {
                    // Drop anything attached to a previous engine before taking this one.
                    if (subscribedBluetoothEngine != null)
                    {
                        // Handlers left on a previously subscribed engine are removed before the
                        // new one is taken.
                        if (subscribedStatHandler != null)
                        {
                            subscribedBluetoothEngine.StatMessageReceived -= subscribedStatHandler;
                        }
                        subscribedBluetoothEngine.OnSysanixConnectionChanged -= ControlCardsLinkChanged;
                    }

                    // The lambda captures this engine in a local, so it always reports the engine
                    // it was attached to. The delegate is kept in subscribedStatHandler because
                    // removal needs that exact instance; a new lambda would not match it.
                    BluetoothEngine statOwner = bluetoothEngine;
                    subscribedStatHandler = (downlink, session) => OnBluetoothStatMessageReceived(statOwner, session);
                    bluetoothEngine.StatMessageReceived += subscribedStatHandler;
                    bluetoothEngine.OnSysanixConnectionChanged += ControlCardsLinkChanged;
                    subscribedBluetoothEngine = bluetoothEngine;
                    // Hardware warning handlers are attached to the same engine, and
                    // UnsubscribeEvents removes them.
                    SubscribeHardwareWarning(bluetoothEngine);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error subscribing to hardware limiter state: " + ex.Message);
            }

        }

        /// <summary>
        /// Only the card refresh is marshalled to the dispatcher. The two property-specific
        /// branches run on the thread that raised the event.
        /// </summary>
        private void OnSettingsUpdated(string propertyName)
        {
            // Refresh the cards that summarise the settings.
            Dispatcher.SafeInvoke(() => RefreshControlCards());

            if (propertyName == "ChargingSchedulerEnabled")
            {
                NotifyPropertyChanged(nameof(ChargingSchedulerStatus));
            }
            else if (propertyName == "PowerDeliveryMode")
            {
                UpdatePdModeDescription();
            }
        }

        private void DeviceScannerStatusHandler_ChargingStatusChanged(object sender, StatusMessageArgs<string> e)
        {
            // Received is set before the merge check, so every line is acknowledged, even one
            // whose refresh is merged into an earlier one.
            e.Received = true;

            // Coalesce bursts of status lines: latest wins, one queued refresh at a time.
            if (Interlocked.Exchange(ref chargingStatusRefreshQueued, 1) != 0)
            {
                return;
            }

            // Skip when the dispatcher is shutting down.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                // The flag is reset whenever no refresh gets queued, so later lines are not
                // blocked for good.
                Interlocked.Exchange(ref chargingStatusRefreshQueued, 0);
                return;
            }
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The flag is cleared before the visibility checks, so a refresh skipped
                    // because the page is hidden still lets the next line queue one.
                    Interlocked.Exchange(ref chargingStatusRefreshQueued, 0);
                    // Only refresh while this page is loaded and shown.
                    if (!IsLoaded || NavigationService?.Content != this
                        || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    {
                        return;
                    }

                    // A line raised before the disconnect can land after
                    // ApplyDisconnectedVisualState; it must not show a live status then.
                    var currentStatus = (App.ControlEngine?.IsRunning ?? false)
                        ? _deviceScannerStatusHandler.GetCurrentChargingStatus()
                        : "Not connected";
                    ApplyChargingStatusPresentation(currentStatus);
                }));
            }
            catch (InvalidOperationException)
            {
                // If BeginInvoke throws either of these exceptions, the flag is reset so a later
                // line can queue again.
                Interlocked.Exchange(ref chargingStatusRefreshQueued, 0);
            }
            catch (TaskCanceledException)
            {
                Interlocked.Exchange(ref chargingStatusRefreshQueued, 0);
            }
        }

        private void SchedulerStatusMessage_SchedulerStatusUpdated(StatusMessageArgs<string> statusMessage)
        {
            // Uses the same flag scheme as the charging status, with its own flag, so the two
            // kinds of status do not block each other.
            statusMessage.Received = true;

            // Same latest-wins coalescing as the charging status line above.
            if (Interlocked.Exchange(ref schedulerStatusRefreshQueued, 1) != 0)
            {
                return;
            }

            // Skip when the dispatcher is shutting down.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
            {
                Interlocked.Exchange(ref schedulerStatusRefreshQueued, 0);
                return;
            }
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Interlocked.Exchange(ref schedulerStatusRefreshQueued, 0);
                    // Only refresh while this page is loaded and shown.
                    if (!IsLoaded || NavigationService?.Content != this
                        || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
                    {
                        return;
                    }

                    var currentStatus = _schedulerStatusMessageHandler.GetCurrentStatus();
                    // A blank status becomes null. The notice, the resume card and the status
                    // card, using the stored message, are then redrawn to match.
                    ChargingSchedulerStatus = string.IsNullOrWhiteSpace(currentStatus) ? null : currentStatus;
                    RefreshSchedulerNotice();
                    RefreshSchedulerResumeCard();
                    ApplyChargingStatusPresentation(chargingStatusMessage);
                }));
            }
            catch (InvalidOperationException)
            {
                Interlocked.Exchange(ref schedulerStatusRefreshQueued, 0);
            }
            catch (TaskCanceledException)
            {
                Interlocked.Exchange(ref schedulerStatusRefreshQueued, 0);
            }
        }

        private void EnergyService_ValuesChanged(double watts, double amps, double volts, StatusMessageArgs<(double Watts, double Amps, double Volts)> messageArgs)
        {
            if (messageArgs != null)
            {
                // messageArgs may be null; it is acknowledged only when present.
                messageArgs.Received = true;
            }

            // Each reading is formatted with one decimal in the current culture. For example,
            // 12.345 becomes "12.3" and 5 becomes "5.0".
            Watts = watts.ToString("0.0");
            Amps = amps.ToString("0.0");
            Volts = volts.ToString("0.0");
        }

        private void SaveSettingsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped first, so each RestartSaveSettingsTimer cycle leads to one
            // save.
            saveSettingsTimer.Stop();
            SaveAttachedDeviceSettings();
        }

        private void UnsubscribeEvents()
        {
            // Unsubscribe from BatteryManager events that were subscribed in this page
            batteryEngine.PropertyChanged -= BatteryManager_PropertyChanged;

            // Unsubscribe from ControlManager events
            _controlManager.ConnectionLost -= ControlManager_ConnectionLost;

            // Unsubscribe from DeviceScannerStatusHandler events
            _deviceScannerStatusHandler.ChargingStatusChanged -= DeviceScannerStatusHandler_ChargingStatusChanged;

            // Unsubscribe from EnergyService events
            _energyService.ValuesChanged -= EnergyService_ValuesChanged;

            // Unsubscribe from VariablesSingleton events
            vars.SettingsUpdated -= OnSettingsUpdated;

            // Unsubscribe from the settings save timer
            saveSettingsTimer.Elapsed -= SaveSettingsTimer_Elapsed;

            // Unsubscribe from SchedulerStatusMessage events
            _schedulerStatusMessageHandler.SchedulerStatusUpdated -= SchedulerStatusMessage_SchedulerStatusUpdated;

            // Unsubscribe from ControlEngine events
            try
            {
                var mainWindow = Window.GetWindow(this) as MainWindow;
                var controlEngine = mainWindow?.GetControlEngine();
                if (controlEngine != null)
                {
                    controlEngine.HardwareModeDataUpdated -= ControlEngine_HardwareModeDataUpdated;
                    controlEngine.PropertyChanged -= ControlEngine_PropertyChanged;
                }

            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error unsubscribing from ControlEngine events: " + ex.Message);

            }

            // Hardware warning handlers are removed before the Bluetooth engine fields are
            // cleared.
            UnsubscribeHardwareWarning();

            // Unsubscribe from BluetoothEngine events
            if (subscribedBluetoothEngine != null)
            {
                if (subscribedStatHandler != null)
                {
                    subscribedBluetoothEngine.StatMessageReceived -= subscribedStatHandler;
                }
                subscribedBluetoothEngine.OnSysanixConnectionChanged -= ControlCardsLinkChanged;
                // Both fields are cleared, so the next SubscribeEvents starts with no earlier
                // engine to detach.
                subscribedBluetoothEngine = null;
            }
            subscribedStatHandler = null;
        }

        private void RestartSaveSettingsTimer()
        {
            // Reset the save debounce on every settings write.
            saveSettingsTimer.Stop();
            saveSettingsTimer.Start();
        }

        private void UpdatePdModeDescription()
        {
            try
            {
                // Order of precedence: "--" when disconnected, then a temporary mode text, then
                // per-device half power, then the label of the saved PowerDeliveryMode.
                if (!IsDeviceConnected)
                {
                    PdModeDescription = "--";
                    return;
                }

                string modeDescription;

                // Check for temporary mode override first
                if (!string.IsNullOrEmpty(temporaryPDMode))
                {
                    modeDescription = temporaryPDMode;
                }
                else if (PerDeviceHalfPower.IsEnabled(VariablesSingleton.Instance.settings))
                {
                    modeDescription = "Half Power";
                }
                else
                {
                    modeDescription = ((PowerMode)vars.settings.PowerDeliveryMode).GetLabel();
                }

                // Add countdown timer if half power mode is active
                if (isHalfPowerModeActive && halfPowerModeStartTime != DateTime.MinValue && halfPowerModeDurationSeconds > 0)
                {
                    var elapsedSeconds = (DateTime.Now - halfPowerModeStartTime).TotalSeconds;
                    var remainingSeconds = Math.Max(0, halfPowerModeDurationSeconds - elapsedSeconds);
                    modeDescription = $"{modeDescription} ({remainingSeconds:F0})";
                }

                PdModeDescription = modeDescription;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error updating PD mode description: " + ex.Message);
                // Any failure shows the fixed text "Basic 5V" instead of the computed description.
                PdModeDescription = "Basic 5V"; // Default fallback
            }
        }
    }
}
