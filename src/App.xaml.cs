using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using Serilog;
using Serilog.Core;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using ZenbeTro.Common;
using ZenbeTro.Helpers;
using ZenbeTro.Services;
using ZenbeTro.Services.Analytics;
using ZenbeTro.Settings.Structures;
using ZenbeTro.Settings;
using ZenbeTro.Engines;
using ZenbeTro.Managers;
using System.Windows.Threading;
using System.IO;
using ZenbeTro.Services.Firmware;
using ZenbeTro.Services.Fleet;
using ZenbeTro.Pages;
using static ZenbeTro.SchedulerEngine;

namespace ZenbeTro
{
    public partial class App : Application
    {
        // Windows API imports for window management
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern IntPtr ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        private const int WM_SHOWWINDOW = 0x00000018;
        private const int SW_PARENTOPENING = 3;
        private const int SW_SHOWNORMAL = 1;

        private readonly CrashHandler _crashHandler;

        // Application-level engine instances - centralized management
        public static BatteryEngine BatteryEngine { get; private set; }
        public static BluetoothEngine BluetoothEngine { get; private set; }
        public static BLEScanEngine BLEScanEngine { get; private set; }
        public static ControlEngine ControlEngine { get; private set; }

        private static int _manualSelectionHolds;
        private static int _isCreatingControlEngine = 0;
        private static bool _enginesInitialized = false;

        private DispatcherTimer bluetoothStateTimer;
        private bool bluetoothStateCheckRunning;
        private bool exiting;

        public static bool IsAutoConnectSuppressedForManualSelection
        {
            // Volatile.Read pairs with the Interlocked updates. Holds may be taken on worker
            // threads and read on the UI thread.
            get { return Volatile.Read(ref _manualSelectionHolds) > 0; }
        }

        public static void HoldAutoConnectForManualSelection()
        {
            // Holds are counted, not flagged, so overlapping manual selections each keep
            // auto-connect suppressed until the last one releases.
            Interlocked.Increment(ref _manualSelectionHolds);
        }

        public static void ReleaseAutoConnectForManualSelection()
        {
            // An extra release would drive the count negative and let a later hold go unnoticed,
            // so a negative result is reset to 0. For example, hold, release, release gives -1,
            // which becomes 0, and the next hold makes it 1 again.
            if (Interlocked.Decrement(ref _manualSelectionHolds) < 0)
            {
                Interlocked.Exchange(ref _manualSelectionHolds, 0);
            }
        }

        /// <summary>
        /// A scan-finish report is stale when the scan it describes is no
        /// longer the current run: a page re-entry stopped it and force-
        /// finished it while its radio stop was still in flight, and the
        /// restarted scan reports on its own. Acting on the old report could
        /// connect the boot device a second time. Reports from other owners
        /// (post-connect device checks) carry no generation and always pass.
        /// </summary>
        private static bool IsStaleScanFinish(List<MyScanResult> scanResults)
        {
            // The engine is read into a local once, so a concurrent dispose or recreate cannot
            // change it between the null check and the generation compare.
            var engine = BLEScanEngine;
            // With no engine, or an empty or missing result list, there is nothing to compare
            // against, so the report is not treated as stale. The callers handle the empty case
            // separately.
            if (engine == null || scanResults == null || scanResults.Count == 0)
            {
                return false;
            }
            // Only the first result's generation is compared. All results in one report are
            // assumed to come from the same run.
            return scanResults[0].ScanGeneration != engine.ScanGeneration;
        }

        /// <summary>
        /// Destroys the BLE scan engine when Bluetooth is unavailable so
        /// no Windows Bluetooth resources remain registered.
        /// </summary>
        public static void DisposeBLEScanEngine()
        {
            if (BLEScanEngine != null)
            {
                var app = System.Windows.Application.Current as App;
                if (app != null)
                {
                    // Unsubscribing happens before Dispose, so a final event raised during dispose
                    // does not reach the App handlers. Each removal is wrapped on its own so that
                    // one failure still lets the others run.
                    try { BLEScanEngine.OnScanStarted -= app.OnAppLevelScanStarted; } catch { }
                    try { BLEScanEngine.OnScanResult -= app.OnAppLevelScanResult; } catch { }
                    try { BLEScanEngine.OnScanFinished -= app.OnAppLevelScanFinished; } catch { }
                }
                BLEScanEngine.Dispose();
                // The field is nulled right after Dispose. CreateBLEScanEngine checks for null, so
                // it builds a fresh engine instead of reusing the disposed one.
                BLEScanEngine = null;
                // Keep ScanManager's cached BLEScanEngine reference in sync —
                // otherwise post-dispose scan retries (from ConnectionAttempting
                // handlers, ConnectToDevice, or _libaRetryTimer) would restart
                // scans on a disposed engine, where the WinRT watcher is null.
                if (ScanManager is ScanManager concreteScanManager)
                {
                    concreteScanManager.NotifyBLEScanEngineDisposed();
                }
            }
        }

        /// <summary>
        /// Recreates the BLE scan engine after Bluetooth becomes ready.
        /// </summary>
        public static void CreateBLEScanEngine()
        {
            // Existing engines are kept. Calling this twice does not create a second watcher or
            // add handlers twice.
            if (BLEScanEngine == null)
            {
                // Get scan timeout from settings to ensure user preferences are respected
                int scanTimeout = GetScanTimeoutFromSettings();
                BLEScanEngine = new BLEScanEngine(scanTimeout);

                // Re-subscribe app-level lifecycle handlers (dispose has removed them)
                var app = System.Windows.Application.Current as App;
                // Without an App instance the engine still exists but raises its events to no
                // app-level handler, so scan-finish auto-connect stays inactive until it is
                // recreated.
                if (app != null)
                {
                    BLEScanEngine.OnScanStarted += app.OnAppLevelScanStarted;
                    BLEScanEngine.OnScanResult += app.OnAppLevelScanResult;
                    BLEScanEngine.OnScanFinished += app.OnAppLevelScanFinished;
                }
                else
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("Current App instance not available for BLEScanEngine event subscription");
                }

                ZenbeTro.Helpers.LoggingHelper.Log("BLEScanEngine recreated");
            }
        }

        /// <summary>
        /// Creates the ControlEngine at the application level to persist across page navigation.
        /// This ensures device connection stays active when navigating between pages.
        /// </summary>
        public static async Task<bool> CreateControlEngineAsync(MyScanResult connectedDevice, CancellationToken cancellationToken = default, bool requireExactLink = false)
        {
            if (connectedDevice == null)
            {
                return false;
            }

            // Prevent multiple simultaneous calls
            if (Interlocked.CompareExchange(ref _isCreatingControlEngine, 1, 0) != 0)
            {
                ZenbeTro.Helpers.LoggingHelper.Log("CreateControlEngineAsync already in progress, skipping duplicate call");
                return false;
            }
            // The token describes an attach generation. Clear observations made
            // by any older attempt before awaiting link verification, then
            // publish only the exact ControlEngine instance that completed this
            // generation. A disposed engine cannot publish new observations.
            ManagedAttach.Clear();

            ControlEngine? attemptEngine = null;
            var openedLink = false;
            var succeeded = false;
            // The linked source lets the finally block cancel this attempt's own awaits without
            // cancelling the caller's token. The caller may share that token with other work, such
            // as the ten-second reconnect deadline.
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var attemptToken = attemptCts.Token;
            try
            {
                // Dispose existing execution engine first
                if (ControlEngine != null)
                {
                    LoggingHelper.Log("Disposing existing ControlEngine before creating new one");
                    // The old engine is disposed before the new one is assigned, so at most one
                    // ControlEngine exists at a time. DisposeControlEngine also clears
                    // ManagedAttach and may notify the profile-identity listeners.
                    DisposeControlEngine();
                }

                // Disable scan BEFORE any ControlEngine initialization to prevent interference
                ScanManager?.DisableScan();
                if (BLEScanEngine?.IsScanning == true)
                    BLEScanEngine.StopScan();
                LoggingHelper.Log("BLE scan disabled before ControlEngine initialization");

                if (requireExactLink)
                {
                    // A zero address cannot be compared with the live link, so an exact-link
                    // request for it can never be confirmed. It is refused before any connect is
                    // attempted.
                    if (connectedDevice.deviceAddress == 0)
                    {
                        ZenbeTro.Helpers.LoggingHelper.Log("Manual ControlEngine attach refused: requested device has no Bluetooth address");
                        return false;
                    }

                    if (!BluetoothEngine.IsConnected || BluetoothEngine.currentDeviceAddress != connectedDevice.deviceAddress)
                    {
                        ZenbeTro.Helpers.LoggingHelper.Log($"Linking to requested device {BluetoothEngine.MacToHex(connectedDevice.deviceAddress)} for manual attach");
                        var linked = await BluetoothEngine.Connect(connectedDevice.deviceAddress, attemptToken, "App.CreateControlEngineAsync: manual selection");
                        if (!linked)
                        {
                            ZenbeTro.Helpers.LoggingHelper.Log("Manual link to requested device did not complete");
                            return false;
                        }

                        // This records that this attempt opened the link itself. Only then may the
                        // cleanup path disconnect it on failure. A link that existed beforehand is
                        // left alone.
                        openedLink = true;
                    }
                }

                // The cancellation is checked here, before the profile seed is prepared, so a
                // cancelled attempt writes no settings.
                attemptToken.ThrowIfCancellationRequested();

                // Loading a profile for an unknown device must happen before
                // ControlEngine initialization. Initialization reads interval and
                // low-threshold settings; a post-handoff load writes profile data,
                // arms an interval burst and forces the scheduler boundary.
                var newDeviceSeed = Settings.OfflineLocalProfileAdoption.PrepareNewDeviceSeed(SettingsManager, JsonSettingsManager);

                // Synchronize charging limit from settings to singleton before ControlEngine creation
                // This ensures Live tab uses correct user-configured limit instead of hardcoded 80%
                var vs = VariablesSingleton.Instance;
                if (JsonSettingsManager?.Settings != null)
                {
                    // ChargingLimit is cast to uint. A negative setting would wrap to a very large
                    // value, so the settings store must keep the limit non-negative.
                    vs.targetChargeLevel = (uint)JsonSettingsManager.Settings.ChargingLimit;
                    LoggingHelper.Log($"Synchronized targetChargeLevel to {vs.targetChargeLevel}% from JSON settings before ControlEngine init");
                }

                LoggingHelper.Log("Creating ControlEngine at App singleton level...");

                // Create execution engine with connected device
                attemptEngine = new ControlEngine(
                    connectedDevice,
                    BatteryEngine,
                    BluetoothEngine,
                    DeviceScannerStatusHandler,
                    EnergyService,
                    SystemEventsService,
                    SettingsManager,
                    SchedulerStatusMessageHandler,
                    SchedulerEngine
                );
                // The engine is published as App.ControlEngine before LoadData. This lets
                // ConfirmAttached use reference identity to detect that the attempt was replaced
                // while it was awaiting.
                ControlEngine = attemptEngine;

                // Subscribe to engine destruction events
                attemptEngine.RequestDestroy += () => OnControlEngineDestroyRequested(attemptEngine);

                // Load settings and initialize engine
                LoggingHelper.Log("Loading ControlEngine data...");
                // Only an automatic attach may reconnect a dropped link while loading. A manual
                // selection needs its exact link.
                await attemptEngine.LoadData(attemptToken, allowRecoveryReconnect: !requireExactLink, newProfileSeed: newDeviceSeed);
                LoggingHelper.Log("ControlEngine.LoadData() completed");
                // This is the first of up to three ownership checks. Each check repeats the full
                // verdict, because every await before it can let the engine be replaced, disposed
                // or cancelled, or let the link move to another address.
                if (!ConfirmAttached(attemptEngine, connectedDevice, requireExactLink, attemptToken, "after initialization"))
                    return false;
                // The charger details page takes the attached charger from here, however it was connected.
                vs.CurrentDeviceAddress = connectedDevice.deviceAddress;

                LoggingHelper.Log("Starting ControlEngine...");
                attemptEngine.Start();
                LoggingHelper.Log("ControlEngine.Start() completed successfully");

                // Hand the verified engine to the UI. Publication is the last
                // operation that can mark this attempt successful; failure
                // below must leave the cleanup path to neutralize the engine.
                if (!await HandOffToUiAsync(attemptEngine, connectedDevice, requireExactLink, attemptToken))
                    return false;

                // Profile identity becomes durable only after the ownership
                // judgement and UI handoff also succeeded. Emptying the seed commits
                // defaults accumulated while initialization was open and preserves a
                // draft edited later, without replacing a newly selected device profile.
                var profileCommit = Settings.OfflineLocalProfileAdoption.CommitAfterHandoff(
                    SettingsManager,
                    JsonSettingsManager,
                    attemptEngine.BoundDeviceProfile,
                    ManagedAttach.PublishedAddress,
                    connectedDevice.deviceAddress);
                // The engine is read into a local once, so both the null check and the
                // ConnectionGeneration argument refer to the same BluetoothEngine instance.
                var fleetBle = BluetoothEngine;
                fleetBle?.PersistFleetDeviceInfo(connectedDevice.deviceAddress, fleetBle.ConnectionGeneration);
                // The scheduler starts only after the profile commit. The commit result is passed
                // in so the scheduler works from the committed profile, not from the seed.
                attemptEngine.BeginSchedulerAfterHandoff(profileCommit);
                Pages.LocalProfileIdentityNotifier.Notify(System.Windows.Application.Current?.Dispatcher);

                LoggingHelper.Log("ControlEngine created and started successfully at App level");
                // `succeeded` is set on the last statement before the return. Any exception thrown
                // before this point still reaches the cleanup in the finally block.
                succeeded = true;
                return true;
            }
            catch (OperationCanceledException)
            {
                ZenbeTro.Helpers.LoggingHelper.Log("ControlEngine attach cancelled or timed out");
                return false;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error creating ControlEngine at App level: " + ex.Message);
                return false;
            }
            finally
            {
                if (!succeeded)
                {
                    // The attempt token is cancelled before cleanup, so any work this attempt left
                    // running (LoadData, Connect) observes cancellation.
                    attemptCts.Cancel();
                    // Order matters here: the engine is abandoned (and the link closed, if this
                    // attempt opened it) before scanning is restored. Otherwise a scan could start
                    // while the abandoned link is still up.
                    await AbandonControlEngineAttemptAsync(attemptEngine, connectedDevice, openedLink);
                    RestoreScanAfterFailedAttach();
                }
                // The flag is cleared only after the async cleanup has finished. A new attempt
                // therefore cannot start while this one is still disposing or disconnecting.
                Interlocked.Exchange(ref _isCreatingControlEngine, 0); // Clear flag
            }
        }

        private static bool ConfirmAttached(ControlEngine attempt, MyScanResult device, bool requireExactLink, CancellationToken cancellationToken, string stage)
        {
            // The verdict combines current-engine identity, disposal, cancellation and, for exact
            // attaches, a live link to the requested address. Anything other than Ready
            // rejects the stage; the verdict name is logged.
            var verdict = Engines.ControlEngineAttachCheck.Evaluate(
                isCurrentEngine: ReferenceEquals(ControlEngine, attempt),
                engineDisposed: attempt.ControlEngineDisposed,
                cancelled: cancellationToken.IsCancellationRequested,
                requireExactLink: requireExactLink,
                bleConnected: BluetoothEngine?.IsConnected ?? false,
                linkedAddress: BluetoothEngine?.currentDeviceAddress ?? 0,
                targetAddress: device.deviceAddress);
            if (verdict == Engines.ControlEngineAttachVerdict.Ready)
                return true;

            ZenbeTro.Helpers.LoggingHelper.Log($"ControlEngine attach not confirmed {stage}: {verdict}");
            return false;
        }

        private static async Task<bool> HandOffToUiAsync(ControlEngine attempt, MyScanResult device, bool requireExactLink, CancellationToken cancellationToken)
        {
            // Remove observations from any earlier abandoned attempt before the UI
            // request crosses a dispatcher boundary. Publication below is the only
            // point where success may be asserted to other code.
            ManagedAttach.Clear();
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // During shutdown there is no UI to navigate. The attach is still judged and
            // published, so the caller's result reflects ownership rather than navigation.
            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                ZenbeTro.Helpers.LoggingHelper.Log("No UI dispatcher ready for handoff; judging attach without navigation");
                return ConfirmAttached(attempt, device, requireExactLink, cancellationToken, "before success")
                       && PublishManagedAttach(attempt, device);
            }

            // The checks and the navigation run on the UI thread, so they are serialized with
            // UI-thread handlers such as the destroy request. InvokeAsync returns a Task of a
            // Task, and Unwrap waits for the inner async body, not just its first synchronous
            // part.
            return await dispatcher.InvokeAsync(async () =>
            {
                if (!ConfirmAttached(attempt, device, requireExactLink, cancellationToken, "before navigation"))
                    return false;

                if (System.Windows.Application.Current?.MainWindow is MainWindow mainWindow)
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("Notifying MainWindow of ControlEngine ready");
                    // Navigation is awaited and may pump messages. That can run code which retires
                    // or replaces the engine, which is why the check after it is repeated.
                    await mainWindow.NavigateToPage("MainPage");
                }

                // The page may show partial notification data or navigation may pump
                // messages that retire the engine, so the UI-thread check is final.
                return ConfirmAttached(attempt, device, requireExactLink, cancellationToken, "after navigation")
                       && PublishManagedAttach(attempt, device);
            }).Task.Unwrap();
        }

        private static bool PublishManagedAttach(ControlEngine attempt, MyScanResult device) {
            var ble = BluetoothEngine;
            // Publish receives both the attempt and the current ControlEngine, plus the live link
            // state. It returns false if they differ or if the link is disconnecting or on another
            // address.
            var published = ManagedAttach.Publish(
                attempt,
                ControlEngine,
                ble?.IsConnected ?? false,
                ble != null && ble.Disconnecting,
                ble?.currentDeviceAddress ?? 0,
                device.deviceAddress);
            if (!published) {
                ZenbeTro.Helpers.LoggingHelper.Log("Managed attach not published: engine or link changed during handoff");
            }
            return published;
        }

        private static void RestoreScanAfterFailedAttach()
        {
            // Another attempt may have succeeded while this one was winding
            // down. Leave that result and its scan lifecycle untouched.
            if (ControlEngine != null || (BluetoothEngine?.IsConnected ?? false))
                return;

            // A firmware-update gate owns the BLE radio: re-enabling scan
            // here would resume scanning before the copy completes. The
            // updater restores scanning when it finishes.
            if (FirmwareUpdateGate.IsUpdating)
                return;

            // A waiting handoff neutralized this engine, but no replacement
            // connection exists. Resume scanning without storing profile or
            // Bluetooth state from the abandoned physical link.
            ScanManager?.EnableScan();
            ZenbeTro.Helpers.LoggingHelper.Log("Scanning permitted again after failed ControlEngine attach");
        }

        private static async Task AbandonControlEngineAttemptAsync(ControlEngine? attempt, MyScanResult device, bool openedLink)
        {
            try
            {
                if (attempt != null)
                {
                    // If the attempt is still the published ControlEngine, it is disposed through
                    // DisposeControlEngine so the static field and ManagedAttach are cleared too.
                    // An engine that was already replaced is only disposed itself, leaving its
                    // replacement in place.
                    if (ReferenceEquals(ControlEngine, attempt))
                        DisposeControlEngine();
                    else
                        attempt.Dispose();
                }

                // The link is closed only if this attempt opened it and it still points at the
                // same address. A link reused from before, or one that moved to another device, is
                // left untouched.
                if (openedLink &&
                    BluetoothEngine != null &&
                    BluetoothEngine.IsConnected &&
                    BluetoothEngine.currentDeviceAddress == device.deviceAddress)
                {
                    // intendedDisconnect is set before Disconnect, so the disconnect handlers
                    // treat it as deliberate and not as a link loss to recover from.
                    VariablesSingleton.Instance.intendedDisconnect = true;
                    await BluetoothEngine.Disconnect(true, "App.AbandonControlEngineAttemptAsync");
                }
            }
            catch (Exception ex)
            {
                ZenbeTro.Helpers.LoggingHelper.Log("Error cleaning up abandoned ControlEngine attach: " + ex.Message);
            }
        }

        /// <summary>
        /// Disposes the ControlEngine at the application level.
        /// </summary>
        public static void DisposeControlEngine()
        {
            // The published state is read before Clear. Listeners are notified only when a
            // published identity actually disappears, so repeated disposes do not send repeated
            // notifications.
            var wasPublished = ManagedAttach.PublishedAddress != 0;
            ManagedAttach.Clear();
            if (ControlEngine != null)
            {
                ZenbeTro.Helpers.LoggingHelper.Log("Disposing ControlEngine at App level");
                try
                {
                    // A throwing Dispose is logged and swallowed, so the field below is still set
                    // to null and no half-disposed engine remains reachable.
                    ControlEngine.Dispose();
                }
                catch (Exception ex)
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("Error disposing ControlEngine: " + ex.Message);
                }
                ControlEngine = null;
            }
            if (wasPublished)
                Pages.LocalProfileIdentityNotifier.Notify(System.Windows.Application.Current?.Dispatcher);
        }

        /// <summary>
        /// Disconnects from the device and cleans up the ControlEngine at the application level.
        /// </summary>
        /// <param name="resumeScanning">
        /// Whether to re-enable device scanning after the disconnect. Callers using
        /// this from within a BLE event handler on a background thread should pass
        /// false and schedule scanning on the UI thread afterwards, since
        /// BLEScanEngine.StartScan() can call PauseDeviceScan() which re-enters
        /// DisconnectFromDevice → BluetoothEngine.Disconnect() → ApplyAsync and
        /// deadlocks the process.
        /// </param>
        public static async Task DisconnectFromDeviceAsync(bool resumeScanning = true)
        {
            ZenbeTro.Helpers.LoggingHelper.Log("Disconnecting from device at App level");

            // Capture bound regardless of ownership. intended_disconnect must be set
            // even when ControlEngine is null (e.g., called from OnExit during app
            // shutdown while BluetoothEngine is still connected via SchedulerEngine).
            // Without this, the watchdog sees Disconnecting=false on its next tick and
            // triggers an unwanted reconnect.
            var ble = BluetoothEngine;
            var engine = ControlEngine;

            // Address and generation are captured together before any await. Every later step
            // checks them again, so work started for this link never lands on a replacement link
            // with the same or a different address.
            var address = ble?.currentDeviceAddress ?? 0;
            var generation = ble?.ConnectionGeneration ?? 0;
            // IsCurrentLink also requires the same ControlEngine. IsDetachedCurrent is used once
            // that engine has been disposed here, when ControlEngine is expected to be null.
            bool IsCurrentLink() => ble != null && BluetoothEngine == ble && ControlEngine == engine;
            bool IsDetachedCurrent() => ble != null && BluetoothEngine == ble && ControlEngine == null;

            if (ble != null && ble.IsCurrentLink(address, generation))
            {
                VariablesSingleton.Instance.intendedDisconnect = true;

                // Set disconnecting flag to prevent any watchdog timer reconnection attempts
                ble.SetWatchdogTimer(false);

                // On a laptop-service link the disconnect commands are sent only
                // for firmware older than version 19.
                bool shouldSendDisconnectCommands = !ble.IsLaptopService;
                if (!shouldSendDisconnectCommands)
                {
                    int? firmwareVersion = engine?.FirmwareVersionThisConnection;
                    shouldSendDisconnectCommands = firmwareVersion.HasValue && firmwareVersion.Value < 19;
                }

                if (shouldSendDisconnectCommands)
                {
                    // Each send is bound to the captured address and generation and guarded by
                    // IsCurrentLink. The engine is expected to skip a write whose link has
                    // changed.
                    await ble.SendOnLinkAsync("AT+BEFC1", address, generation, IsCurrentLink);

                    // Confirmation is independent of the attempted send. A
                    // replacement link can arrive between the two awaited
                    // writes, and the pin command must never follow it.
                    if (!IsCurrentLink() || !ble.IsCurrentLink(address, generation))
                        return;

                    await ble.SendOnLinkAsync("AT+PIO21", address, generation, IsCurrentLink);
                }

                if (!IsCurrentLink() || !ble.IsCurrentLink(address, generation))
                    return;

                // The engine is disposed before the disconnect, so it cannot react to its own link
                // closing, for example by requesting destruction or a reconnect.
                DisposeControlEngine();

                // Scanning resumes only if the disconnect succeeded, the caller asked for it, and
                // no new link is up or being established in the meantime.
                if (await ble.DisconnectLinkAsync(address, generation, IsDetachedCurrent) &&
                    resumeScanning && IsDetachedCurrent() && !ble.IsConnected && !ble.ConnectionInProgress)
                    ScanManager?.EnableScan();
            }
            else
            {
                // A waiting operation can cross while the scheduler is clearing
                // its own record. Neither command may act without confirmation.
                if (!IsCurrentLink())
                {
                    return;
                }

                // No BLE transport ownership is present. Clear only artifacts bound
                // to its engines; never acknowledge or close a replacement link.
                VariablesSingleton.Instance.intendedDisconnect = true;
                ble?.SetWatchdogTimer(false);
                DisposeControlEngine();

                // Close a scheduler-owned transport with no ControlEngine. Do not
                // acknowledge a replacement link, and do not resume scanning while
                // its connection is still being established.
                if (ble != null && ReferenceEquals(BluetoothEngine, ble) && ControlEngine == null &&
                    !ble.IsConnected && ble.ConnectionGeneration == generation)
                {
                    await ble.Disconnect(true, "App.DisconnectFromDeviceAsync");
                }

                // With no BluetoothEngine at all, scanning may still resume, as long as no
                // ControlEngine has been created meanwhile.
                if (resumeScanning && ReferenceEquals(BluetoothEngine, ble) && ControlEngine == null &&
                    (ble == null || (!ble.IsConnected && !ble.ConnectionInProgress)))
                {
                    ScanManager?.EnableScan();
                }
            }
        }

        /// <summary>
        /// Forwards a charging request to the current application-level engine.
        /// </summary>
        public static void TakeChargeAction(string origin, bool triggeredByUser = false)
        {
            ControlEngine?.TakeChargeAction(origin, triggeredByUser);
        }

        /// <summary>
        /// Called by BluetoothConnectorHandler to pass scan results to app-level BluetoothEngine.
        /// </summary>
        public static void HandleScanResult(MyScanResult scanResult)
        {
            if (scanResult == null || BluetoothEngine == null)
                return;

            // This adds without removing duplicates. A device reported more than once appears once
            // per report unless SysanixDevices filters duplicates itself.
            ZenbeTro.Helpers.LoggingHelper.Log($"App-level scan result: {scanResult.deviceAddress}, {scanResult.deviceName}");

            // Forward to BluetoothEngine so it can include this device in SysanixDevices
            // This is essential for LIBA devices which only respond to scanning
            BluetoothEngine.SysanixDevices.Add(scanResult);
        }

        /// <summary>
        /// Gets the current app-level device address.
        /// </summary>
        public static string GetCurrentDeviceAddress()
        {
            return BluetoothEngine?.currentDeviceAddress.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Gets the current app-level device address as ulong.
        /// </summary>
        public static ulong GetCurrentDeviceAddressAsULong()
        {
            return BluetoothEngine?.currentDeviceAddress ?? 0;
        }

        /// <summary>
        /// Subscribes event handlers to app-level engines.
        /// Call this from pages to subscribe to app-level engine events.
        /// </summary>
        public static void SubscribeToEngineEvents(
            BLEScanEngine.ScanResultHandler onScanResult,
            BLEScanEngine.ScanStartedHandler onScanStarted,
            BluetoothEngine.SysanixConnectionChangedHandler onConnectionChanged)
        {
            if (BLEScanEngine != null)
            {
                BLEScanEngine.OnScanResult += onScanResult;
                BLEScanEngine.OnScanStarted += onScanStarted;
            }

            if (BluetoothEngine != null)
            {
                BluetoothEngine.OnSysanixConnectionChanged += onConnectionChanged;
            }
        }

        /// <summary>
        /// Unsubscribes event handlers from app-level engines.
        /// Call this from pages when they are unloaded.
        /// </summary>
        public static void UnsubscribeFromEngineEvents(
            BLEScanEngine.ScanResultHandler onScanResult,
            BLEScanEngine.ScanStartedHandler onScanStarted,
            BluetoothEngine.SysanixConnectionChangedHandler onConnectionChanged)
        {
            if (BLEScanEngine != null)
            {
                BLEScanEngine.OnScanResult -= onScanResult;
                BLEScanEngine.OnScanStarted -= onScanStarted;
            }

            if (BluetoothEngine != null)
            {
                BluetoothEngine.OnSysanixConnectionChanged -= onConnectionChanged;
            }
        }

        /// <summary>
        /// Handles a destruction request from the ControlEngine: disposes it at
        /// the application level and returns to the scan page.
        /// </summary>
        private static async Task OnControlEngineDestroyRequested(ControlEngine requester)
        {
            // A request from a replaced engine is dropped here and again on the UI thread. Between
            // the two checks, another attach may have installed a new engine.
            if (!ReferenceEquals(ControlEngine, requester))
            {
                LoggingHelper.Log("Ignoring stale ControlEngine destroy request: engine already replaced or detached");
                return;
            }

            LoggingHelper.Log("ControlEngine requested destruction - disposing at App level");
            try
            {
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    if (!ReferenceEquals(ControlEngine, requester))
                    {
                        LoggingHelper.Log("Ignoring stale ControlEngine destroy request on UI thread");
                        return;
                    }

                    DisposeControlEngine();

                    if (System.Windows.Application.Current?.MainWindow is MainWindow mainWindow)
                    {
                        await mainWindow.NavigateToScanPage();
                    }
                }).Task.Unwrap();
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error in OnControlEngineDestroyRequested: " + ex.Message);
                // If the UI dispatch failed, the engine is still disposed when it is the
                // requester, so it is not left running without a page.
                try
                {
                    if (ReferenceEquals(ControlEngine, requester))
                    {
                        DisposeControlEngine();
                    }
                }
                catch (Exception disposeEx)
                {
                    LoggingHelper.Log("Error disposing ControlEngine in fallback: " + disposeEx.Message);
                }
            }
        }

        /// <summary>
        /// Handles app-level scan finished events to validate and potentially connect to a single device.
        /// This method uses the SysanixDeviceChecker to properly test discovered devices.
        /// </summary>
        private async void OnAppLevelScanFinished(List<MyScanResult> scanResults)
        {
            try
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"App-level scan finished with {scanResults?.Count ?? 0} results");

                // Don't start device testing while a manual device selection is open.
                // That selection owns the BLE connection lifecycle; device testing would
                // call Disconnect() from this callback while the attempt is still
                // polling/negotiating.
                if (IsAutoConnectSuppressedForManualSelection)
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("Scan finished while manual device selection is open - auto-connect suppressed");
                    return;
                }

                // A scan report from a run that was stopped or restarted after it
                // finished (e.g. a page re-entry stopped and force-finished it
                // while its radio stop was still in flight) must not start a
                // second connect attempt for the same boot device.
                if (IsStaleScanFinish(scanResults))
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("Scan finished for a run that was stopped or restarted - auto-connect skipped");
                    return;
                }

                // Skip if already connected
                if (BluetoothEngine != null && BluetoothEngine.IsConnected)
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("Device already connected at scan finish - skipping device checks");
                    return;
                }

                // An empty report clears the manual-scan mark. A later scan that was not started
                // manually is then treated as automatic.
                if (scanResults == null || scanResults.Count == 0)
                {
                    DeviceScannerStatusHandler?.SetScannerStatusMessage("No devices found");
                    IsManualScan = false;
                    return;
                }

                ZenbeTro.Helpers.LoggingHelper.Log("Starting advanced device testing with SysanixDeviceChecker algorithm");

                // Create application-level device checker callback
                var deviceCheckerCallback = new AppLevelDeviceCheckerCallback();

                // Device testing also needs a deadline. A stopped Windows scan with one stalled
                // GATT read can keep the testing task alive forever, which leaves every page in
                // Bluetooth-off mode even though the dongle is present and healthy.
                using var deviceTestCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));

                // Start device testing on the Dispatcher thread
                try
                {
                    bool connected = false;
                    var dispatcher = System.Windows.Application.Current?.Dispatcher;
                    if (dispatcher == null)
                    {
                        return;
                    }

                    // The scan engine is captured before dispatching. If it was recreated in the
                    // meantime, this report belongs to a dead engine and testing is skipped.
                    var scanEngine = BLEScanEngine;
                    bool? attemptCompleted = await dispatcher.InvokeAsync(async () =>
                    {
                        // A null result means testing never started. The method then returns
                        // quietly, without changing the status or IsManualScan.
                        if (DeviceChecker == null || !ReferenceEquals(scanEngine, BLEScanEngine) ||
                            IsAutoConnectSuppressedForManualSelection || IsStaleScanFinish(scanResults))
                            return (bool?)null;

                        DeviceScannerStatusHandler?.SetScannerStatusMessage("Testing devices...");
                        return (bool?)await DeviceChecker.StartDeviceTestingAsync(
                            scanResults,
                            deviceCheckerCallback,
                            deviceTestCts.Token);
                    }).Task.Unwrap();
                    if (!attemptCompleted.HasValue)
                        return;
                    connected = attemptCompleted.Value;

                    // StartDeviceTestingAsync may return normally after the token fires. The
                    // deadline is therefore checked here as well as in the cancellation catch.
                    if (deviceTestCts.IsCancellationRequested)
                    {
                        DeviceScannerStatusHandler?.SetScannerStatusMessage("Device testing timed out");
                        IsManualScan = false;
                        return;
                    }

                    if (connected)
                    {
                        ZenbeTro.Helpers.LoggingHelper.Log("Successfully found and connected to a validated device");
                        DeviceScannerStatusHandler?.SetScannerStatusMessage("Connected to device");
                    }
                    else
                    {
                        ZenbeTro.Helpers.LoggingHelper.Log("No valid devices found after testing");
                        DeviceScannerStatusHandler?.SetScannerStatusMessage("No valid devices found");
                    }
                    IsManualScan = false;
                }
                catch (OperationCanceledException)
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("Device testing cancelled due to timeout");
                    // Only report a timeout when our own deadline fired — a cancelled
                    // dispatcher operation must not claim a timeout.
                    if (deviceTestCts.IsCancellationRequested) DeviceScannerStatusHandler?.SetScannerStatusMessage("Device testing timed out");
                    return;
                }
                catch (Exception ex)
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("Error during device testing: " + ex.Message);
                    DeviceScannerStatusHandler?.SetScannerStatusMessage("Device testing error: " + ex.Message);
                    return;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("Error in OnAppLevelScanFinished: " + ex.Message);
                    DeviceScannerStatusHandler?.SetScannerStatusMessage("Scan error: " + ex.Message);
                }
                catch
                {
                    // Silent failure
                }
            }
        }

        public static SchedulerEngine SchedulerEngine { get; private set; }

        public static IScanManager ScanManager { get; private set; }

        public static SysanixDeviceChecker DeviceChecker { get; private set; }

        public static ISystemEventsService SystemEventsService { get; private set; }
        public static IDeviceScannerStatusHandler DeviceScannerStatusHandler { get; private set; }
        public static IEnergyService EnergyService { get; private set; }
        public static ISchedulerStatusMessageHandler SchedulerStatusMessageHandler { get; private set; }
        public static SettingsManager SettingsManager { get; private set; }
        public static JsonSettingsManager JsonSettingsManager { get; private set; }
        internal static BluetoothAvailability BluetoothState { get; private set; }
        internal static event Action<BluetoothAvailability>? BluetoothStateChanged;

        /// <summary>
        /// Gets scan timeout from JsonSettingsManager.
        /// </summary>
        private static int GetScanTimeoutFromSettings()
        {
            // The default of 10 seconds is used when settings are missing, the value is zero or
            // negative, or reading throws.
            int defaultTimeout = Constants.DefaultScanTime;
            try
            {
                int timeout = JsonSettingsManager?.Settings?.ScanTimeoutSeconds ?? defaultTimeout;
                if (timeout > 0)
                {
                    return timeout;
                }
                else
                {
                    LoggingHelper.Log($"Invalid scan timeout from settings ({timeout}), using default: {defaultTimeout} seconds");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Failed to load scan timeout from settings: {ex.Message}, using default: {defaultTimeout} seconds");
            }
            return defaultTimeout;
        }

        public static bool IsManualScan { get; set; } = false;

        // Record of the managed attach that the UI handoff last published.
        internal static readonly ManagedAttachRecord ManagedAttach = new ManagedAttachRecord();

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                // A dashboard callback argument is forwarded and this process then shuts down in
                // every case, even if forwarding throws. It never becomes the running instance.
                if (e.Args.Length == 1 && FleetDashboardSession.IsCallbackArgument(e.Args[0]))
                {
                    try
                    {
                        await FleetDashboardSession.ForwardCallbackAsync(e.Args[0]);
                        return;
                    }
                    finally
                    {
                        Shutdown();
                    }
                }

                if (e.Args.Length == 1 && FleetPairRelay.IsPairArgument(e.Args[0]))
                {
                    // A pair link arriving while another instance runs is relayed to it. If
                    // relaying fails, that instance is brought to the front instead, and this
                    // process exits either way.
                    if (IsAnotherInstanceRunning())
                    {
                        try
                        {
                            if (!await FleetPairRelay.ForwardAsync(e.Args[0]))
                                ActivateExistingInstance();
                            return;
                        }
                        finally
                        {
                            Shutdown();
                        }
                    }

                    // With no other instance running, the pair link is held and the startup below
                    // continues, so this process becomes the instance that handles it.
                    FleetPairRelay.Hold(e.Args[0]);
                }

                LoggingHelper.Log("Application started!");

                // Single instance check - if another instance is running, activate it and exit
                if (IsAnotherInstanceRunning())
                {
                    ActivateExistingInstance();
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                FleetPairRelay.ApplyMachinePolicy();
                FleetPairRelay.StartListening();

                // Initialize core engines at application level
                await InitializeCoreEnginesAsync();
            }
            catch (Exception ex)
            {
                try
                {
                    await HandleStartupError(ex);
                }
                catch
                {
                    // Last resort error handling
                }
            }
        }

        /// <summary>
        /// Forces an immediate refresh of the device list from the global array.
        /// </summary>
        public static void ForceDeviceListRefresh()
        {
            try
            {
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    var selectSysanixPage = (System.Windows.Application.Current?.MainWindow as MainWindow)?.GetSelectSysanixPage();
                    if (selectSysanixPage != null)
                    {
                        selectSysanixPage.RefreshDevicesFromGlobalArray();
                        LoggingHelper.Log("Forced immediate device list refresh from global array");
                    }
                    else
                    {
                        LoggingHelper.Log("Could not force device list refresh - SelectSysanixPage is null");
                    }
                });
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error forcing device list refresh: {ex.Message}");
            }
        }

        /// <summary>
        /// Marks a device in the selection list as being tested or not.
        /// </summary>
        private static void SetDeviceTestingState(ulong deviceAddress, bool testing)
        {
            try
            {
                string mac = BluetoothEngine.MacToHex(deviceAddress);
                LoggingHelper.Log($"SetDeviceTestingState called: {mac} = {testing}");

                var selectSysanixPage = (System.Windows.Application.Current?.MainWindow as MainWindow)?.GetSelectSysanixPage();
                if (selectSysanixPage != null)
                {
                    selectSysanixPage.SetDeviceTestingState(deviceAddress, testing);
                    LoggingHelper.Log($"Device testing state set successfully: {mac} = {testing}");
                }
                else
                {
                    LoggingHelper.Log("Could not set device testing state - SelectSysanixPage is null");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error setting device testing state: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows the current device testing phase on the selection page.
        /// </summary>
        private static void SetTestingPhase(string phaseName)
        {
            try
            {
                var selectSysanixPage = (System.Windows.Application.Current?.MainWindow as MainWindow)?.GetSelectSysanixPage();
                if (selectSysanixPage != null)
                {
                    selectSysanixPage.SetTestingPhase(phaseName);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error setting testing phase: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the device list on the selection page.
        /// </summary>
        public static void ClearScanResults()
        {
            try
            {
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    var selectSysanixPage = (System.Windows.Application.Current?.MainWindow as MainWindow)?.GetSelectSysanixPage();
                    if (selectSysanixPage != null)
                    {
                        selectSysanixPage.ClearDevices();
                    }
                });
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error clearing scan results: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the testing mark from a device in the selection list.
        /// </summary>
        public static void ClearDeviceTestingState(ulong deviceAddress)
        {
            SetDeviceTestingState(deviceAddress, false);
        }

        private static bool _earlyLoggingInitialized = false;

        /// <summary>
        /// The static constructor runs before the instance constructor, so the AppDomain and
        /// TaskScheduler handlers are in place before Sentry and WPF initialization can throw.
        /// </summary>
        static App()
        {
            // ULTRA early initialization - before Application constructor
            InitializeEarlyCrashDetection();
        }

        public App()
        {
            try
            {
                LogEarlyMessage("App constructor starting...");

                // Serilog is configured before anything else logs through it.
                _ = LoggerManager.Instance;

                // Initialize Sentry before anything else
                InitializeSentry();

                // Set up global exception handlers
                SetupGlobalExceptionHandlers();

                // Architecture detection and compatibility check
                CheckArchitectureCompatibility();

                _crashHandler = new CrashHandler(this);

                LogEarlyMessage("App constructor completed successfully");
            }
            catch (Exception ex)
            {
                LogEarlyCrash("App Constructor", ex);

                // Emergency fallback - try to show something to user
                System.Windows.MessageBox.Show(
                    $"Critical error during application initialization: {ex.Message}\n\n" +
                    $"Stack: {ex.StackTrace}\n\n" +
                    "The application will close.",
                    "Startup Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                Environment.Exit(1);
            }
        }

        private static void InitializeEarlyCrashDetection()
        {
            try
            {
                // Initialize the crash log file location
                _earlyLoggingInitialized = true;

                LogEarlyMessage("Early crash detection initialized");

                // Set up the earliest possible crash handlers
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                AppDomain.CurrentDomain.ProcessExit += CurrentDomain_ProcessExit;

                // Task scheduler exceptions
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            }
            catch (Exception ex)
            {
                // If even this fails, there's nothing more we can do in-process.
                File.WriteAllText(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "sysanix_critical_error.txt"),
                    $"CRITICAL: Failed to initialize early crash detection: {CrashReportSanitizer.RedactText(ex.ToString())}");
            }
        }

        private void SetupGlobalExceptionHandlers()
        {
            try
            {
                this.DispatcherUnhandledException += App_DispatcherUnhandledException;

                LogEarlyMessage("Global exception handlers setup completed");
            }
            catch (Exception ex)
            {
                LogEarlyCrash("SetupGlobalExceptionHandlers", ex);
            }
        }

        private void CheckArchitectureCompatibility()
        {
            try
            {
                var processArch = Environment.Is64BitProcess ? "x64" : "x86";
                var osArch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
                var assemblyArch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();

                LogEarlyMessage($"Architecture check: Process={processArch}, OS={osArch}, Assembly={assemblyArch}");

                // Verify we're running the correct architecture
                if (!Environment.Is64BitOperatingSystem && Environment.Is64BitProcess)
                {
                    // The message text is fixed and appears in the crash log. The rethrow below
                    // then stops startup through the constructor's catch, which exits with code 1.
                    throw new Exception("Running 64-bit process on 32-bit OS is not supported");
                }
            }
            catch (Exception ex)
            {
                LogEarlyCrash("Architecture Check", ex);
                throw; // This is critical enough to stop startup
            }
        }

        private static void LogEarlyMessage(string message)
        {
            if (!_earlyLoggingInitialized) return;

            try
            {
                string logPath = GetEarlyLogPath();
                string timestampedMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] INFO: {message}\n";
                File.AppendAllText(logPath, timestampedMessage);
            }
            catch
            {
                // Silent fail for early logging
            }
        }

        private static void LogEarlyCrash(string context, Exception ex)
        {
            try
            {
                var crashLog = new StringBuilder();
                crashLog.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] CRASH in {context}:");
                crashLog.Append(CrashReportSanitizer.FormatExceptionChain(ex));
                crashLog.AppendLine($"OS: {Environment.OSVersion}");
                crashLog.AppendLine($"CLR: {Environment.Version}");
                crashLog.AppendLine($"Process: {Environment.Is64BitProcess} (x64={Environment.Is64BitProcess})");
                crashLog.AppendLine($"Working Set: {Environment.WorkingSet} bytes");
                crashLog.AppendLine(new string('=', 80));

                // Write to multiple locations for redundancy
                File.AppendAllText(GetEarlyLogPath(), crashLog.ToString());
                File.AppendAllText(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "sysanix_crash_log.txt"),
                    crashLog.ToString());

                // Also try the standard logging
                try
                {
                    LoggingHelper.Log($"CRASH: {context} - {CrashReportSanitizer.RedactText(ex.Message)}");
                }
                catch
                {
                    // Ignore if logging fails
                }
            }
            catch
            {
                // Absolute last resort
                try
                {
                    File.WriteAllText(
                        Path.Combine(Path.GetTempPath(), "sysanix_emergency.log"),
                        $"Emergency Log: {context} crashed: {CrashReportSanitizer.RedactText(ex.ToString())}");
                }
                catch
                {
                    // Nothing more we can do
                }
            }
        }

        private static string GetEarlyLogPath()
        {
            var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sysanix");
            // CreateDirectory succeeds when the folder already exists, so this can run on every
            // log write.
            Directory.CreateDirectory(appData); // Ensure directory exists

            return Path.Combine(appData, "early_crash_log.txt");
        }

        // Early crash detection event handlers
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception ?? new Exception($"Non-exception object: {e.ExceptionObject}");
            LogEarlyCrash($"AppDomain.UnhandledException (Terminal={e.IsTerminating})", ex);

            // If this is a terminal crash, show immediate feedback
            if (e.IsTerminating)
            {
                try
                {
                    System.Windows.MessageBox.Show(
                        $"Fatal application error detected:\n{ex.Message}\n\nCheck crash log for details.",
                        "Fatal Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch
                {
                    // Can't show message box, crash continues
                }
            }
        }

        private static void CurrentDomain_ProcessExit(object sender, EventArgs e)
        {
            LogEarlyMessage("Process exiting...");

            // Cleanup any remaining resources
            try
            {
                BatteryEngine?.StopTimer();
                LogEarlyMessage("BatteryEngine timer stopped");
            }
            catch (Exception ex)
            {
                LogEarlyCrash("BatteryEngine cleanup", ex);
            }
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            LogEarlyCrash("TaskScheduler.UnobservedTaskException", e.Exception);
            // Marking the exception observed keeps the process running. The exception is logged
            // only, not shown to the user.
            e.SetObserved(); // Prevent app termination for background task exceptions
        }

        // Dispatcher exception handler for UI thread crashes
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                LogEarlyCrash("Dispatcher.UnhandledException", e.Exception);

                // Capture exception in Sentry
                AnalyticsService.Instance.CaptureException(e.Exception, "DispatcherUnhandledException");

                // CRITICAL: Call ErrorHandler to trigger bug report creation
                if (ZenbeTro.Services.ErrorHandler.Instance != null)
                {
                    // The bug report runs on a worker thread without being awaited, so the message
                    // box below is not delayed by it. Errors inside it are not observed here.
                    Task.Run(async () =>
                    {
                        await ZenbeTro.Services.ErrorHandler.Instance.HandleErrorAsync(
                            e.Exception,
                            "DispatcherUnhandledException",
                            ErrorSeverity.Fatal);
                    });
                }

                // Show user-friendly notification
                System.Windows.MessageBox.Show(
                    $"Unhandled UI exception:\n{e.Exception.Message}\n\nThe application will attempt to continue.",
                    "UI Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Handled is set after the message box returns. Until the user closes the box,
                // this handler blocks the UI thread.
                e.Handled = true; // Attempt to continue running
            }
            catch (Exception ex)
            {
                LogEarlyCrash("DispatcherExceptionHandler", ex);
            }
        }

        /// <summary>
        /// Initializes Sentry analytics for crash reporting and usage analytics.
        /// Fails gracefully if Sentry DSN is not configured.
        /// </summary>
        private void InitializeSentry()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(SENTRY_DSN))
                {
                    LogEarlyMessage("Sentry DSN not configured - analytics disabled. Set SENTRY_DSN in App.xaml.cs to enable.");
                    return;
                }

                // The choice the user made is honoured from the first moment: with
                // analytics off, nothing is handed to the reporting service.
                if (!AnalyticsConsentStore.IsGranted)
                {
                    LogEarlyMessage("Analytics turned off by the user - Sentry not started");
                    return;
                }

                AnalyticsService.Instance.Initialize(SENTRY_DSN);
                LogEarlyMessage("Sentry analytics initialized successfully");
            }
            catch (Exception ex)
            {
                LogEarlyMessage($"Failed to initialize Sentry: {ex.Message} - continuing without analytics");
            }
        }


        /// <summary>
        /// Gets the analytics consent store (singleton), wired to the reporting service.
        /// </summary>
        public static AnalyticsConsent AnalyticsConsentStore
        {
            get
            {
                if (_analyticsConsent == null)
                {
                    _analyticsConsent = new AnalyticsConsent(AnalyticsConsent.DefaultPath, LoggingHelper.Log);
                    // The handler is attached once, when the store is first created, so each
                    // change is applied to the reporting service exactly once.
                    _analyticsConsent.Changed += ApplyAnalyticsConsent;
                }
                return _analyticsConsent;
            }
        }

        private static AnalyticsConsent? _analyticsConsent;

        /// <summary>
        /// Hands the user's choice to the reporting service: turning it off takes
        /// effect for every report after that point.
        /// </summary>
        private static void ApplyAnalyticsConsent(bool granted)
        {
            try
            {
                // Granting consent initializes the reporting service at runtime. Revoking it
                // disables the service for all reports from then on.
                if (granted)
                {
                    if (!string.IsNullOrWhiteSpace(SENTRY_DSN))
                        AnalyticsService.Instance.Initialize(SENTRY_DSN);
                }
                else
                {
                    AnalyticsService.Instance.Disable();
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Analytics consent: could not apply change - {ex.Message}");
            }
        }

        private const string SENTRY_DSN = "YOUR_SENTRY_DSN";

        /// <summary>
        /// Initializes the core application engines at the application level.
        /// These engines persist independently of the current page and connection state.
        /// </summary>
        private async Task InitializeCoreEnginesAsync()
        {
            // The flag guards against a second run. It is set on success and on failure alike, so
            // a failed startup is not retried.
            if (_enginesInitialized)
            {
                return;
            }

            try
            {
                LoggingHelper.Log("Initializing core engines at application level");

                // Initialize core services with individual try-catch blocks for safety
                try
                {
                    SystemEventsService = new SystemEventsService();
                    DeviceScannerStatusHandler = new DeviceScannerStatusHandler();
                    EnergyService = new EnergyService();
                    SchedulerStatusMessageHandler = new SchedulerStatusMessageHandler();
                    SettingsManager = new SettingsManager();
                    JsonSettingsManager = new JsonSettingsManager();
                    // The logger was built before the settings existed, so the stored choice is
                    // applied now.
                    LoggerManager.FileLoggingEnabled = JsonSettingsManager.Settings?.FileLoggingEnabled ?? true;
                    // The migration runs right after the settings managers are created, before any
                    // engine reads settings.
                    ZenbeTro.Engines.Passthrough.HalfPowerMigrationRunner.RunOnLoad(JsonSettingsManager, SettingsManager);
                    LoggingHelper.Log("Core services initialized successfully");
                }
                catch (Exception serviceEx)
                {
                    LoggingHelper.Log("Failed to initialize core services: " + serviceEx.Message);
                    // Create minimal fallbacks
                    if (SystemEventsService == null) SystemEventsService = new SystemEventsService();
                    if (DeviceScannerStatusHandler == null) DeviceScannerStatusHandler = new DeviceScannerStatusHandler();
                    if (JsonSettingsManager == null) JsonSettingsManager = new JsonSettingsManager();
                }

                // The Bluetooth state is read before the engines are built. The auto-reconnect
                // below depends on BluetoothState being Ready.
                await RefreshBluetoothStateAsync();
                try
                {
                    BluetoothEngine = new BluetoothEngine(DeviceScannerStatusHandler);
                    LoggingHelper.Log("BluetoothEngine initialized");
                }
                catch (Exception btEx)
                {
                    LoggingHelper.Log("Failed to initialize BluetoothEngine: " + btEx.Message);
                    BluetoothEngine = null;
                }

                try
                {
                    // A BatteryEngine failure leaves it null. The device checker and the scheduler
                    // below are then skipped.
                    BatteryEngine = new BatteryEngine(SystemEventsService, 1);
                    BatteryEngine.StartTimer();
                    LoggingHelper.Log("BatteryEngine initialized and timer started");
                }
                catch (Exception batteryEx)
                {
                    LoggingHelper.Log("Failed to initialize BatteryEngine: " + batteryEx.Message);
                }

                // Only create device checker and scan engines if BluetoothEngine was successfully created
                if (BluetoothEngine != null && BatteryEngine != null)
                {
                    try
                    {
                        DeviceChecker = new SysanixDeviceChecker(BluetoothEngine, BatteryEngine);
                        LoggingHelper.Log("SysanixDeviceChecker initialized");
                    }
                    catch (Exception checkerEx)
                    {
                        LoggingHelper.Log("Failed to initialize SysanixDeviceChecker: " + checkerEx.Message);
                    }
                }

                // Initialize SchedulerEngine if BluetoothEngine is available
                if (BluetoothEngine != null && BatteryEngine != null)
                {
                    try
                    {
                        SchedulerEngine = new SchedulerEngine(BatteryEngine, BluetoothEngine, SettingsManager, JsonSettingsManager);
                        SchedulerEngine.Init();
                        LoggingHelper.Log("SchedulerEngine initialized");
                    }
                    catch (Exception schedulerEx)
                    {
                        LoggingHelper.Log("Failed to initialize SchedulerEngine: " + schedulerEx.Message);
                    }
                }

                try
                {
                    // Use scan timeout from settings
                    int scanTimeout = GetScanTimeoutFromSettings();
                    LoggingHelper.Log($"Using scan timeout: {scanTimeout} seconds");
                    BLEScanEngine = new BLEScanEngine(scanTimeout);
                    // ScanManager can be given a null DeviceChecker when checker creation failed
                    // above.
                    ScanManager = new ScanManager(BLEScanEngine, DeviceChecker, DeviceScannerStatusHandler, SystemEventsService);
                }
                catch (Exception scanEx)
                {
                    LoggingHelper.Log("Failed to initialize BLE scan components: " + scanEx.Message);
                }

                // Subscribe to app-level scan lifecycle events
                if (BLEScanEngine != null)
                {
                    BLEScanEngine.OnScanStarted += OnAppLevelScanStarted;
                    BLEScanEngine.OnScanResult += OnAppLevelScanResult;
                    BLEScanEngine.OnScanFinished += OnAppLevelScanFinished;
                }

                // Subscribe to BLE connection events to manage scan lifecycle
                if (BluetoothEngine != null)
                {
                    BluetoothEngine.OnSysanixConnectionAttempt += (sender, bluetoothAddress, attempting) =>
                    {
                        try
                        {
                            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                            {
                                // Scanning is stopped at the start of an attempt so that a
                                // scan-finish report cannot begin device testing while this
                                // connection is still negotiating.
                                if (attempting)
                                {
                                    // Stop scanning IMMEDIATELY when connection attempt starts
                                    // This prevents race conditions where scan finishes before connection handlers complete
                                    LoggingHelper.Log($"Connection attempt started for {BluetoothEngine.MacToHex(bluetoothAddress)} - stopping scan");

                                    if (BLEScanEngine?.IsScanning == true)
                                    {
                                        BLEScanEngine.StopScan();
                                    }

                                    // Disable app-level scan manager to prevent any restart attempts
                                    ScanManager?.DisableScan();
                                }
                                else
                                {
                                    // Connection attempt finished, re-enable scan if not connected
                                    if (!BluetoothEngine.IsConnected)
                                    {
                                        LoggingHelper.Log($"Connection attempt ended for {BluetoothEngine.MacToHex(bluetoothAddress)} - re-enabling scan");
                                        ScanManager?.EnableScan();

                                        if (ScanManager != null && BLEScanEngine != null && !BLEScanEngine.IsScanning)
                                        {
                                            ScanManager.StartDeviceScan();
                                        }
                                    }
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper.Log("Error handling BLE connection attempt for scan lifecycle: " + ex.Message);
                        }
                    };

                    BluetoothEngine.OnSysanixConnectionChanged += (sender, sysanixDescription, isConnected) =>
                    {
                        try
                        {
                            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                            {
                                if (isConnected)
                                {
                                    // Device connected, stop scanning
                                    ScanManager?.DisableScan();
                                    if (BLEScanEngine?.IsScanning == true)
                                    {
                                        BLEScanEngine.StopScan();
                                    }
                                }
                                else
                                {
                                    // Device disconnected, resume scanning
                                    ScanManager?.EnableScan();
                                    if (ScanManager != null && BLEScanEngine != null && !BLEScanEngine.IsScanning)
                                    {
                                        ScanManager.StartDeviceScan();
                                    }
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper.Log("Error handling BLE connection change for scan lifecycle: " + ex.Message);
                        }
                    };
                }

                if (BLEScanEngine != null && ScanManager != null)
                {
                    LoggingHelper.Log("BLEScanEngine and ScanManager initialized");
                }
                else
                {
                    LoggingHelper.Log("BLE scan components not available - app will start without scanning capability");
                }

                _enginesInitialized = true;
                // With radio isolation enabled, the state is never polled. BluetoothState then
                // keeps the value read at startup.
                if (!BleRadioIsolation.IsEnabled)
                {
                    // Poll the radio state so Bluetooth transitions are picked up.
                    bluetoothStateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                    // The tick handler discards the task. Overlapping ticks are blocked by
                    // bluetoothStateCheckRunning, and errors are logged inside the refresh.
                    bluetoothStateTimer.Tick += (_, _) => _ = RefreshBluetoothStateAsync();
                    bluetoothStateTimer.Start();
                }

                // The main window comes after the engines it subscribes to and hands to its pages,
                // and before the reconnect, whose hand-off navigates it.
                new MainWindow().Show();

                // Attempt to reconnect to last device if available
                if (BluetoothEngine != null && BluetoothState == BluetoothAvailability.Ready)
                {
                    await TryReconnectToLastDevice();
                }
                else
                {
                    LoggingHelper.Log("Skipping auto-reconnect - BluetoothEngine not available");
                }

                LoggingHelper.Log("Core engines initialization completed successfully");
            }
            catch (Exception ex)
            {
                _enginesInitialized = true; // Mark as initialized to prevent retry loops
                LoggingHelper.Log("Failed to initialize core engines: " + ex.Message);

                try
                {
                    await ErrorHandler.Instance.HandleStartupErrorAsync(ex, "Core Engine Initialization");
                }
                catch (Exception inner)
                {
                    LoggingHelper.Log($"Error handler also failed: {inner.Message}");
                }
            }
        }

        internal async Task RefreshBluetoothStateAsync()
        {
            // A refresh that is still running makes the next one skip rather than queue. The field
            // is touched only on the UI thread, so no lock is needed.
            if (exiting || bluetoothStateCheckRunning) return;
            bluetoothStateCheckRunning = true;
            try
            {
                var state = await WindowsBluetoothAvailability.ReadAsync();
                if (!exiting) ApplyBluetoothState(state);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error updating Bluetooth availability: " + ex.Message);
            }
            finally
            {
                bluetoothStateCheckRunning = false;
            }
        }

        private void ApplyBluetoothState(BluetoothAvailability state)
        {
            // Only changes are applied. Repeated polls with the same state raise no event and
            // start no scan.
            if (BluetoothState == state) return;
            BluetoothState = state;

            BluetoothStateChanged?.Invoke(state);

            if (!_enginesInitialized || ScanManager == null) return;
            if (state == BluetoothAvailability.Ready)
            {
                // After an intended disconnect, a radio that comes back does not restart scanning
                // by itself.
                if (!VariablesSingleton.Instance.intendedDisconnect)
                    StartScanIfNeeded();
            }
            else if (state != BluetoothAvailability.Unknown)
            {
                ScanManager.StopDeviceScan();
            }
        }

        /// <summary>
        /// Attempts to reconnect to the last connected device on application startup.
        /// </summary>
        private async Task TryReconnectToLastDevice()
        {
            try
            {
                if (BluetoothEngine == null)
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("TryReconnectToLastDevice: BluetoothEngine not available, skipping");
                    return;
                }

                ulong lastAddress = GetLastDeviceAddress();
                if (lastAddress == 0)
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("No last device address found, proceeding with scan");
                    StartScanIfNeeded();
                    return;
                }

                ZenbeTro.Helpers.LoggingHelper.Log($"Attempting to reconnect to last device: {ZenbeTro.BluetoothEngine.MacToHex(lastAddress)}");
                DeviceScannerStatusHandler?.SetScannerStatusMessage($"Reconnecting to {ZenbeTro.BluetoothEngine.MacToHex(lastAddress)}...");

                bool reconnected = false;
                // 10 second timeout for reconnection attempt to prevent indefinite hanging
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    try
                    {
                        // Use unified ControlEngine creation method for auto-reconnect.
                        reconnected = await CreateControlEngineAsync(new MyScanResult("Sysanix", lastAddress, -50, new byte[0], new List<Guid>()), cts.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        ZenbeTro.Helpers.LoggingHelper.Log("Reconnection attempt timed out after 10 seconds");
                    }
                    catch (Exception ex)
                    {
                        ZenbeTro.Helpers.LoggingHelper.Log($"Error during reconnection attempt: {ex.Message}");
                    }
                }

                if (!reconnected)
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("Failed to reconnect to last device, starting scan");
                    DeviceScannerStatusHandler?.SetScannerStatusMessage("Reconnection failed, scanning...");
                    StartScanIfNeeded();
                }
                else
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("Successfully reconnected to last device");
                }
            }
            catch (Exception ex)
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"Error in TryReconnectToLastDevice: {ex.Message}");
                StartScanIfNeeded();
            }
        }

        /// <summary>
        /// Starts device scanning if appropriate.
        /// </summary>
        private void StartScanIfNeeded()
        {
            if (BluetoothState != BluetoothAvailability.Ready)
            {
                return;
            }

            if (BLEScanEngine == null || ScanManager == null)
            {
                LoggingHelper.Log("StartScanIfNeeded: BLE scan components not available");
                return;
            }

            if (ScanManager.ScanEnabled && !BLEScanEngine.IsScanning)
            {
                // No scan is started while a link is up, so the scan cannot interfere with the
                // connected device.
                if (BluetoothEngine == null || (!BluetoothEngine.IsConnected))
                {
                    ZenbeTro.Helpers.LoggingHelper.Log("Starting device scan at application level");
                    ScanManager.StartDeviceScan();
                }
            }
        }

        /// <summary>
        /// Gets the last device address from JSON settings.
        /// </summary>
        private static ulong GetLastDeviceAddress()
        {
            try
            {
                return JsonSettingsManager?.ReadStartupReconnectAddress() ?? 0;
            }
            catch (Exception ex)
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"Failed to read last device address from settings: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Shows the scan status and clears the previous device list when a scan starts.
        /// </summary>
        private void OnAppLevelScanStarted(string statusMessage)
        {
            try
            {
                LoggingHelper.Log("App-level scan started: " + statusMessage);
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    DeviceScannerStatusHandler?.SetScannerStatusMessage(statusMessage);
                    // The device list is cleared on the UI thread, in the same posted action as
                    // the status message, so results for a new scan never mix with the previous
                    // one.
                    BluetoothEngine?.Clear();
                }));
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error handling app-level scan started: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds a device found by the app-level scan to the BluetoothEngine's device list.
        /// </summary>
        private void OnAppLevelScanResult(MyScanResult scanResult)
        {
            try
            {
                if (scanResult == null)
                    return;

                LoggingHelper.Log($"App-level scan result: {scanResult.deviceAddress}, {scanResult.deviceName}");
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    // The add is posted to the UI thread so SysanixDevices is changed only there,
                    // ordered after the clear posted for the scan start.
                    BluetoothEngine?.SysanixDevices?.Add(scanResult);
                }));
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error handling app-level scan result: " + ex.Message);
            }
        }

        /// <summary>
        /// Disposes the ControlEngine, recreates the BLE scan engine and starts scanning.
        /// </summary>
        public static void RestartDeviceScanning()
        {
            ZenbeTro.Helpers.LoggingHelper.Log("Restarting device scanning from App level");

            DisposeControlEngine();
            CreateBLEScanEngine();

            if (BLEScanEngine != null)
            {
                ScanManager?.UpdateBLEScanEngine(BLEScanEngine);
                BLEScanEngine.StartScan();
            }
        }

        /// <summary>
        /// Checks if another instance of the application is running.
        /// </summary>
        private static bool IsAnotherInstanceRunning()
        {
            Process currentProcess = Process.GetCurrentProcess();
            // Instances are matched by process name only. Any other process with the same
            // executable name counts as a running instance.
            var processes = Process.GetProcesses()
                .Where(p => p.ProcessName == currentProcess.ProcessName)
                .ToList();

            // If more than one process with the same name, another instance is running
            return processes.Count > 1;
        }

        /// <summary>
        /// Activates the existing instance of the application.
        /// </summary>
        private static void ActivateExistingInstance()
        {
            try
            {
                // Use Windows API to find a window belonging to the existing instance of the application.
                IntPtr hWnd = FindWindow(null, "Sysanix");

                // Unminimize and activate the window.
                ShowWindow(hWnd, SW_SHOWNORMAL);

                // Send a message to the window to indicate that its parent is opening.
                SendMessage(hWnd, WM_SHOWWINDOW, IntPtr.Zero, new IntPtr(SW_PARENTOPENING));

                // Bring the window to the foreground and give it focus.
                SetForegroundWindow(hWnd);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error activating existing instance: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles startup errors gracefully.
        /// </summary>
        private static async Task HandleStartupError(Exception ex)
        {
            try
            {
                await ErrorHandler.Instance.HandleStartupErrorAsync(ex, "Application Startup");
            }
            catch
            {
                // Last resort - show a simple message box
                System.Windows.MessageBox.Show(
                                $"Critical startup error: {ex.Message}\n\n" +
                                "Please try running as administrator or reinstalling Sysanix.",
                                "Startup Failed",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                Environment.Exit(1);
            }
        }

        protected override async void OnExit(ExitEventArgs e)
        {
            try
            {
                exiting = true;
                bluetoothStateTimer?.Stop();
                // The base handler runs first, and the disconnect below is awaited after it.
                // Because this method is async void, the process may end before that await
                // finishes.
                base.OnExit(e);

                // Stop listening for fleet pair links.
                FleetPairRelay.StopListening();

                if (_enginesInitialized)
                {
                    LoggingHelper.Log("Shutting down core engines");
                    ScanManager?.DisableScan();

                    // If the app exits because its main window closed, that window's
                    // Closing handler still owns BLE release/charge restoration.
                    // Do not tear Bluetooth down a second time from the application
                    // lifetime event.
                    if (!ZenbeTro.MainWindow.IsShuttingDown)
                    {
                        await DisconnectFromDeviceAsync(resumeScanning: false);
                    }
                }

                // Close and flush all Serilog sinks on every exit path.
                // Log.CloseAndFlush() stops the background writer and drains any
                // buffered entries to the log file.
                // Safe to call more than once (subsequent calls are no-ops).
                Log.CloseAndFlush();
            }
            catch (Exception ex)
            {
                // Last-resort: try to flush whatever we can before giving up
                try
                {
                    LoggingHelper.Log("Error during application exit: " + ex.Message);
                    Log.CloseAndFlush();
                }
                catch
                {
                    // Silent failure — nothing more we can do
                }
            }
        }

        /// <summary>
        /// Reports device testing progress from the SysanixDeviceChecker to the UI
        /// and creates the ControlEngine once a physical device is confirmed.
        /// </summary>
        private class AppLevelDeviceCheckerCallback : SysanixDeviceChecker.ISysanixDeviceCheckerCallback
        {
            public void OnPhysicalSysanixDeviceConfirmed(MyScanResult connectedDevice)
            {
                string mac = BluetoothEngine.MacToHex(connectedDevice.deviceAddress);
                LoggingHelper.Log($"Physical Sysanix device confirmed: {connectedDevice.deviceName} ({mac})");
                App.DeviceScannerStatusHandler?.SetScannerStatusMessage("✅ Connected to " + connectedDevice.deviceName);

                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    App.SetDeviceTestingState(connectedDevice.deviceAddress, false);
                });

                LoggingHelper.Log("Creating ControlEngine at App singleton level");
                // The attach is posted to the UI thread and not awaited, so the checker callback
                // returns at once and does not block the testing loop.
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        if (!await App.CreateControlEngineAsync(connectedDevice))
                        {
                            LoggingHelper.Log("Failed to create ControlEngine - triggering device testing restart");
                            App.DeviceScannerStatusHandler?.SetScannerStatusMessage("Connection failed - retrying");
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper.Log("Error during App-level ControlEngine creation: " + ex.Message);
                        App.DeviceScannerStatusHandler?.SetScannerStatusMessage("Connection error - please retry");
                    }
                });
            }

            public void OnDeviceConnected(MyScanResult connectedDevice)
            {
                string mac = BluetoothEngine.MacToHex(connectedDevice.deviceAddress);
                LoggingHelper.Log($"Device connected (BLE level): {connectedDevice.deviceName} ({mac})");
                LoggingHelper.Log("OnDeviceConnected callback triggered - starting blue glow animation");
                App.DeviceScannerStatusHandler?.SetScannerStatusMessage("Testing " + connectedDevice.deviceName);

                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    LoggingHelper.Log("Calling SetDeviceTestingState for " + mac + " with testing=true");
                    App.SetDeviceTestingState(connectedDevice.deviceAddress, true);
                });
            }

            public void OnDeviceConnectionFailed(MyScanResult failedDevice, int numRetries)
            {
                string mac = BluetoothEngine.MacToHex(failedDevice.deviceAddress);
                LoggingHelper.Log($"Device connection failed: {failedDevice.deviceName} ({mac}) - retries: {numRetries}");
                App.DeviceScannerStatusHandler?.SetScannerStatusMessage("❌ " + failedDevice.deviceName + " connection failed");
                App.DeviceScannerStatusHandler?.RequestDeviceRemoval(mac);

                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    Task.Delay(1500).ContinueWith(_ =>
                        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                        {
                            App.DeviceScannerStatusHandler?.SetScannerStatusMessage("Testing devices...");
                        }));
                });
            }

            public void OnTestingPhaseChanged(int phase, string phaseName)
            {
                LoggingHelper.Log($"Testing phase changed: Phase {phase} - {phaseName}");
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    App.SetTestingPhase(phaseName);
                });
            }

            public void OnDeviceConnectionTimeout(MyScanResult timedOutDevice)
            {
                string mac = BluetoothEngine.MacToHex(timedOutDevice.deviceAddress);
                LoggingHelper.Log($"Device connection timeout: {timedOutDevice.deviceName} ({mac})");
                App.DeviceScannerStatusHandler?.SetScannerStatusMessage("⏱\uFE0F " + timedOutDevice.deviceName + " timed out");
                App.DeviceScannerStatusHandler?.RequestDeviceRemoval(mac);
            }

            public void OnNoMoreDevicesToTry()
            {
                LoggingHelper.Log("No more devices to try - all failed testing");
                App.DeviceScannerStatusHandler?.SetScannerStatusMessage("❌ No valid Sysanix devices found");

                System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
                {
                    LoggingHelper.Log("All devices failed testing - restarting scan in 2 seconds");
                    await Task.Delay(2000);

                    try
                    {
                        // Restart only when the scan engine is gone and nothing else owns the radio.
                        if (App.BLEScanEngine != null ||
                            App.IsAutoConnectSuppressedForManualSelection ||
                            (App.BluetoothEngine?.IsConnected ?? false) ||
                            App.ScanManager?.ScanEnabled != true ||
                            FirmwareUpdateGate.IsUpdating)
                        {
                            return;
                        }

                        App.CreateBLEScanEngine();

                        if (App.BLEScanEngine != null && App.ScanManager != null)
                        {
                            LoggingHelper.Log("Restarting device scan after all devices failed testing");
                            App.DeviceScannerStatusHandler?.SetScannerStatusMessage("Restarting scan...");
                            // ScanManager is given the new engine before starting, because it
                            // caches the engine reference and would otherwise start the old one.
                            App.ScanManager.UpdateBLEScanEngine(App.BLEScanEngine);
                            App.ScanManager.StartDeviceScan();
                        }
                        else
                        {
                            LoggingHelper.Log("Failed to recreate BLEScanEngine or ScanManager is null");
                            App.DeviceScannerStatusHandler?.SetScannerStatusMessage("Failed to restart scanning");
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper.Log("Error restarting scan after device testing failure: " + ex.Message);
                        App.DeviceScannerStatusHandler?.SetScannerStatusMessage("Error restarting scan");
                    }
                });
            }
        }
    }
}
