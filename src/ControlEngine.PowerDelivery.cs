/*
 * Tracks PD supply availability, the last applied power mode and the device's reported
 * hardware-limiter state, and turns them into UI events, gate decisions and device command
 * sequences. Supply-status callbacks and the end of a PD-switch grace period compare the effective
 * mode with lastAppliedPowerMode and reapply the stored mode when they differ. Command sequences
 * (hardware-limiter exit, direct full power, full-power retries, recovery) send steps bound to an
 * address, a link generation and an ownership value, and stop when that binding no longer holds.
 * Power checkers poll a predicate under a replaceable cancellation source and can fall back to a
 * recovery sequence on timeout. The buffered-hold and Fleet Stop readers take stateLock while
 * reading the output and low-power report fields.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using ZenbeTro.Engines;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Fleet;

namespace ZenbeTro
{
    public partial class ControlEngine : IDisposable
    {
        /// <summary>
        /// Raises intendedDisconnect and the grace flag together, then clears both after
        /// delaySeconds on a background continuation; the default 20 gives a 20000 ms delay. Each
        /// call starts its own timer, so an earlier timer still clears the flags when it fires,
        /// even if a later call started a longer period.
        /// </summary>
        private void StartPDSwitchGracePeriod(int delaySeconds = 20)
        {
            LoggingHelper.Log($"Starting {delaySeconds}s PD-switch grace period", nameof(StartPDSwitchGracePeriod));
            vars.intendedDisconnect = true;
            isPdSwitchGracePeriodActive = true;

            // Suppress disconnect detection during PD switching
            _ = Task.Delay(delaySeconds * 1000).ContinueWith(async _ =>
            {
                vars.intendedDisconnect = false;
                isPdSwitchGracePeriodActive = false;
                LoggingHelper.Log("PD-switch grace period ended", nameof(StartPDSwitchGracePeriod));

                // Reapply user's stored power mode
                PowerMode storedMode = (PowerMode)vars.settings.PowerDeliveryMode;
                // Compares the effective mode, not the raw stored one, which is the same test
                // OnPdSupplyStatusChanged uses.
                PowerMode effectiveMode = DetermineEffectiveMode(storedMode);

                // lastAppliedPowerMode is nullable and null never equals effectiveMode, so a grace
                // period that ends before any mode was applied still reapplies the stored mode.
                if (lastAppliedPowerMode != effectiveMode)
                {
                    LoggingHelper.Log($"Grace period ended - restoring user's power mode from {lastAppliedPowerMode?.GetLabel()} to {effectiveMode.GetLabel()}");
                    // Apply the user's stored power mode with proper sequence
                    await ApplyStoredPowerMode();
                }
            });
        }

        /// <summary>
        /// Unlike the grace-period path, this reapplies nothing while lastAppliedPowerMode is null.
        /// ApplyStoredPowerMode runs on the thread pool and is not awaited, so this method returns
        /// before any command is sent.
        /// </summary>
        public void OnPdSupplyStatusChanged(bool isPdAvailable)
        {
            LoggingHelper.Log($"PD supply status changed: {isPdAvailable}", nameof(OnPdSupplyStatusChanged));

            // Update supply state first so all subsequent logic uses the current truth
            isPdSupplyAvailable = isPdAvailable;

            // Reapply whenever the effective mode differs, in EITHER direction:
            //  - PD lost while held on FULL -> switch to HALF back-off
            //  - PD returned while up against the HALF cap -> restore FULL
            if (lastAppliedPowerMode.HasValue &&
                DetermineEffectiveMode((PowerMode)vars.settings.PowerDeliveryMode) != lastAppliedPowerMode.Value)
            {
                // Dispatch the stored mode off the PD-status callback.
                Task.Run(async () => await ApplyStoredPowerMode());
            }
        }

        public bool IsPdSupplyAvailable() => isPdSupplyAvailable;

        /// <summary>
        /// Passes the paused-charging flag and whether the expected power state is Discharging to
        /// the shared rule; CanSelectPDMode feeds this result into its own decision.
        /// </summary>
        internal bool IsPowerModeChangeDeferred => ZenbeTro.Engines.PowerModeHandoffRules.IsChangeDeferred(
            vars.chargingIntentionallyPaused,
            expectedPowerState == PowerState.Discharging);

        /// <summary>
        /// The profile counts as loaded only when settings exist, DeviceType is non-empty and the
        /// profile has power-delivery capability. A null ble counts as not a laptop service.
        /// </summary>
        public bool CanSelectPDMode()
        {
            var settings = vars.settings;
            bool deviceProfileLoaded = settings != null
                && !string.IsNullOrEmpty(settings.DeviceType)
                && settings.HasPowerDeliveryCapability;

            return ZenbeTro.Engines.PowerModeHandoffRules.CanSelectPDMode(
                isPdSupplyAvailable,
                deviceProfileLoaded,
                ble?.IsLaptopService ?? false,
                IsPowerModeChangeDeferred);
        }

        /// <summary>
        /// Fire-and-forget query: the reply is not read here, and with a null or disconnected link
        /// nothing is sent.
        /// </summary>
        public async Task QueryPdSupplyStatus()
        {
            if (ble != null && ble.IsConnected)
            {
                await ble.SendString("AT+ISPD?");
            }
        }

        /// <summary>
        /// Null until a power mode has been applied.
        /// </summary>
        public PowerMode? GetCurrentPowerMode()
        {
            return lastAppliedPowerMode;
        }

        /// <summary>
        /// False after disposal or without a connected link. Otherwise true only when the battery
        /// is observed not charging and the buffered hold is applied for the live link generation.
        /// </summary>
        public bool IsPDBufferedDischargeActive()
        {
            PowerModeLinkState connection = LivePowerModeLink();
            if (ControlEngineDisposed || !connection.Connected)
            {
                return false;
            }

            bool? batteryCharging;
            bool firmwareCommanded;
            // Both readings are taken under stateLock so the battery reading and the hold state
            // describe the same moment.
            lock (stateLock)
            {
                batteryCharging = ObserveBatteryCharging();
                // batteryCharging == false excludes null, so an unknown battery or a system
                // without one never reports the buffered state.
                firmwareCommanded = batteryCharging == false && HasAppliedBufferedHold(connection.Link);
            }
            return firmwareCommanded;
        }

        /// <summary>
        /// Passes three facts to the policy: whether a buffered hold is intended, whether the
        /// low-power report belongs to this generation, and outputOn only when the output report is
        /// from this generation. A report from an earlier link reaches the policy as null, meaning
        /// unknown.
        /// </summary>
        private bool HasAppliedBufferedHold(long generation)
        {
            // Lower-power heartbeats are session-scoped. The desired outcome
            // also names the charger request for this reading, so a stale
            // charge intention cannot preserve the badge across a drop or a
            // direct continue-charging setting change.
            return ZenbeTro.Engines.DesktopChargingPolicy.IsBufferedHoldApplied(
                vars.settings.BufferedDischargeWhilePaused
                    && wasPausedWithPDMO1
                    && lastDesiredChargingState != PowerState.Charging,
                lowPowerReportGeneration == generation,
                outputReportGeneration == generation ? outputOn : null);
        }

        /// <summary>
        /// Three-valued result: null for Unknown or NoSystemBattery, otherwise the Charging flag.
        /// Unknown is tested by equality first because its WinForms value is 255, every bit set, so
        /// HasFlag(Charging) alone would report it as charging.
        /// </summary>
        private bool? ObserveBatteryCharging()
        {
            var status = batteryEngine.Status;
            if (status == BatteryChargeStatus.Unknown || status.HasFlag(BatteryChargeStatus.NoSystemBattery))
            {
                return null;
            }
            return status.HasFlag(BatteryChargeStatus.Charging);
        }

        /// <summary>
        /// Whether the Fleet Stop is in effect for THIS connection.
        /// </summary>
        private bool FleetStopActive =>
            FleetController.StoppedAddress != 0
            && FleetController.StoppedAddress == ble?.currentDeviceAddress;

        /// <summary>
        /// Whether the actual buffered output interruption is applied to this
        /// latest accepted connection. A charge command queued behind a slow
        /// Stop can finish after it; this confirmation preserves Resume as the
        /// only way out in that race.
        /// </summary>
        internal bool FleetStopOutputPaused(long generation)
        {
            // True only when a Fleet Stop names this device, the link is connected and its
            // generation equals the caller's. It then needs an output-off report or a PDMO1
            // low-power report, each from this same generation.
            lock (stateLock)
            {
                // ble?.IsConnected != true also covers a null ble, so ble.ConnectionGeneration is
                // read only on a non-null connection.
                if (!FleetStopActive || ble?.IsConnected != true || ble.ConnectionGeneration != generation)
                {
                    return false;
                }

                return (outputReportGeneration == generation && outputOn == false)
                    || (lowPowerReportGeneration == generation && wasPausedWithPDMO1);
            }
        }

        /// <summary>
        /// Every precondition must hold: buffered discharge enabled, PD supply present, hardware
        /// limiter off and Discharging desired. Then a Fleet Stop for this device is enough on its
        /// own; otherwise the battery percent must be readable and at or above the restart level
        /// for the target and allowed drop. An unreadable percent gives false.
        /// </summary>
        private bool ShouldUseBufferedDischarge(PowerState desiredState)
        {
            if (!vars.settings.BufferedDischargeWhilePaused || !isPdSupplyAvailable
                || vars.settings.HardwareLimiterEnabled || desiredState != PowerState.Discharging)
            {
                return false;
            }
            return FleetStopActive || (batteryEngine.TryGetCurrentPercent(out uint currentPercent)
                && currentPercent >= DesktopChargingPolicy.RestartLevel((int)vars.targetChargeLevel, vars.settings.AllowedChargeDrop));
        }

        internal Task ApplyBufferedDischargeSetting()
        {
            // Only a paused session whose output was stopped for the limit, with the setting on,
            // keeps restoreBufferedOutput set; turning the setting off clears it before the charge
            // action runs.
            restoreBufferedOutput = vars.settings.BufferedDischargeWhilePaused
                && vars.chargingIntentionallyPaused
                && stoppedOutputForLimit;
            // Returns the charge action's task so callers can await the re-decision that uses the
            // new flag.
            return TakeChargeAction(nameof(ApplyBufferedDischargeSetting));
        }
        /// <summary>
        /// Notifies the Hardware Mode of LPWR value updates from LPWV responses
        /// </summary>
        /// <param name="lpwrValue">The LPWR value in watts</param>
        public void NotifyHardwareModeLpwrUpdate(double lpwrValue)
        {
            // Subscriber exceptions are caught and logged here instead of reaching the caller. A
            // throwing handler ends the multicast invocation, so later subscribers miss that
            // update.
            try
            {
                var args = Models.HardwareModeDataEventArgs.CreateLpwrUpdate(lpwrValue);
                HardwareModeDataUpdated?.Invoke(this, args);
                LoggingHelper.Log($"Hardware Mode LPWR update fired: {lpwrValue}W");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error firing Hardware Mode LPWR update: " + ex.Message);
            }
        }

        /// <summary>
        /// Notifies the Hardware Mode of AUTO status updates from AUTO? responses
        /// </summary>
        /// <param name="isActive">Whether hardware mode is active</param>
        public void NotifyHardwareModeAutoStatusUpdate(bool isActive)
        {
            // Same catch-and-log rule as the LPWR notifier, with an AUTO status payload.
            try
            {
                var args = Models.HardwareModeDataEventArgs.CreateAutoStatusUpdate(isActive);
                HardwareModeDataUpdated?.Invoke(this, args);
                LoggingHelper.Log($"Hardware Mode AUTO status update fired: {isActive}");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error firing Hardware Mode AUTO status update: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles only AUTO replies and accepts only "0" or "1" after trimming; anything else,
        /// including null data, leaves the report unchanged.
        /// </summary>
        private void OnHardwareModeDataReceived(string command, string data)
        {
            if (command != "AUTO")
            {
                return;
            }

            // Exactly the two documented answers, nothing inferred around them.
            string state = data?.Trim();
            if (state != "0" && state != "1")
            {
                return;
            }

            bool active = state == "1";
            // enteredLive marks a transition into active, not every active reply. From null, "1"
            // invalidates the Manual Switch; a second "1" does not; "0" then "1" invalidates
            // again.
            bool enteredLive = active && hardwareLimiterActiveReport != true;
            hardwareLimiterActiveReport = active;
            LoggingHelper.Log($"Hardware limiter AUTO report: active={active}");

            if (enteredLive)
            {
                InvalidateManualSwitchForLiveAuto();
            }
        }

        /// <summary>
        /// Returning to null makes the next "1" count as entering live.
        /// </summary>
        private void ResetHardwareLimiterTracking()
        {
            hardwareLimiterActiveReport = null;
        }

        /// <summary>
        /// The device's ACTUAL hardware-limiter state as last reported
        /// (AUTO1/OFF). Observed, not optimistic: bridges must read this, not
        /// guess from their own command flags.
        /// </summary>
        internal bool? HardwareLimiterActiveReport => hardwareLimiterActiveReport;
        /// <summary>
        /// Captures connection, settings, address, generation, desired mode and the Manual Switch
        /// state before any await, then runs the exit under hardwareLimiterExitGate so exits do not
        /// interleave. Sequence: an optional PDMO2 step, AUTO0, confirmation, a UI event, then an
        /// optional charge re-decision. Returns true only when the limiter is confirmed off for the
        /// captured session; every other outcome, including a thrown exception, returns false.
        /// </summary>
        internal async Task<bool> ExitHardwareLimiterForExplicitLimitAsync(string origin, bool? confirmedActive = null, bool reevaluateCharging = true, Func<bool> requestStillApplies = null)
        {
            var connection = ble;
            var settings = vars.settings;
            // Without a connection the address and generation become zero, and CurrentExitIntent
            // then fails on the IsConnected check.
            ulong address = connection?.currentDeviceAddress ?? 0;
            long generation = connection?.ConnectionGeneration ?? 0;
            int? desiredMode = settings?.PowerDeliveryMode;
            var manualAtStart = ManualSwitchState();
            // Device I/O can be queued for several seconds while a session is
            // disposed under the same gate. Re-prove the session, profile,
            // stable address, generation and captured Manual Switch after
            // acquiring the gate.
            bool CurrentExitIntent()
            {
                return !ControlEngineDisposed
                    && ReferenceEquals(App.ControlEngine, this)
                    && ReferenceEquals(App.BluetoothEngine, connection)
                    && ReferenceEquals(BoundDeviceProfile, settings)
                    && connection?.IsConnected == true
                    && connection.currentDeviceAddress == address
                    && connection.ConnectionGeneration == generation
                    && ManualSwitchState().CanRestoreExitStateFor(manualAtStart);
            }
            // A null requestStillApplies counts as still applying, since null != false.
            bool StillCurrent()
            {
                return CurrentExitIntent() && requestStillApplies?.Invoke() != false;
            }
            Task<bool> SendExitStepAsync(string command)
            {
                return SendPowerModeStepAsync(connection, command, defaultCancellationTokenSource.Token, null,
                    new PowerModeTarget(address, generation));
            }

            // Checked before waiting on the gate so stale requests do not queue behind a running
            // exit.
            if (!StillCurrent())
            {
                return false;
            }

            await hardwareLimiterExitGate.WaitAsync();
            try
            {
                // The first revalidation handles stale UI. This one handles a
                // new session, unrelated device-profile save, or exact Manual
                // Switch replacement while this caller waited for the gate.
                if (!StillCurrent())
                {
                    return false;
                }

                // The observed report wins; confirmedActive is used only while no report exists.
                // Report null with confirmedActive true proceeds; a report of false stops here
                // whatever the caller passed.
                if ((hardwareLimiterActiveReport ?? confirmedActive) != true)
                {
                    return false;
                }

                // The OFF exit disables hardware limiting and restores a HALF
                // hardware cap. The last desired PD mode was captured at the
                // request's start; do not rely on lastAppliedPowerMode, which is
                // cleared by the ordinary PD-connection refresh.
                ZenbeTro.Engines.PowerMode desiredPowerMode = (ZenbeTro.Engines.PowerMode)desiredMode.Value;

                // The PDMO2 step runs only on a laptop service whose desired mode is FullPD or
                // HalfPD.
                if (connection.IsLaptopService &&
                    (desiredPowerMode == ZenbeTro.Engines.PowerMode.FullPD ||
                     desiredPowerMode == ZenbeTro.Engines.PowerMode.HalfPD))
                {
                    // With charging active, PDMO2 replaces the limiter's HALF
                    // cap first. A paused hold owns its own state, so Exit must
                    // not transition over it.
                    if (!vars.chargingIntentionallyPaused)
                    {
                        if (!await SendExitStepAsync("AT+PDMO2") || !StillCurrent())
                        {
                            return false;
                        }
                        // Recorded only after the send succeeded and the session was re-proved.
                        currentPdmoState = 2;
                    }
                }

                // A report of false that arrived during the PDMO2 step means AUTO0 is not sent,
                // and this call reports false.
                if (!StillCurrent() || hardwareLimiterActiveReport == false)
                {
                    return false;
                }

                if (!await SendExitStepAsync("AT+AUTO0"))
                {
                    return false;
                }

                // Confirm, don't assume. A disconnect/reconnect replaces the
                // connection and resets the limiter report. A sparse or garbled
                // reply leaves the observed state untouched: exiting a limiter
                // we are no longer sure about would be a guess, not behavior.
                if (!StillCurrent())
                {
                    return false;
                }

                // AUTO is read back only if no OFF report arrived on its own. A reply of true or
                // null ends the exit with false.
                if (hardwareLimiterActiveReport != false)
                {
                    var reply = await ReadHardwareLimiterAutoAsync(connection, generation);
                    if (reply != false)
                    {
                        return false;
                    }
                }

                if (!StillCurrent() || hardwareLimiterActiveReport != false)
                {
                    return false;
                }
                // The UI hears the OFF state only after it has been observed.
                NotifyHardwareModeAutoStatusUpdate(false);
                // Callers passing reevaluateCharging false make their own charge decision
                // afterwards.
                if (reevaluateCharging && StillCurrent())
                {
                    // Hardware exit clears the observed limiter state. Decide only
                    // for the live session and current desired charge mode.
                    await TakeChargeAction("ExitHardwareLimiterForExplicitLimitAsync:" + origin);
                }
                return true;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"ExitHardwareLimiterForExplicitLimitAsync failed ({origin}): {ex.Message}");
                return false;
            }
            finally
            {
                // Reached by every return inside the try. The early return before WaitAsync sits
                // outside the try, so it never releases a gate it does not hold.
                hardwareLimiterExitGate.Release();
            }
        }
        /// <summary>
        /// False after disposal or with a null or disconnected link.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                if (controlEngineDisposed)
                    return false;
                else
                    return ble?.IsConnected ?? false;
            }
        }

        // The FULL gate for two-way scheduler decisions. Stronger than
        // `IsRunning && AcceptsFleetCommands`: it also requires THIS
        // session and device to be the one and only currently selected
        // device, from the SAME engine and BLE connection as the live App
        // singletons, where the bound profile's DeviceAddress matches the
        // confirmed linked device address.
        internal bool CanUseSchedulerControls
        {
            get
            {
                // Each listed condition closes the gate. In the linked test, the var pattern
                // always matches, so that term reduces to linked == 0 while binding linked for the
                // next lines. The short-circuit order means profile is assigned before the
                // DeviceAddress comparison reads it.
                if (!IsRunning || !initialDecisionGate.PolicyOpen || vars.intendedDisconnect
                    || !ReferenceEquals(App.ControlEngine, this)
                    || !ReferenceEquals(App.BluetoothEngine, ble)
                    || ConfirmedLinkedDeviceAddress() is var linked && linked == 0
                    || BoundDeviceProfile is not { ChargingSchedulerEnabled: true } profile
                    || profile.DeviceAddress != linked
                    || ManualSwitchState().ModeEnabled
                    || HardwareLimiterActiveReport == true
                    || FleetStopActive
                    || ZenbeTro.Services.Firmware.FirmwareUpdateGate.IsUpdating
                    || Dialogs.FirmwareUpdateWindow.UpdateRunning
                    || MainWindow.IsShuttingDown
                    || Services.Updates.UpdateManager.Instance.IsInstalling)
                {
                    return false;
                }

                else
                {
                    return true;
                }

            }
        }

        // Whether this engine should answer a fleet (broadcast) command.
        internal bool AcceptsFleetCommands
        {
            get
            {
                // While the initial charge decision is still pending, commands are accepted only
                // when the limiter is reported active; a null or false report is refused.
                if (IsRunning && initialDecisionGate.PolicyOpen)
                {
                    if (isInitialChargeDecision)
                    {
                        // A limiter-active start may be answered without any
                        // charge decision.
                        return HardwareLimiterActiveReport == true;
                    }
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Publishes the HALF state and its duration in seconds under fixed keys on the shared data
        /// event, with the same catch-and-log rule.
        /// </summary>
        private void FireHalfPowerModeEvent(bool isActive, int durationSeconds)
        {
            try
            {
                var args = new Models.HardwareModeDataEventArgs();
                args.Add("halfPowerMode", isActive);
                args.Add("halfPowerDuration", durationSeconds);
                HardwareModeDataUpdated?.Invoke(this, args);
                LoggingHelper.Log($"Half power mode event fired: {isActive}, duration: {durationSeconds}s");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error firing half power mode event: " + ex.Message);
            }
        }

        /// <summary>
        /// A null temporaryMode is published as is and logged as "cleared".
        /// </summary>
        private void FireTemporaryPDModeEvent(string temporaryMode)
        {
            try
            {
                var args = new Models.HardwareModeDataEventArgs();
                args.Add("temporaryPDMode", temporaryMode);
                HardwareModeDataUpdated?.Invoke(this, args);
                LoggingHelper.Log($"Temporary PD mode event fired: {temporaryMode ?? "cleared"}");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error firing temporary PD mode event: " + ex.Message);
            }
        }

        /// <summary>
        /// Binds every write to the given target or, without one, to the live link's address and
        /// generation. The check intent is captured before any write so the later PD check can
        /// detect a changed preference. Returns true only if the resume writes succeed and the
        /// binding still holds at the end.
        /// </summary>
        private async Task<bool> StartDirectFullPower(
            BluetoothEngine connection,
            CancellationToken token,
            long ownership,
            PowerModeTarget? target = null)
        {
            PowerModeLinkState current = LivePowerModeLink();
            PowerModeTarget bound = target ?? new(current.Address, current.Link);
            var check = DirectFullCheckIntent();
            // Each step is allowed only while the bound link and ownership may write, checked both
            // before and after the send.
            async Task<bool> WriteResumeStepAsync(string command)
            {
                if (!MayWriteBoundStep(bound, ownership))
                {
                    return false;
                }
                bool result = await SendPowerModeStepAsync(connection, command, token, ownership, bound);
                return result && MayWriteBoundStep(bound, ownership);
            }
            if (!MayWriteBoundStep(bound, ownership))
            {
                return false;
            }
            string[] commands;
            // The resume command list is copied to an array under passthroughGate so it cannot
            // change while the awaited steps run.
            lock (passthroughGate)
            {
                commands = passthrough.ResumeCommands().ToArray();
            }
            return await PendingPowerModeResume.WriteDirectFullAsync(
                commands,
                WriteResumeStepAsync,
                () => StartDirectFullPdCheck(bound, ownership, token, check)) && MayWriteBoundStep(bound, ownership);
        }

        /// <summary>
        /// Up to three attempts. Each sends AT+HALF0 and polls lastWatts every 300 ms for up to 30
        /// s; a failed attempt waits 20 s, re-sends PDMO2 through the rate limiter and waits 1 s
        /// more. With every attempt failing, that is about 3 × 30 + 2 × 21 = 132 s before false is
        /// returned.
        /// </summary>
        private async Task<bool> TryFullPowerWithRetries(
            double fullPdTarget,
            double halfPdBaseline,
            long ownership,
            CancellationToken cancellationToken = default,
            PowerModeTarget? bound = null)
        {
            int maxAttempts = 3;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // The caller's token is checked only here; the delays below use the engine-wide
                // token, so a caller's cancellation takes effect at the start of the next attempt.
                if (cancellationToken.IsCancellationRequested)
                {
                    LoggingHelper.Log($"Full PD retry cancelled before attempt {attempt}", "TryFullPowerWithRetries");
                    return false;
                }

                LoggingHelper.Log($"Full PD attempt {attempt}/{maxAttempts}: Sending AT+HALF0 to enable full power");
                // Every retry stays bound to the accepted request's owner and link.
                if (!await SendPowerModeStepAsync(ble, "AT+HALF0",
                    cancellationToken.IsCancellationRequested ? defaultCancellationTokenSource.Token : cancellationToken,
                    ownership, bound))
                {
                    return false;
                }
                halfPowerModeActive = false; // Explicitly clear HALF mode when AT+HALF0 is sent

                // Wait for measurement - poll for 30s instead of fixed delay
                DateTime attemptStart = DateTime.Now;
                bool targetReached = false;
                double highestPower = 0;

                while ((DateTime.Now - attemptStart).TotalSeconds < 30)
                {
                    if (lastWatts > highestPower)
                    {
                        highestPower = lastWatts;
                    }

                    // Both bounds must hold. With a 60 W target, a reading of 58 W keeps polling;
                    // the highest reading is kept only for the failure log.
                    if (lastWatts >= fullPdTarget && lastWatts > ThresholdPDMO1)
                    {
                        targetReached = true;
                        LoggingHelper.Log($"Full PD target achieved: {lastWatts:F1}W >= {fullPdTarget:F1}W (attempt {attempt})");
                        break;
                    }

                    await Task.Delay(300, defaultCancellationTokenSource.Token);
                }

                if (targetReached)
                {
                    return true;
                }

                LoggingHelper.Log($"Full PD attempt {attempt} failed: Peak power {highestPower:F1}W, target {fullPdTarget:F1}W");

                // Wait 20s between failed attempts
                if (attempt < maxAttempts)
                {
                    LoggingHelper.Log($"Waiting {20}s before retry {attempt + 1}");
                    await Task.Delay(20000, defaultCancellationTokenSource.Token);

                    // Re-assert PDMO 2 before retry
                    LoggingHelper.Log($"Re-asserting AT+PDMO2 before retry {attempt + 1}");
                    if (!await SendPdmo2WithRateLimit(defaultCancellationTokenSource.Token, false, ownership, bound))
                    {
                        return false;
                    }
                    await Task.Delay(1000, defaultCancellationTokenSource.Token);
                }
            }

            LoggingHelper.Log($"Full PD failed after {maxAttempts} attempts. Highest achieved: {lastWatts:F1}W, target was: {fullPdTarget:F1}W");
            return false;
        }

        /// <summary>
        /// StartedUtc begins at DateTime.MinValue and is set to the current UTC time when the check
        /// actually starts; the saved mode and the half-only flag are snapshotted now.
        /// </summary>
        private LaptopPdCheck DirectFullCheckIntent()
        {
            return new LaptopPdCheck(
                DateTime.MinValue,
                vars.settings.PowerDeliveryMode,
                ZenbeTro.Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings));
        }

        /// <summary>
        /// Both the saved PD mode and the per-device half-power flag must still equal the snapshot.
        /// </summary>
        private bool HasMatchingPowerPreference(LaptopPdCheck check)
        {
            return vars.settings.PowerDeliveryMode == check.SavedMode
                && ZenbeTro.Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings) == check.HalfOnly;
        }

        /// <summary>
        /// Starts no check if the token is cancelled, the binding no longer holds or the saved
        /// preference has changed since capture. The confirmation object is passed along so the
        /// timeout path can tell whether PD power was ever seen.
        /// </summary>
        private void StartDirectFullPdCheck(
            PowerModeTarget bound,
            long owner,
            CancellationToken token,
            LaptopPdCheck check)
        {
            if (token.IsCancellationRequested || !MayWriteBoundStep(bound, owner)
                || !HasMatchingPowerPreference(check))
            {
                return;
            }
            check = check with { StartedUtc = DateTime.UtcNow };
            var confirmation = new ZenbeTro.Engines.PowerModeResumeRules.LaptopPdConfirmation(
                bound, check.StartedUtc);
            directFullPdCheck = StartPowerChecker(ref pdmo2CheckerCts,
                () => confirmation.Observe(ble?.GetCurrentPowerReading(), DateTime.UtcNow),
                DirectFullPdTimeoutSeconds,
                nameof(StartDirectFullPower),
                owner,
                bound,
                check,
                confirmation);
        }

        /// <summary>
        /// A non-laptop link keeps the caller's predicate and the default timeout. A laptop link
        /// instead tests for laptop PD using readings newer than this check's start, and it falls
        /// back to the current automatic ownership when no owner is given.
        /// </summary>
        private void StartPdPowerChecker(
            Func<bool> legacyPredicate,
            string origin,
            long? owner,
            PowerModeTarget? target)
        {
            if (ble?.IsLaptopService != true)
            {
                StartPowerChecker(ref pdmo2CheckerCts,
                    legacyPredicate,
                    DefaultCheckerTimeoutSeconds,
                    origin,
                    owner,
                    target);
                return;
            }

            PowerModeLinkState current = LivePowerModeLink();
            PowerModeTarget bound = target ?? new(current.Address, current.Link);
            var check = new LaptopPdCheck(DateTime.UtcNow, vars.settings.PowerDeliveryMode,
                ZenbeTro.Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings));
            StartPowerChecker(ref pdmo2CheckerCts,
                () => ZenbeTro.Engines.PowerModeResumeRules.HasLaptopPd(
                    ble?.GetCurrentPowerReading(), bound, check.StartedUtc, DateTime.UtcNow),
                DefaultCheckerTimeoutSeconds,
                origin,
                owner ?? CaptureAutomaticOwnership(),
                bound,
                check);
        }

        /// <summary>
        /// Replaces the checker behind the ref field: the previous source is cancelled and
        /// disposed, so only one checker per field keeps running. An immediate success returns a
        /// completed task with no background loop. Otherwise the loop polls every 200 ms until
        /// success, a link change, cancellation or timeout.
        /// </summary>
        private Task StartPowerChecker(
            ref CancellationTokenSource checkerCts,
            Func<bool> predicate,
            int timeoutSeconds,
            string origin,
            long? owner = null,
            PowerModeTarget? target = null,
            LaptopPdCheck? laptopPdCheck = null,
            ZenbeTro.Engines.PowerModeResumeRules.LaptopPdConfirmation directFullConfirmation = null)
        {
            // Exceptions from cancelling the old source are ignored so a replacement always
            // proceeds.
            try { checkerCts?.Cancel(); } catch { }
            checkerCts?.Dispose();
            var newCts = new CancellationTokenSource();
            checkerCts = newCts;
            var token = checkerCts.Token;

            LoggingHelper.Log($"Starting power checker ({origin}) with timeout {timeoutSeconds}s", "StartPowerChecker");

            // Immediate check
            if (predicate())
            {
                // Cancelling the new source on immediate success leaves the field in the same
                // state as a success inside the loop.
                checkerCts.Cancel();
                return Task.CompletedTask;
            }

            return Task.Run(async () =>
            {
                try
                {
                    DateTime start = DateTime.Now;
                    while (!token.IsCancellationRequested && (DateTime.Now - start).TotalSeconds < timeoutSeconds)
                    {
                        // When a newer checker cancels this token, the delay throws
                        // TaskCanceledException, caught below, so a replaced checker exits without
                        // logging or recovery.
                        await Task.Delay(200, token);
                        // Settlement belongs to this EXACT bound connection
                        // and session. A new connection, device selection, or
                        // Disposal cancels this waiter before the continued
                        // recovery can write.
                        if (target is { } expectedTarget
                            && !ZenbeTro.Engines.PowerModeHandoffRules.MayWrite(expectedTarget, LivePowerModeLink()))
                        {
                            newCts.Cancel();
                            LoggingHelper.Log($"Power checker stopped ({origin}): the bound device or BLE link changed", "StartPowerChecker");
                            return;
                        }
                        if (predicate())
                        {
                            newCts.Cancel();
                            LoggingHelper.Log($"Power checker succeeded early: {origin}", "StartPowerChecker");
                            return;
                        }
                    }

                    // Separates a timeout from cancellation; only a timeout can reach recovery.
                    if (!token.IsCancellationRequested)
                    {
                        // A timeout fallback may still recover ordinary automatic
                        // settlement, but only for its captured Manual Switch
                        // owner.
                        if (owner is { } expectedOwner && !AutomaticMayWrite(expectedOwner))
                        {
                            LoggingHelper.Log($"Power checker timed out ({origin}) after Manual Switch took the output: no recovery", "StartPowerChecker");
                            return;
                        }
                        if (target is { } expectedTarget
                            && !ZenbeTro.Engines.PowerModeHandoffRules.MayWrite(expectedTarget, LivePowerModeLink()))
                        {
                            LoggingHelper.Log($"Power checker timed out ({origin}) after the bound device or BLE link changed: no recovery", "StartPowerChecker");
                            return;
                        }
                        LoggingHelper.Log($"Power checker timed out: {origin}", "StartPowerChecker");
                        // With a laptop check, a target and an owner all present, this path always
                        // returns here and never reaches the generic recovery. Recovery runs only
                        // when no PD power was confirmed, the final sample is fresh and that
                        // sample shows no laptop PD.
                        if (laptopPdCheck is { } check
                            && target is { } checkedTarget
                            && owner is { } checkedOwner)
                        {
                            BlePowerReadings.Sample finalSample = ble?.GetCurrentPowerReading();
                            DateTime finalObservation = DateTime.UtcNow;
                            // A zero/stale BLE read is unknown, not negative proof.
                            // Never pair such an unobserved watt value with the
                            // current observation time merely to invent a negative.
                            // A fresh positive check sample remains final even if a
                            // newer HALF policy was saved while the checker waited.
                            if (directFullConfirmation?.SawPdPower != true
                                && ZenbeTro.Engines.PowerModeResumeRules.HasFreshLaptopSample(
                                    finalSample, checkedTarget, check.StartedUtc, finalObservation)
                                && !ZenbeTro.Engines.PowerModeResumeRules.HasLaptopPd(
                                    finalSample, checkedTarget, check.StartedUtc, finalObservation))
                            {
                                await RunRecoverySequenceAfterCheckerFailure(
                                    checkedOwner,
                                    checkedTarget,
                                    check,
                                    token);
                            }
                            return;
                        }
                        // Generic recovery, bound to whatever owner and target the checker was
                        // given, which may be null.
                        await RunRecoverySequenceAfterCheckerFailure(owner, target);
                    }
                }
                catch (TaskCanceledException) { }
                catch (Exception ex)
                {
                    LoggingHelper.Log($"Checker error: {ex.Message}", "StartPowerChecker");
                }
            });
        }
        /// <summary>
        /// Cancels only a live source whose predicate now holds; any exception, including from the
        /// predicate, is swallowed.
        /// </summary>
        private void TryCancelCheckerOnPredicate(CancellationTokenSource cts, Func<bool> predicate)
        {
            try
            {
                if (cts != null && !cts.IsCancellationRequested && predicate())
                    cts.Cancel();
            }
            catch { }
        }
        /// <summary>
        /// Skips when a run is in progress or the last completed run was within
        /// RecoveryMinInterval. A laptop check with a target and an owner delegates to
        /// RecoverLaptopPdAsync; otherwise it sends PIO20, PDMO1, waits 3 s, then sends the desired
        /// PDMO and, for PDMO2 only, the desired HALF.
        /// </summary>
        private async Task RunRecoverySequenceAfterCheckerFailure(
            long? owner = null,
            PowerModeTarget? target = null,
            LaptopPdCheck? laptopPdCheck = null,
            CancellationToken laptopPdToken = default)
        {
            if (recoveryInProgress)
            {
                LoggingHelper.Log("Recovery sequence already running; skip", nameof(RunRecoverySequenceAfterCheckerFailure));
                return;
            }

            if (DateTime.Now - lastRecoveryRun < RecoveryMinInterval)
            {
                LoggingHelper.Log("Recovery sequence throttled by min interval; skip", nameof(RunRecoverySequenceAfterCheckerFailure));
                return;
            }

            recoveryInProgress = true;
            try
            {
                if (laptopPdCheck is { } check && target is { } expectedTarget && owner is { } expectedOwner)
                {
                    await RecoverLaptopPdAsync(expectedTarget, expectedOwner, check, laptopPdToken);
                    // This path returns before lastRecoveryRun is stamped, so it does not start
                    // the throttle window.
                    return;
                }

                // Bound generic failures to the live link and its exact Manual Switch owner.
                if (!await SendPowerModeStepAsync(ble, "AT+PIO20", defaultCancellationTokenSource.Token,
                    owner, target))
                {
                    return;
                }
                if (!await SendPowerModeStepAsync(ble, "AT+PDMO1", defaultCancellationTokenSource.Token,
                    owner, target))
                {
                    return;
                }
                await Task.Delay(3000, defaultCancellationTokenSource.Token);

                // The desired values are computed after the 3 s wait, so a preference saved during
                // that wait is used.
                GetDesiredPdmoAndHalf(out int pdmo, out int half);

                if (!await SendPowerModeStepAsync(ble, $"AT+PDMO{pdmo}", defaultCancellationTokenSource.Token,
                    owner, target))
                {
                    return;
                }

                // Only send HALF when PDMO2 was selected
                if (pdmo == 2 && !await SendPowerModeStepAsync(ble, $"AT+HALF{half}", defaultCancellationTokenSource.Token,
                    owner, target))
                {
                    return;
                }

                // Stamped only after every generic step succeeded; a failed step leaves the
                // throttle window unchanged.
                lastRecoveryRun = DateTime.Now;
            }
            catch (TaskCanceledException)
            {
                // Normal when superseded.
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Recovery sequence failed: {ex.Message}", nameof(RunRecoverySequenceAfterCheckerFailure));
            }
            finally
            {
                // Cleared on every exit path, including early returns and caught exceptions.
                recoveryInProgress = false;
            }
        }
    }
}
