/*
 * Runs the attach load, the wake-from-sleep reconnect and the charge or discharge decision of the
 * engine over its BLE link. LoadData checks the link and, when allowed, tries one recovery
 * reconnect; if that fails or cannot start, it asks for teardown. Otherwise it hydrates the device
 * profile and sends the PIN and four AT queries, rechecking disposal and cancellation before each
 * send. The wake handler reconnects silently and re-initializes services, then sends two AT
 * commands under the ownership generation it captured at wake. TakeChargeAction passes several
 * gates, asks ChargeWanted for a target state, replaces the cancellation source of any earlier
 * action and hands off to StartChargeAction.
 */
using static ZenbeTro.Constants;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ZenbeTro.Helpers;
using ZenbeTro.Services;
using ZenbeTro.Services.Firmware;
using ZenbeTro.Services.Updates;
using System.Text.Json;
using ZenbeTro.Settings;

namespace ZenbeTro
{
    public partial class ControlEngine : IDisposable
    {
        /// <summary>
        /// Shape of an asynchronous teardown callback: returning a Task lets LoadData await the
        /// teardown before it returns.
        /// </summary>
        public delegate Task OnDestroy();

        /// <summary>
        /// When allowRecoveryReconnect is false, a dropped link throws InvalidOperationException
        /// instead of reconnecting. A null newProfileSeed falls back to
        /// NewDeviceProfileSeed.DeviceDefaults.
        /// </summary>
        public async Task LoadData(CancellationToken cancellationToken,
                                   bool allowRecoveryReconnect = false,
                                   NewDeviceProfileSeed? newProfileSeed = null)
        {
            LoggingHelper.Log("ControlEngine.LoadData() - Entry point reached");
            cancellationToken.ThrowIfCancellationRequested();

            // Disposal or a missing link returns quietly here, while a dropped link later on is
            // handled as an error or a recovery.
            if (ControlEngineDisposed || ble == null)
            {
                LoggingHelper.Log("ControlEngine.LoadData() - Aborting: engine disposed or BLE is null");
                return;
            }

            // The linked token fires when either the engine-wide default source or the caller's
            // token is cancelled. The using declaration disposes it when the method exits.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(defaultCancellationTokenSource.Token, cancellationToken);

            // Existing BLE state is only a recovery path.
            var ct = linkedCts.Token;

            if (!ble.IsConnected)
            {
                if (!allowRecoveryReconnect)
                {
                    // This is the exact-attach path: the caller gets an exception instead of a
                    // silent return, so a half-loaded engine is not mistaken for a finished one.
                    LoggingHelper.Log("ControlEngine.LoadData() - Requested device link dropped during exact attach, aborting without recovery");
                    throw new InvalidOperationException("Requested device link dropped before ControlEngine load completed");
                }

                LoggingHelper.Log("ControlEngine.LoadData() - BLE not connected, attempting recovery reconnection");

                // Attempt silent recovery once before falling back to manual rescan
                if (this.ActiveDevice != null && this.ActiveDevice.deviceAddress != 0)
                {
                    LoggingHelper.Log($"ControlEngine.LoadData() - Attempting reconnection to {BluetoothEngine.MacToHex(ActiveDevice.deviceAddress)}");

                    // In this file, AllowSilentReconnect is called right before each
                    // SilentReconnect.
                    ble.AllowSilentReconnect();

                    // This call is visible (silent: false), makes up to 3 attempts and uses the
                    // linked token, so either source can stop it.
                    var recoveryResult = await ble.SilentReconnect(ActiveDevice.deviceAddress, silent: false, maxAttempts: 3, origin: "ControlEngine.LoadData", linkedCts.Token);
                    // If the token fired during the reconnect, this throws
                    // OperationCanceledException before the result is checked. The Cancelled
                    // branch below is reached only when the reconnect reports cancellation without
                    // the token being set.
                    ct.ThrowIfCancellationRequested();
                    if (recoveryResult == SilentReconnectResult.Reconnected)
                    {
                        LoggingHelper.Log("ControlEngine.LoadData() - Recovery reconnection successful");
                    }
                    else if (recoveryResult == SilentReconnectResult.Failed)
                    {
                        LoggingHelper.Log("ControlEngine.LoadData() - Recovery reconnection failed, requesting engine destruction");
                        await RequestDestroy?.Invoke();
                        return; // Abort LoadData
                    }
                    else if (recoveryResult == SilentReconnectResult.Cancelled)
                    {
                        LoggingHelper.Log("ControlEngine.LoadData() - Recovery reconnection cancelled, requesting engine destruction");
                        await RequestDestroy?.Invoke();
                        return; // Abort LoadData
                    }
                }
                else
                {
                    LoggingHelper.Log("ControlEngine.LoadData() - No active device for recovery, requesting engine destruction");
                    await RequestDestroy?.Invoke();
                    return; // Abort LoadData
                }
            }

            // The profile is hydrated before any AT command is sent.
            HydrateDeviceProfile(ct, newProfileSeed ?? NewDeviceProfileSeed.DeviceDefaults);

            // Every send has this pair of checks because the engine can be disposed or cancelled
            // during the previous await. Disposal returns quietly, while cancellation throws.
            if (ControlEngineDisposed || ble == null) return;
            ct.ThrowIfCancellationRequested();
            // The PIN is appended directly to the command, so a PINCode of "1234" sends
            // "AT+SPIN1234".
            if (!string.IsNullOrEmpty(vars.settings.PINCode))
            {
                // send pin code only if it has been set
                await ble.SendString("AT+SPIN" + vars.settings.PINCode, ct);
            }

            if (ControlEngineDisposed || ble == null) return;
            ct.ThrowIfCancellationRequested();
            // The hardware-version, firmware-version, capacity and ISPD queries follow in this
            // fixed order, each behind the same guard pair.
            await ble.SendString("AT+HWVR?", ct);

            if (ControlEngineDisposed || ble == null) return;
            ct.ThrowIfCancellationRequested();
            await ble.SendString("AT+FWVR?", ct);

            if (ControlEngineDisposed || ble == null) return;
            ct.ThrowIfCancellationRequested();
            await ble.SendString("AT+CAPA?", ct);

            if (ControlEngineDisposed || ble == null) return;
            ct.ThrowIfCancellationRequested();
            await ble.SendString("AT+ISPD?", ct);

            // Power mode is deliberately not applied here; that step belongs to the charging flow.
            LoggingHelper.Log("Skipping background power mode application - will be handled by charging flow to prevent conflicts");

            LoggingHelper.Log("LoadData() method completing - power mode will be applied through charging flow");
        }

        /// <summary>
        /// Handles a wake from sleep. Every exception is caught below, logged and shown in the
        /// scanner status instead of being rethrown to the caller.
        /// </summary>
        private async Task SystemEventsService_ExitSleep()
        {
            try
            {
                // The generation is captured first and passed to both sends at the end, so they
                // carry the ownership as it stood at wake, not as it stands after the delays and
                // the reconnect.
                long sleepOwnershipGeneration = CaptureAutomaticOwnership();
                // A failure to learn the sleep drain is only logged and does not stop the
                // reconnection.
                try { LearnSleepDrain(); }
                catch (Exception ex) { LoggingHelper.Log($"Sleep: could not learn the drain: {ex.Message}"); }
                vars.SystemIsSleeping = false;
                // Reset the deliberate-disconnect guard so the TX-empty/SessionLost
                // handlers classify the post-wake bond drop correctly.
                vars.intendedDisconnect = false;

                LoggingHelper.Log("Wake from sleep detected, starting BLE reconnection sequence", "ControlEngine.SystemEventsService_ExitSleep");

                // Give the Bluetooth hardware time to stabilize after wake
                LoggingHelper.Log("Waiting for Bluetooth hardware to stabilize after wake...");
                // This fixed 3000 ms delay takes no token, so disposal during it is not seen until
                // the check after the reconnect.
                await Task.Delay(3000);

                // The watchdog is re-enabled before the active-device check, so it is on even when
                // there is nothing to reconnect to.
                ble.SetWatchdogTimer(true);
                ble.AllowSilentReconnect();

                // Attempt silent reconnection to the last device
                if (this.ActiveDevice == null || this.ActiveDevice.deviceAddress == 0)
                {
                    LoggingHelper.Log("No active device to reconnect to after wake");
                    _deviceScannerStatusHandler?.SetScannerStatusMessage("No device to reconnect");
                    return;
                }

                _deviceScannerStatusHandler?.SetScannerStatusMessage("Waking up - reconnecting...");

                // This call is silent, makes up to 5 attempts and uses only the engine-wide
                // default token.
                var silentReconnectResult = await ble.SilentReconnect(
                    this.ActiveDevice.deviceAddress,
                    silent: true,
                    maxAttempts: 5,
                    origin: "SystemWakeReconnection",
                    defaultCancellationTokenSource.Token
                );

                // Check if engine was destroyed during reconnection
                if (ControlEngineDisposed)
                {
                    LoggingHelper.Log("Silent reconnect finished after control engine got disposed", "ControlEngine.SystemEventsService_ExitSleep");
                    return;
                }

                // Unsubscribe from energy service events before reinitializing
                if (_energyService != null)
                {
                    // The handler is detached for every reconnect result, not only on success.
                    _energyService.ValuesChanged -= OnEnergyValuesChanged;
                }

                // Re-initialize critical services after silent reconnect
                await HandleSilentReconnectResult(silentReconnectResult);

                if (silentReconnectResult == SilentReconnectResult.Reconnected)
                {
                    // Override the scanner status message for wake context
                    _deviceScannerStatusHandler?.SetScannerStatusMessage("Reconnected after wake");
                    LoggingHelper.Log("Successfully reconnected to BLE device after wake");

                    // Give the connection a moment to stabilize after service re-initialization
                    await Task.Delay(1000);

                    // Both commands use CancellationToken.None, so cancelling the engine token
                    // does not stop them once they are reached. They run only after a successful
                    // reconnect, in the order BEFC1 then AFTC1.
                    await SendOwnedAsync(
                        ble,
                        "AT+BEFC1",
                        CancellationToken.None,
                        sleepOwnershipGeneration);

                    await SendOwnedAsync(
                        ble,
                        "AT+AFTC1",
                        CancellationToken.None,
                        sleepOwnershipGeneration);
                }
                else if (silentReconnectResult == SilentReconnectResult.Failed)
                {
                    // After a failed reconnect, nothing further is attempted here; reconnecting is
                    // left to the user.
                    _deviceScannerStatusHandler?.SetScannerStatusMessage("Wake reconnect failed - please reconnect manually");
                    LoggingHelper.Log("Failed to reconnect to BLE device after wake");
                }
                else if (silentReconnectResult == SilentReconnectResult.Cancelled)
                {
                    _deviceScannerStatusHandler?.SetScannerStatusMessage("Wake reconnect cancelled");
                    LoggingHelper.Log("BLE reconnection cancelled after wake");
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"An error occurred during post-wake reconnection: {ex.Message}", "ControlEngine.SystemEventsService_ExitSleep");
                _deviceScannerStatusHandler?.SetScannerStatusMessage("Wake reconnect error - please reconnect manually");
            }
        }

        /// <summary>
        /// The origin is used in logs and in the manual-switch hold check. triggeredByUser enables
        /// the confirmation prompt when a schedule is active.
        /// </summary>
        public async Task TakeChargeAction(string origin, bool triggeredByUser = false)
        {

            LoggingHelper.Log($"TakeChargeAction called. Origin: {origin}");
            // The action does nothing while disposed, while the link is missing or down, or while
            // a firmware update is running.
            if (controlEngineDisposed || ble == null || !ble.IsConnected || FirmwareUpdateGate.IsUpdating)
            {
                LoggingHelper.Log("TakeChargeAction cancelled. ControlEngine was in a wrong state.");
                return;
            }

            if (!initialDecisionGate.PolicyOpen)
            {
                LoggingHelper.Log($"TakeChargeAction held: policy not initialized yet. Origin: {origin}", "ControlEngine");
                return;
            }

            if (HoldsAutomaticChargeForManualSwitch(origin))
            {
                return;
            }

            // The check compares with true, so both null and false let the action continue.
            if (hardwareLimiterActiveReport == true)
            {
                return;
            }

            // pin one ownership generation for every AT queued by this action
            long thisChargeOwnershipGeneration = CaptureAutomaticOwnership();

            // This reconcile runs before the battery-percent hold, so it happens even when no
            // decision is made.
            await ReconcileHeldPassthroughAsync();

            // skip the decision until a battery percent has been confirmed,
            // unless Fleet Stop is active
            if (!FleetStopActive && !batteryEngine.HasCurrentPercent)
            {
                LoggingHelper.Log($"TakeChargeAction held: no confirmed battery percent yet. Origin: {origin}", "ControlEngine");
                return;
            }

            // A running ramp-up is cancelled so it does not race the new decision. Any exception
            // from Cancel is swallowed.
            if (currentPowerRampUp != null && currentPowerRampUp.IsRampUpInProgress)
            {
                LoggingHelper.Log("Cancelling active power ramp-up due to new charge action (likely target SoC change)", "TakeChargeAction");
                try
                {
                    currentPowerRampUp.Cancel();
                }
                catch { /* Silent catch for power ramp cancellation operations */ }
            }

            // ask the user before overriding an active schedule
            if (triggeredByUser && (vars.chargingSchedulerActive ||
                                   schedulerEngine.IsInBaseEnforcementWindow()))
            {
                // The default is No: if there is no dispatcher, the dialog is never shown and the
                // method returns with the schedule kept.
                MessageBoxResult response = MessageBoxResult.No;
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null)
                {
                    // The dialog runs on the UI thread, and this action waits until the user
                    // answers.
                    await dispatcher.InvokeAsync(() =>
                    {
                        response = MessageBox.Show("The charging scheduler is active. Do you want to cancel?",
                            "Cancel charging scheduler", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                            MessageBoxResult.No);
                    });
                }

                // The engine may have been disposed while the dialog was open, so that case also
                // ends here.
                if (controlEngineDisposed || response == MessageBoxResult.No)
                {
                    // keep the schedule
                    return;
                }

                // Answering Yes stops the scheduler but applies no charge decision in this call.
                if (response == MessageBoxResult.Yes)
                {
                    // reset the scheduler
                    schedulerEngine.Stop();
                    return;
                }
            }

            // this method returns null if nothing is to do
            PowerState? wantedPowerState = ChargeWanted(true);
            if (!wantedPowerState.HasValue)
            {
                return;
            }
            var powerState = wantedPowerState.Value;

            // Cancelling the earlier source stops any action still running with its token. With
            // Cancel(true), an exception from a registered callback propagates at once. Both
            // branches then install a fresh source.
            if (checkChargeActionCancellationTokenSource != null)
            {
                checkChargeActionCancellationTokenSource?.Cancel(true);

                LoggingHelper.Log(
                    $"Current take charge action was cancelled by another TakeChargeAction, origin: {origin}",
                    "ControlEngine.TakeChargeAction"
                );

                checkChargeActionCancellationTokenSource = new CancellationTokenSource();
            }
            else if (checkChargeActionCancellationTokenSource == null)
            {
                checkChargeActionCancellationTokenSource = new CancellationTokenSource();
            }
            // The token is captured locally so the cleanup below can tell whether a newer action
            // has replaced the source.
            var ct = checkChargeActionCancellationTokenSource.Token;

            // saving the state now, in case the setting gets overridden immediately by ui events or others
            lastDesiredChargingState = powerState;
            expectedPowerState = powerState;

            // Refreshing the status may coincide with disposal, hence the check right after it.
            RefreshChargingStatus();
            if (ControlEngineDisposed) return;

            if (pdmo2FlowInProgress && powerState == PowerState.Discharging)
            {
                LoggingHelper.Log("Cancelling background power mode flow due to manual pause", "TakeChargeAction");
            }

            if (powerState == PowerState.Charging)
            {
                // Charging refreshes the deadline with the same token and ownership generation as
                // the action that follows.
                await RefreshChargeDeadlineAsync(ble, ct, thisChargeOwnershipGeneration);
            }
            else
            {
                // Discharging carries no deadline: clear the locally-tracked
                // charge deadline. Read-modify-write under stateLock so it
                // cannot tear against BLE-thread writers.
                bool hadDeadline;
                lock (stateLock)
                {
                    hadDeadline = lastChargeDeadline.HasValue;
                    lastChargeDeadline = null;
                }

                // AT+LDLN0 is sent only when a deadline had been tracked, buffered discharge
                // applies and the device supports deadlines. If hadDeadline is false, nothing is
                // sent.
                if (hadDeadline && ShouldUseBufferedDischarge(powerState))
                {
                    // The local copy keeps the null check and the send on the same instance even
                    // if the field changes meanwhile.
                    var ble = this.ble;
                    if (ble != null && ble.SupportsChargeDeadline)
                        await SendOwnedAsync(
                            ble,
                            "AT+LDLN0",
                            ct,
                            thisChargeOwnershipGeneration);
                }
            }

            await StartChargeAction(powerState, ct, thisChargeOwnershipGeneration);
            if (ControlEngineDisposed) return;
            LoggingHelper.Log($"ChargeWatcher: {nameof(TakeChargeAction)}: {powerState}");

            // clean up
            if (checkChargeActionCancellationTokenSource?.Token == ct)
            {
                checkChargeActionCancellationTokenSource = null;
            }

            // Mark that initial charge decision has been completed
            // After this, unplug detection will be enabled
            if (isInitialChargeDecision)
            {
                // This flag is cleared only after an action reaches StartChargeAction and
                // completes. Every earlier return leaves the initial-decision state set.
                isInitialChargeDecision = false;
                LoggingHelper.Log("TakeChargeAction: Initial charge decision completed, unplug detection will now apply for future events");
            }
        }
    }
}
