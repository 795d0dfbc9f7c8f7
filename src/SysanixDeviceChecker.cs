using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Analytics;

namespace ZenbeTro {
    /// <summary>
    /// Manages the connection and testing of Sysanix devices using the 3-phase power testing algorithm.
    /// Tests both PIO20 (power stop) and PIO21 (power resume) functionality before confirming connection.
    /// </summary>
    public partial class SysanixDeviceChecker {
        private readonly BluetoothEngine ble;
        private readonly BatteryEngine batteryEngine;
        private int currentTestingPhase;
        private bool isCheckingDevice;
        private bool isConnectionConfirmed;
        private bool singleConnectionCandidate;
        private MyScanResult? selectedDevice;
        private List<MyScanResult>? scanResults;
        private int connectionAttempts;
        /// <summary>
        /// Set by Destroy and never read in the code shown here.
        /// </summary>
        private bool expectedDisconnect;
        private CancellationTokenSource? testingCancellationTokenSource;
        private Stopwatch? _connectionStopwatch;

        // Timing constants
        internal const int FIRST_CONNECTION_TIMEOUT_MS = 12000;
        private const int CONNECTION_TIMEOUT_MS = 5000;
        private const int PHASE_TIMEOUT_MS = 8000;
        private const int POWER_UP_TIMEOUT_MS = 40000;
        private const int MAX_CONNECTION_RETRIES = 3;
        private const int RETRY_DELAY_MS = 1000;
        private const int POWER_STATE_CHECK_INTERVAL_MS = 250;
        private const int RSSI_FILTER_DEFAULT = -100; // Default RSSI filter value from settings

        private ISysanixDeviceCheckerCallback? listenerCallback;

        public bool TestingPDPowerDrop { get; set; }

        /// <summary>Address of the most recent device that <see cref="Connect"/> or the automatic run linked to.</summary>
        public ulong LastSuccessfulConnectedAddress { get; private set; }

        private readonly VariablesSingleton vars = VariablesSingleton.Instance;

        // Callback for connection events
        public interface ISysanixDeviceCheckerCallback {
            void OnPhysicalSysanixDeviceConfirmed(MyScanResult connectedDevice);
            void OnDeviceConnected(MyScanResult connectedDevice);
            void OnDeviceConnectionFailed(MyScanResult failedDevice, int numRetries);
            void OnDeviceConnectionTimeout(MyScanResult timedOutDevice);
            void OnTestingPhaseChanged(int phase, string phaseName);
            void OnNoMoreDevicesToTry();
        }

        public SysanixDeviceChecker(
            BluetoothEngine bleManager,
            BatteryEngine batteryEngine) {


            this.ble = bleManager;
            this.batteryEngine = batteryEngine;


            ble.HardwareVersionReceived += Ble_HardwareVersionReceived;
            ble.FirmmwareVersionReceived += Ble_FirmmwareVersionReceived;
        }

        /// <summary>
        /// Starts the device testing process on the passed devices, or on the global scan results
        /// when none are passed.
        /// </summary>
        public async Task<bool> StartDeviceTestingAsync(List<MyScanResult> devices, ISysanixDeviceCheckerCallback? callback, CancellationToken cancellationToken = default) {
            LoggingHelper.Log($"SysanixDeviceChecker starting device testing - disposing BLEScanEngine, using {devices?.Count ?? 0} passed devices or the global device array");
            App.DisposeBLEScanEngine();
            listenerCallback = callback;
            isConnectionConfirmed = false;
            isCheckingDevice = true;
            currentTestingPhase = 0;
            singleConnectionCandidate = false;

            // Cancel any existing testing operation
            testingCancellationTokenSource?.Cancel();
            testingCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            try {
                // Retrieve scan results from the passed list, else from the global device array
                List<MyScanResult>? rawScanResults = devices;
                // Without passed devices, polls up to 5 times, 200 ms apart (about 800 ms at most),
                // because the global scan list can still be empty just after the scan engine is
                // disposed. The loop stops as soon as a non-empty list comes back.
                for (int retryCount = 0; retryCount < 5 && (rawScanResults == null || rawScanResults.Count == 0); retryCount++) {
                    if (retryCount > 0) {
                        LoggingHelper.Log($"Retry {retryCount}/{5}: Waiting {200}ms for global scan results");
                        await Task.Delay(200, testingCancellationTokenSource.Token);
                    }
                    rawScanResults = vars.GetGlobalScanResults();
                    LoggingHelper.Log($"Retrieved {rawScanResults.Count} devices from global scan results (attempt {retryCount + 1})");
                }

                scanResults = FilterAndSortDevices(rawScanResults);
                // Uses the count from before filtering, so a single device that was seen counts as
                // the only candidate even if the RSSI filter drops it.
                singleConnectionCandidate = rawScanResults?.Count == 1;

                // Check if we have devices to test
                if (scanResults == null || !scanResults.Any()) {
                    LoggingHelper.Log("No devices to test after filtering");
                    callback?.OnNoMoreDevicesToTry();
                    return false;
                }

                LoggingHelper.Log($"Starting to test {scanResults.Count} devices");
                foreach (var device in scanResults) {
                    LoggingHelper.Log($"  Device: {device.deviceName} / {BluetoothEngine.MacToHex(device.deviceAddress)} RSSI={device.RSSI}dBm");
                }

                // Track device scan completed
                AnalyticsService.Instance.TrackDeviceScanCompleted(scanResults.Count, 0);

                // Try to connect to the first device
                return await TryNextSysanixAsync();
            } catch (Exception ex) {
                LoggingHelper.Log($"Error in StartDeviceTestingAsync: {ex.Message}");
                return false;
            } finally {
                isCheckingDevice = false;
            }
        }

        /// <summary>
        /// Tries to connect to a device using the 3-phase testing algorithm.
        /// </summary>
        public async Task<bool> TryConnectAsync(MyScanResult scanResult, CancellationToken cancellationToken) {
            // Create a temporary scan results list with just this device
            var singleDeviceList = new List<MyScanResult> { scanResult };
            var tempCallback = new LegacyCallbackAdapter();

            // Start the connection attempt
            return await StartDeviceTestingAsync(singleDeviceList, tempCallback, cancellationToken);
        }

        /// <summary>
        /// Filters and sorts devices based on RSSI and connection history.
        /// </summary>
        private List<MyScanResult> FilterAndSortDevices(List<MyScanResult>? devices) {
            if (devices == null || !devices.Any()) {
                return new List<MyScanResult>();
            }

            // Get RSSI filter from settings or use default
            int rssiFilter = vars.GeneralSettings?.RSSIFilterValue ?? RSSI_FILTER_DEFAULT;
            // Any setting below -99 means "no filter": -150 is below every RSSI reading in
            // practice, so every device passes. The default of -100 therefore also turns filtering
            // off.
            if (rssiFilter < -99) rssiFilter = -150;

            // Filter out devices below RSSI threshold
            var filteredDevices = devices.Where(d => d.RSSI > rssiFilter).ToList();
            LoggingHelper.Log($"Filtered {devices.Count} devices to {filteredDevices.Count} (RSSI > {rssiFilter}dBm)");

            // With zero or one device there is nothing to sort, so the settings lookup is skipped.
            if (filteredDevices.Count <= 1) {
                return filteredDevices;
            }

            // Sort: known devices first (by recency), then by RSSI
            var appSettings = App.JsonSettingsManager?.Settings;
            var history = appSettings?.KnownDeviceHistory;

            if (history == null) {
                // Fall back to LastConnectedDeviceAddress from VariablesSingleton
                var lastAddr = vars.GeneralSettings?.LastConnectedDeviceAddress ?? 0;
                // OrderByDescending on a bool puts true first, so the last connected address leads
                // and the rest follow by signal strength, strongest first.
                return filteredDevices
                    .OrderByDescending(d => d.deviceAddress == lastAddr)
                    .ThenByDescending(d => d.RSSI)
                    .ToList();
            }

            // Order is: devices in the history first, then by the history value (most recent
            // first), then strongest RSSI. Devices not in the history get the default value and
            // tie, so among them RSSI decides.
            return filteredDevices
                .OrderByDescending(d => history.ContainsKey(d.deviceAddress))
                .ThenByDescending(d => history.GetValueOrDefault(d.deviceAddress))
                .ThenByDescending(d => d.RSSI)
                .ToList();
        }

        /// <summary>
        /// Takes the scan results in order until one is confirmed. Each device gets up to
        /// MAX_CONNECTION_RETRIES link attempts (the first bounded by FIRST_CONNECTION_TIMEOUT_MS,
        /// later ones by CONNECTION_TIMEOUT_MS), then the 3-phase physical test; a device that
        /// fails either is dropped and the next one is tried.
        /// </summary>
        private async Task<bool> TryNextSysanixAsync() {
            var token = testingCancellationTokenSource!.Token;
            while (scanResults != null && scanResults.Count > 0 && !token.IsCancellationRequested) {
                var device = scanResults[0];
                scanResults.RemoveAt(0);
                selectedDevice = device;
                _connectionStopwatch = Stopwatch.StartNew();
                LoggingHelper.Log($"Trying {device.deviceName} / {BluetoothEngine.MacToHex(device.deviceAddress)}");

                bool linked = false;
                bool timedOut = false;
                for (connectionAttempts = 1; connectionAttempts <= MAX_CONNECTION_RETRIES; connectionAttempts++) {
                    using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                    attemptCts.CancelAfter(connectionAttempts == 1 ? FIRST_CONNECTION_TIMEOUT_MS : CONNECTION_TIMEOUT_MS);
                    linked = await ble.Connect(device.deviceAddress, attemptCts.Token, "SysanixDeviceChecker: TryNextSysanixAsync");
                    timedOut = !linked && attemptCts.IsCancellationRequested && !token.IsCancellationRequested;
                    if (linked || token.IsCancellationRequested || connectionAttempts == MAX_CONNECTION_RETRIES) break;
                    LoggingHelper.Log($"Connection attempt {connectionAttempts}/{MAX_CONNECTION_RETRIES} failed, retrying in {RETRY_DELAY_MS}ms");
                    await Task.Delay(RETRY_DELAY_MS, token);
                }
                if (token.IsCancellationRequested) break;

                if (!linked) {
                    if (timedOut) listenerCallback?.OnDeviceConnectionTimeout(device);
                    else listenerCallback?.OnDeviceConnectionFailed(device, connectionAttempts);
                    continue;
                }

                // Recorded as Connect records it: once the link is up, before the physical test.
                RecordConnectedAddress(device.deviceAddress);
                listenerCallback?.OnDeviceConnected(device);
                if (await TestPhysicalConnectionAsync()) {
                    return await ConfirmConnectionAsync(device);
                }

                // Not the charger this laptop is plugged into: drop the link and try the next one.
                LoggingHelper.Log($"Physical test failed for {BluetoothEngine.MacToHex(device.deviceAddress)}");
                vars.intendedDisconnect = true;
                await ble.Disconnect(true, "TryNextSysanixAsync");
                listenerCallback?.OnDeviceConnectionFailed(device, connectionAttempts);
            }

            selectedDevice = null;
            if (!token.IsCancellationRequested) {
                listenerCallback?.OnNoMoreDevicesToTry();
            }
            return false;
        }

        /// <summary>
        /// Tests physical connection using the 3-phase power testing algorithm.
        /// </summary>
        private async Task<bool> TestPhysicalConnectionAsync() {
            try {
                LoggingHelper.Log("Starting 3-phase physical connection test");

                // If the OS cannot report whether external power is present, a power toggle cannot
                // be observed, so the device cannot be identified and the test gives up before
                // sending anything.
                if (BatteryEngine.CurrentPowerState == PowerState.Unknown) {
                    return false;
                }

                // Disable OTG auto mode for testing
                await ble.SendString("AT+AAUT0", testingCancellationTokenSource.Token);
                // Gives the accessory half a second to act on the auto-mode change before the
                // power state is read as the baseline.
                await Task.Delay(500, testingCancellationTokenSource.Token);

                var initialPowerState = BatteryEngine.CurrentPowerState;
                LoggingHelper.Log($"Initial power state: {initialPowerState}");

                if (initialPowerState == PowerState.Unknown) {
                    return false;
                }

                // A laptop that starts on battery takes the longer route 1 -> 2 -> 3: power on,
                // then off, then on again. A laptop already charging starts at phase 2 and runs 2
                // -> 3.
                if (initialPowerState == PowerState.Discharging) {
                    return await StartTestingPhase(1);
                }

                return await StartTestingPhase(2);
            } catch (Exception ex) {
                LoggingHelper.Log($"Error in TestPhysicalConnectionAsync: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Starts a specific testing phase of the 3-phase algorithm.
        /// </summary>
        private async Task<bool> StartTestingPhase(int phase) {
            try {
                // Checked before the callback and any commands, so a cancelled run does not report
                // a new phase or send commands to the accessory.
                if (testingCancellationTokenSource?.Token.IsCancellationRequested == true) {
                    return false;
                }

                currentTestingPhase = phase;
                LoggingHelper.Log($"Starting testing phase {phase}");

                switch (phase) {
                    case 1:
                        // PHASE 1: Device not charging initially
                        listenerCallback?.OnTestingPhaseChanged(1, "Taking power up");
                        var phase1Check = await GetStabilizedPowerState();

                        if (phase1Check == PowerState.Discharging) {
                            LoggingHelper.Log("Phase 1: Device not charging, sending PIO21 to start charging");
                            await ble.SendString("AT+PDMO1", testingCancellationTokenSource.Token);
                            await ble.SendString("AT+PDMO2", testingCancellationTokenSource.Token);
                            await ble.SendString("AT+HALF1", testingCancellationTokenSource.Token);
                            await ble.SendString("AT+PIO21", testingCancellationTokenSource.Token);
                            return await CheckDelayedState(PowerState.Charging, "start charging", 2, POWER_UP_TIMEOUT_MS);
                        }
                        break;

                    case 2:
                        // PHASE 2: Device charging, test PIO20 (power stop)
                        listenerCallback?.OnTestingPhaseChanged(2, "Taking power down");
                        var phase2Check = await GetStabilizedPowerState();

                        LoggingHelper.Log($"Phase 2: Stabilized power state is {phase2Check}");
                        if (phase2Check == PowerState.Charging) {
                            LoggingHelper.Log("Phase 2: Device charging, sending PIO20 to stop charging");
                        } else {
                            LoggingHelper.Log("Phase 2: Device not charging (race condition), but proceeding with PIO20 test");
                        }

                        // Set flag to prevent recursive state change notifications
                        vars.chargingIntentionallyPaused = true;
                        await ble.SendString("AT+PDMO1", testingCancellationTokenSource.Token);
                        await ble.SendString("AT+PIO20", testingCancellationTokenSource.Token);
                        return await CheckDelayedState(PowerState.Discharging, "stop charging", 3, PHASE_TIMEOUT_MS);

                    case 3:
                        // PHASE 3: Device not charging, test PIO21 (power resume)
                        listenerCallback?.OnTestingPhaseChanged(3, "Taking power up");
                        var phase3Check = await GetStabilizedPowerState();

                        if (phase3Check == PowerState.Discharging) {
                            LoggingHelper.Log("Phase 3: Device not charging, sending PIO21 to resume charging");

                            // Reset flag for normal charging control
                            vars.chargingIntentionallyPaused = false;

                            await ble.SendString("AT+PDMO1", testingCancellationTokenSource.Token);
                            await ble.SendString("AT+PDMO2", testingCancellationTokenSource.Token);
                            await ble.SendString("AT+HALF1", testingCancellationTokenSource.Token);
                            await ble.SendString("AT+PIO21", testingCancellationTokenSource.Token);
                            // A nextPhase of 0 makes CheckDelayedState treat reaching Charging as
                            // the end of the test and return true.
                            return await CheckDelayedState(PowerState.Charging, "resume charging", 0, POWER_UP_TIMEOUT_MS);
                        }
                        break;
                }

                // Reached when phase 1 or 3 does not see Discharging, or when the phase number is
                // not 1 to 3.
                LoggingHelper.Log($"Phase {phase}: Current power state doesn't match phase requirements");
                return false;
            }
            catch (Exception ex) {
                LoggingHelper.Log($"Error in StartTestingPhase {phase}: {ex.Message}");
                return false;
            }
            finally {
                // Restore flag for phases that set it (Phase 2 and Phase 3)
                if (phase == 2 || phase == 3) {
                    vars.chargingIntentionallyPaused = false;
                }
            }
        }

        /// <summary>
        /// Gets a stabilized power state by sampling multiple times to filter out transient readings.
        /// </summary>
        /// <returns>The most common power state from 3 samples, or last sample if all different.</returns>
        private async Task<PowerState> GetStabilizedPowerState() {
            var samples = new List<PowerState>();

            // Take 3 samples with 100ms intervals
            for (int i = 0; i < 3; i++) {
                // Returns a single live reading when cancelled, so callers still get a state
                // without waiting out the delays.
                if (testingCancellationTokenSource?.Token.IsCancellationRequested == true) {
                    return BatteryEngine.CurrentPowerState;
                }

                batteryEngine.UpdateBatteryInfo();
                samples.Add(BatteryEngine.CurrentPowerState);

                if (i < 2) { // Don't delay after the last sample
                    await Task.Delay(100, testingCancellationTokenSource.Token);
                }
            }

            // Return the most common state (majority vote)
            var stabilizedState = samples.GroupBy(s => s)
                                        .OrderByDescending(g => g.Count())
                                        .First().Key;

            LoggingHelper.Log($"Power state samples: [{string.Join(", ", samples)}] -> stabilized: {stabilizedState}");
            return stabilizedState;
        }

        /// <summary>
        /// Checks if the device has reached an expected power state within a timeout.
        /// </summary>
        private async Task<bool> CheckDelayedState(PowerState expectedState, string stateName, int nextPhase, int timeoutMs) {
            try {
                LoggingHelper.Log($"Waiting for expected state: {expectedState} ({stateName}), timeout {timeoutMs}ms");

                // Create proper timeout using linked cancellation tokens
                using var phaseCts = CancellationTokenSource.CreateLinkedTokenSource(testingCancellationTokenSource.Token);
                // Two limits apply: the token ends the wait in real time, and waitTime counts only
                // the polling delays. Whichever comes first ends the loop, and a timeout through
                // the token lands in the OperationCanceledException handler.
                phaseCts.CancelAfter(timeoutMs);

                int waitTime = 0;

                while (waitTime < timeoutMs && !phaseCts.Token.IsCancellationRequested) {
                    batteryEngine.UpdateBatteryInfo();
                    var currentState = BatteryEngine.CurrentPowerState;

                    // Log progress every 2 seconds
                    if (waitTime % 2000 == 0) {
                        LoggingHelper.Log($"Current power state: {currentState}, waiting for: {expectedState} (waited {waitTime}ms/{timeoutMs}ms)");
                    }

                    if (currentState == expectedState) {
                        LoggingHelper.Log($"Expected state '{expectedState}' reached after {waitTime}ms");

                        if (nextPhase > 0 && nextPhase <= 3) {
                            // A 1 s pause before the next phase lets the new power state settle. A
                            // timeout in this phase during the pause counts as a failure.
                            await Task.Delay(RETRY_DELAY_MS, phaseCts.Token);
                            return await StartTestingPhase(nextPhase);
                        } else {
                            LoggingHelper.Log("All testing phases completed successfully");
                            return true;
                        }
                    }

                    await Task.Delay(POWER_STATE_CHECK_INTERVAL_MS, phaseCts.Token);
                    waitTime += POWER_STATE_CHECK_INTERVAL_MS;
                }

                LoggingHelper.Log($"Expected state '{expectedState}' not reached within timeout ({timeoutMs}ms)");
                return false;
            } catch (OperationCanceledException) {
                LoggingHelper.Log($"CheckDelayedState cancelled for state: {expectedState}");
                return false;
            } catch (Exception ex) {
                LoggingHelper.Log($"Error in CheckDelayedState: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Confirms the connection with the device and saves its address.
        /// </summary>
        private async Task<bool> ConfirmConnectionAsync(MyScanResult device) {
            try {
                LoggingHelper.Log($"Confirming connection to {device.deviceName}");
                // Set before the settings are saved and the commands are sent, so the flag stays
                // true even if a later step throws and this method returns false.
                isConnectionConfirmed = true;

                // Save the connected device address
                vars.GeneralSettings.LastConnectedDeviceAddress = device.deviceAddress;
                App.SettingsManager?.SaveSettings(vars.GeneralSettings);
                LoggingHelper.Log($"Saved device address {BluetoothEngine.MacToHex(device.deviceAddress)} to settings");

                // Enable PBEF1
                await ble.SendString("AT+PBEF1", testingCancellationTokenSource.Token);

                // Enable PAFT1
                await ble.SendString("AT+PAFT1", testingCancellationTokenSource.Token);

                LoggingHelper.Log("Connection confirmed and device configured");

                // Record that this hardware was confirmed as a Sysanix.
                try {
                    ZenbeTro.Services.Fleet.FleetPairGate.RecordConnection(
                        ZenbeTro.Services.Fleet.FleetClient.DefaultFolder);
                } catch (Exception mex) {
                    LoggingHelper.Log("Could not record the Fleet connection marker: " + mex.Message);
                }

                // Track device connected event
                _connectionStopwatch?.Stop();
                AnalyticsService.Instance.TrackDeviceConnected(device.deviceName, _connectionStopwatch?.ElapsedMilliseconds ?? 0);

                // Set device context for error correlation
                AnalyticsService.Instance.SetDeviceContext(device.deviceName, vars.FirmwareVersion, vars.HardwareVersion);

                listenerCallback?.OnPhysicalSysanixDeviceConfirmed(device);
                return true;
            } catch (Exception ex) {
                LoggingHelper.Log($"Error in ConfirmConnectionAsync: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Destroys the device checker and cleans up resources.
        /// </summary>
        public void Destroy(string origin = "Unknown") {
            LoggingHelper.Log("SysanixDeviceChecker destroy called from: " + origin);

            try {
                // Cancel any ongoing operations
                testingCancellationTokenSource?.Cancel();
                testingCancellationTokenSource?.Dispose();
                testingCancellationTokenSource = null;

                // Clear state
                isConnectionConfirmed = false;
                isCheckingDevice = false;
                currentTestingPhase = 0;
                expectedDisconnect = true;

                // Clear scan results
                scanResults?.Clear();
                scanResults = null;

                // Clear selected device
                selectedDevice = null;

                // Clear callback
                listenerCallback = null;

                LoggingHelper.Log("SysanixDeviceChecker destroyed successfully");
            } catch (Exception ex) {
                LoggingHelper.Log($"Error during SysanixDeviceChecker destruction: {ex.Message}");
            }
        }

        /// <summary>
        /// Connects to the device and checks that it is a physical Sysanix.
        /// </summary>
        public async Task<bool> Connect(MyScanResult scanResult, CancellationToken cancellationToken) {
            try {
                if (!await ble.Connect(scanResult.deviceAddress, cancellationToken, "SysanixDeviceChecker: Connect")) {
                    LoggingHelper.Log("connection failed");
                    return false;
                }

                LoggingHelper.Log($"BLE connection successful for device {scanResult.deviceAddress:X12}");

                // The address is saved as soon as the Bluetooth link is up, before the physical
                // test, so a device that then fails the test is still stored as the last connected
                // device.
                RecordConnectedAddress(scanResult.deviceAddress);

                // A cancellation that arrives during the connect is honoured by dropping the link
                // at once rather than sending power commands.
                if (cancellationToken.IsCancellationRequested) {
                    vars.intendedDisconnect = true;
                    await ble.Disconnect(true, "TryConnectAsync");
                    return false;
                }

                if (await CheckPhysicalConnection(cancellationToken)) {
                    TestingPDPowerDrop = false;
                    return true;
                }

                // TestingPDPowerDrop is set only by TryStartCharging. When it is set, a failed
                // check is followed by a reconnect to the same address, and the result of that
                // reconnect is returned without running the physical test again.
                if (TestingPDPowerDrop) {
                    // Disconnect from current device and retest with same address
                    LoggingHelper.Log("Testing after PD power drop", "SysanixDeviceChecker");
                    if (ble.IsConnected) {
                        LoggingHelper.Log("Device remained connected after PD powerdrop. Disconnecting..", "SysanixDeviceChecker");
                        vars.intendedDisconnect = true;
                        await ble.Disconnect(true, "");
                    }

                    // Reset flag
                    TestingPDPowerDrop = false;

                    // Small delay to ensure clean disconnection
                    await Task.Delay(100);

                    // Retest with same device address
                    return await ble.Connect(scanResult.deviceAddress, cancellationToken, "SysanixDeviceChecker: TryConnectAsync");
                } else {
                    // No physical connection detected - disconnect and return false to test next device
                    vars.intendedDisconnect = true;
                    await ble.Disconnect(true, "TryConnectAsync");
                    return false;
                }
            } catch (TaskCanceledException) {
                return false;
            } finally {
                // Cleared on every exit path, including a thrown cancellation, so the flag never
                // carries over into the next Connect call.
                TestingPDPowerDrop = false;
            }
        }

        private void RecordConnectedAddress(ulong address) {
            LastSuccessfulConnectedAddress = address;
            vars.CurrentDeviceAddress = address;
            vars.GeneralSettings.LastConnectedDeviceAddress = address;
            App.SettingsManager?.SaveSettings(vars.GeneralSettings);
            LoggingHelper.Log($"Saved MAC address {address:X12} to GeneralSettings and persisted to disk");
        }

        private async Task<bool> CheckPhysicalConnection(CancellationToken cancellationToken) {
            var currentState = BatteryEngine.CurrentPowerState;

            LoggingHelper.Log($"Current power state is {currentState}", "SysanixDeviceChecker.CheckPhysicalConnection");

            if (currentState == PowerState.Unknown) {
                return false;
            }

            // Assigned but not read in the code that follows.
            bool wasInitiallyDischarging = currentState == PowerState.Discharging;

            // Capture which connection we are about to test, so the PIO21 restore below
            // only goes to this same link.
            ulong testedAddress = ble.currentDeviceAddress;
            long testedGeneration = ble.ConnectionGeneration;

            if (wasInitiallyDischarging) {
                LoggingHelper.Log("Device is not charging; skipping repower step and proceeding to PIO20 confirmation.", "SysanixDeviceChecker");
            }

            // Step 1: Device is charging - trigger intentional pause then send PIO20
            LoggingHelper.Log("device charging, sending PIO20");
            // The flag is set for the whole power-off wait and cleared right after it. A
            // cancellation during the wait clears it and restores power before returning.
            vars.chargingIntentionallyPaused = true;
            await ble.SendString("AT+PDMO1", cancellationToken);
            await ble.SendString("AT+PIO20", cancellationToken);

            // Wait for device to drain (charging stops)
            int waitTime = 0;
            // Polls every 500 ms for up to 5000 ms, which is about 10 readings before giving up on
            // Discharging.
            while (BatteryEngine.CurrentPowerState != PowerState.Discharging && waitTime < CONNECTION_TIMEOUT_MS) {
                try {
                    await Task.Delay(500, cancellationToken);
                } catch (OperationCanceledException) {
                }
                if (cancellationToken.IsCancellationRequested) {
                    vars.chargingIntentionallyPaused = false;
                    if (ble.IsCurrentLink(testedAddress, testedGeneration)) {
                        await ble.SendOnLinkAsync("AT+PIO21", testedAddress, testedGeneration, () => true);
                    }
                    return false;
                }
                batteryEngine.UpdateBatteryInfo();
                waitTime += 500;
            }

            var stateAfterPIO20 = BatteryEngine.CurrentPowerState;
            LoggingHelper.Log($"charging status after PIO20: {stateAfterPIO20}");
            vars.chargingIntentionallyPaused = false;

            if (stateAfterPIO20 != PowerState.Discharging) {
                // The restore is sent only when the state is Unknown. If the laptop is still
                // clearly Charging, external power is evidently still present, so nothing is
                // restored.
                if (stateAfterPIO20 == PowerState.Unknown &&
                    ble.IsCurrentLink(testedAddress, testedGeneration)) {
                    // Do not let a missing response leave the external source disabled
                    // if identification fails.
                    await ble.SendOnLinkAsync(
                        "AT+PIO21",
                        testedAddress,
                        testedGeneration,
                        () => !cancellationToken.IsCancellationRequested);
                }
                LoggingHelper.Log("External power loss was not confirmed after PIO20");
                return false;
            }

            // Device successfully paused charging via PIO20
            LoggingHelper.Log("PIO20 test passed, now testing PIO21 to confirm charging resume");

            // Step 2: Device not charging - test PIO21 (resume charging)
            // PDMO2 and HALF1 are sent before PIO21
            await ble.SendString("AT+PDMO2", cancellationToken);
            await ble.SendString("AT+HALF1", cancellationToken);
            await ble.SendString("AT+PIO21", cancellationToken);

            // Wait for charging to resume
            waitTime = 0;
            // Resuming power gets a longer limit than removing it: 8000 ms, or 16 polls of 500 ms.
            while (BatteryEngine.CurrentPowerState != PowerState.Charging && waitTime < PHASE_TIMEOUT_MS) {
                await Task.Delay(500, cancellationToken);
                if (cancellationToken.IsCancellationRequested) {
                    return false;
                }
                batteryEngine.UpdateBatteryInfo();
                waitTime += 500;
            }

            LoggingHelper.Log($"charging status after PIO21: {BatteryEngine.CurrentPowerState}");

            if (BatteryEngine.CurrentPowerState != PowerState.Charging) {
                LoggingHelper.Log("device not charging after PIO21 - connection test failed");
                return false;
            }

            LoggingHelper.Log("PIO21 test passed - device can both stop and start charging");

            return true;
        }

        /// <summary>
        /// Not called from the code shown here. It returns true when the wait times out as well as
        /// when charging resumes, and false only if the link drops or the wait is cancelled.
        /// </summary>
        private async Task<bool> TryStartCharging(CancellationToken cancellationToken) {
            int waitTime = 0;
            TestingPDPowerDrop = true;
            await ble.SendString("AT+PDMO1", cancellationToken);

            // Send PIO21 to trigger dummy load and PSU to enter charging state
            await ble.SendString("AT+PIO21", cancellationToken);

            while ((BatteryEngine.CurrentPowerState != PowerState.Charging) && waitTime < 10000) {
                await Task.Delay(500, cancellationToken);
                if (!ble.IsConnected) {
                    return false;
                }
                if (cancellationToken.IsCancellationRequested) {
                    return false;
                }
                batteryEngine.UpdateBatteryInfo();
                waitTime += 500;
            }

            return true;
        }

        // No-op callback used by TryConnectAsync.
        private class LegacyCallbackAdapter : ISysanixDeviceCheckerCallback {
            public void OnPhysicalSysanixDeviceConfirmed(MyScanResult connectedDevice) { }
            public void OnDeviceConnected(MyScanResult connectedDevice) { }
            public void OnDeviceConnectionFailed(MyScanResult failedDevice, int numRetries) { }
            public void OnDeviceConnectionTimeout(MyScanResult timedOutDevice) { }
            public void OnTestingPhaseChanged(int phase, string phaseName) { }
            public void OnNoMoreDevicesToTry() { }
        }

        // Event handlers for BLE data
        private void Ble_HardwareVersionReceived(string data) {
            vars.HardwareVersion = data;
        }

        private void Ble_FirmmwareVersionReceived(string data) {
            vars.FirmwareVersion = data;
        }

    }
}
