/*
 * Decides when the computer should charge or pause through a Bluetooth-connected device, then
 * carries that decision out by sending AT command strings over the link. Power-state events from
 * the battery manager are checked against expectedPowerState. An unexpected discharge is confirmed
 * by polling before RequestDestroy is raised. ChargeWanted combines fleet stop, the scheduler
 * target and DesktopChargingPolicy into a desired state; StartChargeAction sends the charge or
 * pause sequence, and CheckChargeAction polls until the observed state matches. Fields such as
 * expectedPowerState, WaitingForPowerStateConfirmation, wasPausedWithPDMO1, currentPdmoState and
 * outputOn are shared across these methods, partly under stateLock, and the same code also
 * refreshes the status text, records charge history and queries fleet device details.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenbeTro.Engines;
using ZenbeTro.Helpers;
using ZenbeTro.Services.Analytics;
using ZenbeTro.Services.Firmware;
using ZenbeTro.Services.History;

namespace ZenbeTro
{
    public partial class ControlEngine : IDisposable
    {
        /// <summary>
        /// This is an async void event handler, so every exception is caught and logged here. An
        /// exception escaping an async void method would be raised on the synchronization context
        /// instead of reaching any caller.
        /// </summary>
        private async void BatteryManager_OnPowerStatusChanged(object? sender, PowerState newPowerState)
        {
            try
            {
                LoggingHelper.Log($"BatteryManager_OnPowerStatusChanged: {newPowerState}");

                // Nothing can be checked or sent once the engine is disposed or has no BLE engine,
                // so the event is dropped.
                if (ControlEngineDisposed || ble == null)
                {
                    LoggingHelper.Log("BatteryManager_OnPowerStatusChanged - Aborting: engine disposed or BLE is null");
                    return;
                }
                // If the helper reports that this change was consumed as an expected flip, the
                // event is not processed any further.
                if (ConsumeManualSwitchExpectedFlip(newPowerState)) return;
                // Events are ignored while an unplug confirmation is already running or the link
                // is down. This keeps to one confirmation at a time, and none starts without a
                // connected device.
                if (WaitingForPowerStateConfirmation || !ble.IsConnected)
                {
                    return;
                }

                CancellationToken cancellationToken;
                // The source is swapped under ctsLock so that each new event cancels the previous
                // event's pending confirmation. The captured token belongs to the new source and
                // is the one passed on below.
                lock (ctsLock)
                {
                    powerStatusChangeCancellationTokenSource?.Cancel();
                    powerStatusChangeCancellationTokenSource?.Dispose();
                    powerStatusChangeCancellationTokenSource = new();
                    cancellationToken = powerStatusChangeCancellationTokenSource.Token;
                }

                if (newPowerState == PowerState.Charging)
                {
                    // A charge command set the expectation to Charging, and the report now matches
                    // it. The expectation returns to Stable and the charging meter starts only if
                    // it is idle, so repeated Charging events do not restart it.
                    if (expectedPowerState == PowerState.Charging)
                    {
                        LoggingHelper.Log("Charging state reached.");
                        powerStatusChangeCancellationTokenSource?.Cancel();
                        expectedPowerState = PowerState.Stable;

                        if (!batteryChargingMeter.Active)
                        {
                            batteryChargingMeter.StartChargingTest();
                        }
                    }
                    else if (expectedPowerState == PowerState.Stable && vars.chargingIntentionallyPaused)
                    {
                        // Charging is reported while nothing is expected and charging was
                        // deliberately paused. This runs the same confirmation as an unplug, but
                        // that method only acts if the state later settles as Discharging.
                        await ConfirmUnexpectedUnplugAsync(cancellationToken);
                    }
                }
                else if (newPowerState == PowerState.Discharging)
                {
                    // The expected discharge arrived. Unless buffered discharge is in use, the
                    // pending CheckChargeAction is cancelled so it returns without acting, and
                    // this handler does its Stable reset and clears the waiting flag itself.
                    if (expectedPowerState == PowerState.Discharging)
                    {
                        LoggingHelper.Log("Discharging state reached.");
                        if (!ShouldUseBufferedDischarge(PowerState.Discharging))
                        {
                            checkChargeActionCancellationTokenSource?.Cancel();
                        }
                        expectedPowerState = PowerState.Stable;
                        WaitingForPowerStateConfirmation = false;
                    }
                    else if (expectedPowerState == PowerState.Stable && !vars.chargingIntentionallyPaused)
                    {
                        // Skip unplug detection during initialization - device hasn't been configured yet
                        if (isInitialChargeDecision)
                        {
                            LoggingHelper.Log("Discharging detected during initialization - skipping unplug detection until first charge action completes");
                            return;
                        }
                        // Discharging while stable and not intentionally paused means external
                        // power dropped without a command, so it is confirmed before the device is
                        // torn down.
                        await ConfirmUnexpectedUnplugAsync(cancellationToken);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logging is wrapped again so that a failure inside the logger cannot escape the
                // async void method.
                try { LoggingHelper.Log("BatteryManager_OnPowerStatusChanged failed: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Sets WaitingForPowerStateConfirmation so the event handler ignores further events, waits
        /// 2 s, then polls up to 4 more times at 500 ms while the state reads Stable. The whole
        /// check therefore takes at most about 4 s. Only a settled Discharging reading raises
        /// RequestDestroy, and the finally clears the flag on every exit, including cancellation.
        /// </summary>
        private async Task ConfirmUnexpectedUnplugAsync(CancellationToken token)
        {
            WaitingForPowerStateConfirmation = true;

            try
            {
                await Task.Delay(2000, token);
                // A newer event, disposal or a dropped link during the wait ends the confirmation
                // without acting.
                if (token.IsCancellationRequested || ControlEngineDisposed || ble?.IsConnected != true)
                {
                    return;
                }

                var confirmedState = BatteryEngine.CurrentPowerState;
                // Worked example: the state is Stable at 2 s, still Stable at 2.5 s and
                // Discharging at 3 s. The loop exits after two retries, and RequestDestroy is
                // raised.
                for (var retry = 0; retry < 4 && confirmedState == PowerState.Stable; retry++)
                {
                    await Task.Delay(500, token);
                    if (token.IsCancellationRequested || ControlEngineDisposed || ble?.IsConnected != true)
                    {
                        return;
                    }
                    confirmedState = BatteryEngine.CurrentPowerState;
                }

                // Charging, or a state still Stable after all retries, is not treated as an
                // unplug.
                if (confirmedState != PowerState.Discharging)
                {
                    return;
                }

                LoggingHelper.Log("Unexpected disconnection from external power, restarting scanning and device check.");
                // The returned task is discarded, so the confirmation finishes (and clears its
                // flag) without waiting for the teardown.
                _ = RequestDestroy?.Invoke();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            finally
            {
                // The flag is cleared here rather than in each return path, so a delay cancelled
                // by a newer event also unblocks the handler.
                WaitingForPowerStateConfirmation = false;
            }
        }

        /// <summary>
        /// Decides whether a battery level change calls for a charge action:
        /// at or above target, or below target while not charging.
        /// </summary>
        private bool ShouldBatteryLevelChangeTrigerAction()
        {
            int currentLevel = (int)batteryEngine.chargeLevel;
            int targetLevel = (int)vars.targetChargeLevel;
            // The charging flag is read once, so every case below judges against the same
            // snapshot.
            bool isCharging = batteryEngine.IsCharging;

            // Case 1: at or above target - stop.
            if (currentLevel >= targetLevel)
            {
                LoggingHelper.Log($"Battery reached target level ({currentLevel}% >= {targetLevel}%) - action required");
                return true;
            }

            // Case 2: below target and currently charging - no action.
            if (currentLevel < targetLevel && isCharging)
            {
                LoggingHelper.Log($"Battery charging normally ({currentLevel}% < {targetLevel}%) - no action needed");
                return false;
            }

            // Case 3: below target and not charging - restart.
            if (currentLevel < targetLevel && !isCharging)
            {
                LoggingHelper.Log($"Battery below target but not charging ({currentLevel}% < {targetLevel}%, charging={isCharging}) - action required");
                return true;
            }

            LoggingHelper.Log($"Battery level change evaluation: level={currentLevel}%, target={targetLevel}%, charging={isCharging} - action required");
            return true;
        }

        /// <summary>
        /// Returns the state the device should be in, or null when no decision can be made. An
        /// active fleet stop forces Discharging before the scheduler or battery reading is even
        /// looked at. Null also comes back when there is no scheduler, no known battery percent, or
        /// no verdict from the policy. With publishTarget, the resolved target is written to
        /// vars.targetChargeLevel, which StartChargeAction and RefreshChargingStatus read later.
        /// </summary>
        private PowerState? ChargeWanted(bool publishTarget = false)
        {
            if (FleetStopActive)
            {
                return PowerState.Discharging;
            }
            // The field is copied to a local so that a concurrent reassignment cannot change the
            // engine partway through this call.
            SchedulerEngine? engine = schedulerEngine;
            if (engine == null || !batteryEngine.TryGetCurrentPercent(out uint battery))
            {
                return null;
            }

            bool isCharging = batteryEngine.IsCharging;
            PowerModeLinkState liveLink = LivePowerModeLink();
            bool holding;
            // The buffered-hold flag counts only while the live link is connected and the hold was
            // applied to that same link. It is read under stateLock together with the shared state
            // it depends on.
            lock (stateLock)
            {
                holding = liveLink.Connected && HasAppliedBufferedHold(liveLink.Link);
            }
            // The third tuple element is not needed here; BufferedDischargeStatus reads it to
            // detect a level hold.
            var (targetPercent, hasSchedule, _) = engine.ResolveChargeTarget(battery);
            if (publishTarget)
            {
                vars.targetChargeLevel = targetPercent;
            }

            // Both the user's allowed drop and the scheduler's own drop constant are passed in,
            // and the policy picks between them. The flags on the result only drive logging and
            // FinishScheduledCharge; the returned state depends on WantsCharge alone.
            DesktopChargingPolicy.ChargeDecision decision = DesktopChargingPolicy.DecideCharge(
                battery, isCharging, hasSchedule, isInitialChargeDecision,
                targetPercent, vars.settings.AllowedChargeDrop, Constants.AllowedChargeDropForScheduler, holding);
            if (!decision.WantsCharge.HasValue)
            {
                return null;
            }

            bool wantsCharge = decision.WantsCharge.Value;
            if (decision.TargetReached)
            {
                // Reaching the target under a schedule ends that scheduled charge, so the
                // scheduler stops asking for it.
                if (hasSchedule)
                {
                    engine.FinishScheduledCharge();
                }
                LoggingHelper.Log($"ChargeWanted: Target {targetPercent}% reached, stopping charge");
            }
            if (decision.SchedulerStart)
            {
                LoggingHelper.Log($"ChargeWanted: Scheduler starting charge at {battery}% (target: {targetPercent}%)");
            }

            if (decision.InitialStart)
            {
                LoggingHelper.Log($"ChargeWanted: Initial charge start at {battery}% (target: {targetPercent}%) - ignoring ACD, isInitialChargeDecision={isInitialChargeDecision}");
            }

            // The restart message is logged only when charging is not already under way, to avoid
            // repeating it on every reading.
            if (decision.RestartStart && !isCharging)
            {
                LoggingHelper.Log($"ChargeWanted: Starting charge at {battery}% (target: {targetPercent}%)");
            }
            if (decision.Full)
            {
                LoggingHelper.Log("ChargeWanted: Battery at 100%, stopping charge");
            }
            if (wantsCharge != isCharging)
            {
                LoggingHelper.Log($"ChargeWanted: State changed to {(wantsCharge ? "CHARGING" : "DISCHARGING")} (Battery: {battery}%)");
            }

            return wantsCharge ? PowerState.Charging : PowerState.Discharging;
        }

        /// <summary>
        /// Loops as long as the gate asks for another pass. TryBegin is keyed on the confirmed
        /// device address, and any verdict other than Begin ends the loop. Complete runs in
        /// finally, so the gate is released even if TakeChargeAction throws; the exception then
        /// propagates after Complete. The value passed to Complete is true once the initial
        /// decision has been made, and the origin text is extended on later passes so the log shows
        /// them.
        /// </summary>
        private async Task RunInitialChargeDecisionAsync(string origin)
        {
            while (true)
            {
                InitialDecisionVerdict verdict = initialDecisionGate.TryBegin(ConfirmedLinkedDeviceAddress());
                if (verdict != InitialDecisionVerdict.Begin)
                {
                    LoggingHelper.Log($"Initial charge decision deferred: {verdict}. Origin: {origin}", "ControlEngine");
                    return;
                }
                bool rerun;
                try
                {
                    await TakeChargeAction(origin);
                }
                finally
                {
                    rerun = initialDecisionGate.Complete(!isInitialChargeDecision);
                }
                if (!rerun)
                {
                    return;
                }
                origin += " (reading during decision)";
            }
        }

        /// <summary>
        /// Returns 0 when there is no BLE engine. Otherwise the address is resolved from the
        /// connection state, the disconnecting flag and the current address together.
        /// </summary>
        private ulong ConfirmedLinkedDeviceAddress()
        {
            BluetoothEngine? bluetooth = ble;
            return bluetooth == null
                ? 0
                : ActiveDeviceAddress.Resolve(bluetooth.IsConnected, bluetooth.Disconnecting,
                    bluetooth.currentDeviceAddress);
        }

        /// <summary>
        /// Polls every 100 ms, up to 30 times (about 3 s), until the observed power state equals
        /// the desired one or the token is cancelled. A cancelled delay returns at once without
        /// acting. If the state still differs after the last poll, RequestDestroy is awaited; if it
        /// matches, the expectation returns to Stable and the waiting flag is cleared.
        /// </summary>
        private async Task CheckChargeAction(PowerState currentDesiredChargingState, CancellationToken token, string origin)
        {
            if (token.IsCancellationRequested) return;
            LoggingHelper.Log("CheckChargeAction called. Origin: " + origin);

            PowerState currentPowerState = BatteryEngine.CurrentPowerState;
            bool checkerCancelled = token.IsCancellationRequested;

            try
            {
                for (int i = 0; i < 30; i++)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(100), token);
                    currentPowerState = BatteryEngine.CurrentPowerState;
                    checkerCancelled = token.IsCancellationRequested;

                    if (currentDesiredChargingState == currentPowerState || checkerCancelled) break;
                }
            }
            catch (TaskCanceledException)
            {
                return;
            }

            if (controlEngineDisposed || checkerCancelled)
            {
                return;
            }

            // Example: Charging is desired but all 30 readings show Discharging, so the device is
            // torn down and scanning restarts.
            if (currentPowerState != currentDesiredChargingState)
            {
                LoggingHelper.Log("Battery state is not as expected, restarting scanning & checker");
                await (RequestDestroy?.Invoke() ?? Task.CompletedTask);
            }
            else
            {
                LoggingHelper.Log("Battery state is as expected");
                expectedPowerState = PowerState.Stable;
                WaitingForPowerStateConfirmation = false;
            }
        }

        /// <summary>
        /// Sends the command sequence for either charging or pausing. Each owned send returns false
        /// to stop the sequence at that step, so no later command is sent. Nothing is sent without
        /// a connected link, with a cancelled token, or while a firmware update is running.
        /// </summary>
        private async Task StartChargeAction(PowerState currentDesiredChargingState, CancellationToken cancellationToken, long ownership)
        {
            var connection = ble;
            if (connection?.IsConnected != true || cancellationToken.IsCancellationRequested || FirmwareUpdateGate.IsUpdating)
            {
                return;
            }
            if (currentDesiredChargingState == PowerState.Charging)
            {
                // Clear the manual pause flag so the charging event monitor can properly track
                // the charging lifecycle.
                vars.chargingIntentionallyPaused = false;
                // Both buffered-output restore flags are cleared when charging starts, so a later
                // pause does not try to restore an old hold.
                restoreBufferedOutput = stoppedOutputForLimit = false;
                // History and analytics are recorded before any command is sent, so they show the
                // decision even if a send then fails.
                RecordChargeDecision(ChargeEventKind.ChargingStarted);
                AnalyticsService.Instance.TrackChargingStarted((int)batteryEngine.chargeLevel, (int)vars.targetChargeLevel);

                try
                {
                    // Prevent computer from sleeping when lid is closed if enabled
                    if (ZenbeTro.Settings.Settings.Default.PreventSleepOnLidClosed)
                    {
                        SleepPreventer.PreventSleep();
                    }

                    if (ble == null)
                    {
                        return;
                    }
                    // The live link is captured as resumeBound, so later checks can tell whether
                    // the sequence is still running on the link it started on.
                    PowerModeLinkState liveLink = LivePowerModeLink();
                    PowerModeTarget resumeBound = new(liveLink.Address, liveLink.Link);
                    PendingPowerModeRequest? pending = pendingPowerMode.Snapshot();
                    // A queued power-mode switch is used only if it belongs to this device's
                    // address; otherwise the stored setting decides the mode.
                    bool pendingForThisDevice = pending is { } queuedSwitch && PowerModeResumeRules.PendingBelongsTo(queuedSwitch.Address, liveLink.Address);
                    PowerMode effectiveMode = DetermineEffectiveMode((PowerMode)(pendingForThisDevice ? (int)pending!.Value.Mode : vars.settings.PowerDeliveryMode));
                    PowerMode? resumeAppliedMode = PowerModeResumeRules.ResumeAppliedMode(lastAppliedPowerMode, effectiveMode, connection.IsLaptopService);
                    // When per-device half power is enabled, the effective mode is used directly.
                    // Otherwise the handoff rules choose between the pending mode, the last
                    // applied mode and the effective mode.
                    PowerMode targetMode = Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings)
                        ? effectiveMode
                        : PowerModeHandoffRules.ResumeTarget(pendingForThisDevice, resumeAppliedMode, effectiveMode);
                    bool isLaptopService = connection.IsLaptopService;
                    PowerMode? confirmedSent = null;

                    // Check if transitioning from PDMO1 (buffered discharge) to PDMO2 (charging)
                    if (wasPausedWithPDMO1 && isPdSupplyAvailable)
                    {
                        // Leaving buffered discharge clears the PDMO1 flag and records PDMO state
                        // 2 before anything is sent. Both branches then use the same two-step
                        // flow.
                        LoggingHelper.Log("Transitioning from buffered discharge (PDMO1) to charging using unified PD two-step flow", "StartChargeAction");
                        wasPausedWithPDMO1 = false;
                        currentPdmoState = 2;
                    }
                    else
                    {
                        LoggingHelper.Log("Starting charging using unified PD two-step flow", "StartChargeAction");
                    }

                    if (pendingForThisDevice)
                    {
                        // The pending-resume run decides whether the rest of the sequence
                        // continues, and it reports which mode was actually confirmed as sent.
                        PendingResumeOutcome outcome = await RunPendingResumeAsync(connection, resumeBound, targetMode, isLaptopService, ownership, cancellationToken);
                        if (!outcome.Proceed) return;
                        confirmedSent = outcome.Confirmed;
                    }
                    else if (PowerModeResumeRules.PathFor(targetMode, isPdSupplyAvailable, isLaptopService) == PowerModeResumeRules.ResumePath.Basic)
                    {
                        // Basic path: PDMO1 is sent only when the link is a laptop service or
                        // power delivery is available. HALF0 is sent only if half power is active,
                        // and the passthrough resume comes last.
                        if (connection.IsLaptopService || vars.settings.HasPowerDeliveryCapability || isPdSupplyAvailable)
                        {
                            if (!await SendOwnedAsync(connection, "AT+PDMO1", cancellationToken, ownership)) return;
                        }
                        if (halfPowerModeActive)
                        {
                            if (!await SendOwnedAsync(ble, "AT+HALF0", cancellationToken, ownership)) return;
                            halfPowerModeActive = false;
                        }
                        if (cancellationToken.IsCancellationRequested || !ble.IsConnected) return;
                        if (!await SendOwnedPassthroughResumeAsync(connection, cancellationToken, ownership)) return;
                        confirmedSent = PowerMode.Basic;
                    }
                    else
                    {
                        // Check if we should send HALF1 - either it's the dedicated HalfPD mode or user has half power enabled
                        bool shouldSendHalf1 = targetMode == PowerMode.HalfPD || Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings);

                        // The order is HALF1, then passthrough resume, then PDMO2, with the
                        // cancellation and connection checked between each step.
                        // halfPowerModeActive is set only after HALF1 has been sent.
                        if (shouldSendHalf1)
                        {
                            LoggingHelper.Log("Half power mode only enabled - sending AT+HALF1 before PIO21 and PDMO2", "StartChargeAction");
                            if (cancellationToken.IsCancellationRequested || !ble.IsConnected) return;
                            if (!await SendOwnedAsync(ble, "AT+HALF1", cancellationToken, ownership)) return;
                            halfPowerModeActive = true;
                            if (cancellationToken.IsCancellationRequested || !ble.IsConnected) return;
                            if (!await SendOwnedPassthroughResumeAsync(connection, cancellationToken, ownership)) return;
                            if (cancellationToken.IsCancellationRequested || !ble.IsConnected) return;
                            if (!await SendOwnedAsync(ble, "AT+PDMO2", cancellationToken, ownership)) return;
                            currentPdmoState = 2;
                            confirmedSent = PowerMode.HalfPD;
                            LoggingHelper.Log("Half power mode only - charging started with HALF1 active (no HALF0 will be sent)", "StartChargeAction");
                        }
                        else if (DesktopChargingPolicy.CanStartFullPower(connection.IsLaptopService, FirmwareVersionThisConnection, shouldSendHalf1))
                        {
                            if (!await StartDirectFullPower(connection, cancellationToken, ownership, resumeBound)) return;
                        }
                        else
                        {
                            if (cancellationToken.IsCancellationRequested || !ble.IsConnected) return;
                            if (!await SendOwnedPassthroughResumeAsync(connection, cancellationToken, ownership)) return;
                            if (cancellationToken.IsCancellationRequested || !ble.IsConnected) return;
                            // Waits for any PDMO2 flow already running. Each iteration lasts 50
                            // ms, so the wait is bounded by DirectFullPdTimeoutSeconds steps of 50
                            // ms each.
                            for (int i = 0; pdmo2FlowInProgress && i < DirectFullPdTimeoutSeconds; i++)
                            {
                                await Task.Delay(50, cancellationToken);
                            }
                            await ExecutePdmo2TwoStepFlow(ownership, cancellationToken);
                        }
                    }

                    if (cancellationToken.IsCancellationRequested || !ble.IsConnected) return;
                    // The applied mode is recorded only for a pending resume, and only when the
                    // rules allow it for the captured link, current ownership and pause flag. The
                    // queued request is cleared only if the confirmed mode honoured it.
                    if (pendingForThisDevice
                        && PowerModeResumeRules.MayRecordResumeApplied(
                            confirmedSent,
                            resumeBound,
                            LivePowerModeLink(),
                            AutomaticMayWrite(ownership),
                            vars.chargingIntentionallyPaused))
                    {
                        lastAppliedPowerMode = confirmedSent;
                        if (PowerModeResumeRules.PendingHonored(confirmedSent, targetMode, (int)pending!.Value.Mode))
                        {
                            pendingPowerMode.TryClear(pending.Value);
                        }
                    }
                    // The two settings commands and the failsafe are armed only after the
                    // power-mode sequence has fully succeeded.
                    if (!await SendOwnedAsync(ble, "AT+BEFC1", cancellationToken, ownership)) return;
                    if (!await SendOwnedAsync(ble, "AT+AFTC1", cancellationToken, ownership)) return;
                    await ArmChargingFailsafe(connection, cancellationToken, ownership);
                }
                catch (TaskCanceledException)
                {
                }
            }
            else
            {
                // Mark as manually paused so charging event monitor doesn't restart charging
                vars.chargingIntentionallyPaused = true;
                // The pause flag is set first so the charging monitor does not restart charging.
                // History marks the stop as low-power when buffered discharge is chosen.
                RecordChargeDecision(ChargeEventKind.ChargingStopped, ShouldUseBufferedDischarge(currentDesiredChargingState));
                // Example: a level of 80 with a target of 80 gives "target_reached" and also
                // tracks the target as reached; a level of 70 gives "user_paused".
                string pauseReason = batteryEngine.chargeLevel >= vars.targetChargeLevel ? "target_reached" : "user_paused";
                AnalyticsService.Instance.TrackChargingStopped((int)batteryEngine.chargeLevel, pauseReason);
                if (batteryEngine.chargeLevel >= vars.targetChargeLevel)
                {
                    AnalyticsService.Instance.TrackTargetReached((int)vars.targetChargeLevel, 0);
                }
                
                try
                {
                    // Allow computer to sleep when charging stops
                    SleepPreventer.AllowSleep();

                    if (ble == null)
                    {
                        return;
                    }
                    // DETERMINE PAUSE MODE
                    if (ShouldUseBufferedDischarge(currentDesiredChargingState))
                    {
                        // Whether the failsafe can retire and whether output is already off are
                        // read together under stateLock, so both come from one consistent
                        // snapshot.
                        bool powerOnline = batteryEngine.PowerLineStatus == PowerLineStatus.Online;
                        bool canRetireFailsafe;
                        bool outputAlreadyOff;
                        lock (stateLock)
                        {
                            canRetireFailsafe = chargingFailsafe.CanRetire(outputOn.GetValueOrDefault(), powerOnline, DateTimeOffset.UtcNow);
                            outputAlreadyOff = outputOn == false;
                        }
                        bool restoreBufferedHold = restoreBufferedOutput && stoppedOutputForLimit;
                        // Output that is already off needs no command, unless a buffered hold is
                        // waiting to be restored.
                        if (outputAlreadyOff && !restoreBufferedHold)
                        {
                            return;
                        }
                        // PWMT0 is sent only when the failsafe is allowed to retire, and a failed
                        // send ends the pause here.
                        if (canRetireFailsafe && !await SendOwnedAsync(connection, "AT+PWMT0", cancellationToken, ownership)) return;
                        // Already in PDMO1 with nothing to restore: nothing more is sent after the
                        // optional PWMT0.
                        if (wasPausedWithPDMO1 && !restoreBufferedHold)
                        {
                            return;
                        }
                        LoggingHelper.Log("Using buffered discharge mode (PDMO1) for low power idle", "StartChargeAction");

                        if (restoreBufferedHold)
                        {
                            // The restore flag is cleared before the attempt, so each request to
                            // restore is tried at most once.
                            restoreBufferedOutput = false;
                            if (!await RestoreBufferedHoldAsync(connection, ownership, cancellationToken)) return;
                        }
                        else if (!await SendOwnedAsync(connection, "AT+PDMO1", cancellationToken, ownership)) return;
                        if (cancellationToken.IsCancellationRequested || !connection.IsConnected) return;
                        // The buffered-mode flags are set only after the send succeeded and the
                        // link is still connected.
                        wasPausedWithPDMO1 = true;
                        currentPdmoState = 1;

                        // The checker watches lastWatts against the PDMO1 threshold and keeps its
                        // token source in pdmo1CheckerCts through the ref.
                        StartPowerChecker(
                            ref pdmo1CheckerCts,
                            () => lastWatts < ThresholdPDMO1,
                            DefaultCheckerTimeoutSeconds,
                            "StartChargeAction",
                            ownership);
                    }
                    else
                    {
                        // STANDARD PAUSE MODE (PIO20) - battery powers the system directly
                        if (!wasPausedWithPDMO1 && BatteryEngine.CurrentPowerState == PowerState.Discharging && outputOn != true)
                        {
                            // Skipped when not coming from PDMO1, already discharging and output
                            // not known to be on, since the device is already paused.
                            return;
                        }
                        LoggingHelper.Log("Using standard stop mode (PIO20 only)", "StartChargeAction");
                        var (pauseSent, verificationTicket) = await SendOwnedPassthroughPauseAsync(
                            connection, cancellationToken, ownership);
                        if (!pauseSent || cancellationToken.IsCancellationRequested || !connection.IsConnected) return;
                        // The ticket returned by the pause send ties the trickle verification to
                        // that exact pause.
                        ScheduleTrickleVerification(verificationTicket, ownership);
                        wasPausedWithPDMO1 = false; // Clear buffered mode flag
                        
                        StartPowerChecker(
                            ref pio20CheckerCts,
                            () => lastWatts < ThresholdPIO20,
                            DefaultCheckerTimeoutSeconds,
                            "StartChargeAction",
                            ownership);
                    }

                    // Cancel any ongoing ramp-up operations
                    CancelAndCleanupRampUpOperations();
                    return;
                }
                catch (TaskCanceledException)
                {
                    return;
                }
                finally
                {
                    // This finally runs on every exit from the pause path, including early returns
                    // and cancellation. It disposes the strategy token source and refreshes the
                    // status text.
                    DisposeCancellationTokenSource(ref takeChargeActionStrategyCancellationTokenSource);
                    RefreshChargingStatus();
                }
            }
        }

        /// <summary>
        /// The health probe is asked to refresh before the sample is stored, and the sample carries
        /// its latest reading. Failures are only logged, so sampling cannot break the caller.
        /// </summary>
        private void RecordPowerSample(double volts, double amps)
        {
            try
            {
                var now = DateTimeOffset.UtcNow;
                BatteryHealthProbe.Shared.RequestRefresh(now);
                ChargeEventStore.Shared.AddPowerSample(
                    now, volts, amps, BatteryHealthProbe.Shared.Latest);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Charge history: could not sample power: {ex.Message}", nameof(RecordPowerSample));
            }
        }

        private void RecordChargeDecision(ChargeEventKind kind, bool lowPower = false)
        {
            try
            {
                // The known percent is preferred, with chargeLevel as the fallback. Both values
                // are capped at 100 when stored; for example, 105 is recorded as 100.
                uint battery = batteryEngine.TryGetCurrentPercent(out uint knownBattery) ? knownBattery : batteryEngine.chargeLevel;
                ChargeEventStore.Shared.Record(new ChargeEvent(
                    DateTimeOffset.UtcNow,
                    kind,
                    (int)Math.Min(battery, 100),
                    (int)Math.Min(vars.targetChargeLevel, 100),
                    lowPower));
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Charge history: could not record {kind}: {ex.Message}", nameof(RecordChargeDecision));
            }
        }
        /// <summary>
        /// The address and connection generation are captured now, so each restore command is tied
        /// to the link the pause began on. The policy picks the command or commands from the
        /// laptop-service flag and calls the delegate for each.
        /// </summary>
        private async Task<bool> RestoreBufferedHoldAsync(BluetoothEngine connection, long ownership, CancellationToken token)
        {
            var address = connection.currentDeviceAddress;
            var generation = connection.ConnectionGeneration;
            return await DesktopChargingPolicy.RestoreBufferedHoldAsync(
                connection.IsLaptopService,
                mode => RestoreBufferedLaptopHoldAsync(connection, mode, ownership, token, address, generation));
        }
        private async Task<bool> RestoreBufferedLaptopHoldAsync(BluetoothEngine connection, string command, long ownership,
                                                                CancellationToken token, ulong address, long generation)
        {
            // Sent on the owned path the pause itself uses, and only while the captured link is live.
            return PowerModeHandoffRules.MayRestoreBufferedHold(new PowerModeTarget(address, generation), LivePowerModeLink(), AutomaticMayWrite(ownership))
                && await SendOwnedAsync(connection, command, token, ownership);
        }
        /// <summary>
        /// Works out the status kind under stateLock, formats the text, and hands it to the scanner
        /// handler only if the link is unchanged and the text differs from the last one. When
        /// charging is not wanted, the retained power sample is dropped so no stale watts are
        /// shown. An active fleet stop replaces whatever message was built.
        /// </summary>
        private void RefreshChargingStatus()
        {
            PowerModeLinkState boundLink = LivePowerModeLink();
            if (ControlEngineDisposed || !boundLink.Connected)
            {
                return;
            }
            uint targetPercent = vars.targetChargeLevel;
            DesktopChargingStatus state;
            double? materialWatts;
            bool? charging = ObserveBatteryCharging();
            bool knownBatteryPercent = batteryEngine.TryGetCurrentPercent(out _);
            lock (stateLock)
            {
                bool chargeWanted = lastDesiredChargingState == PowerState.Charging;
                if (!chargeWanted)
                {
                    chargingStatusPowerSample = null;
                }
                ChargingStatusPowerSample? retainedMaterial = chargingStatusPowerSample;
                // Material watts are null when no sample is retained, and that is what separates
                // PoweringComputer from the other states.
                materialWatts = retainedMaterial?.GetMaterialWatts(
                    boundLink, DateTime.UtcNow, ble.HeartbeatIntervalSeconds);
                state = DesktopChargingPolicy.Status(
                    chargeWanted, HasAppliedBufferedHold(boundLink.Link), charging, materialWatts.HasValue, knownBatteryPercent);
            }
            string resumeDetail = DesktopChargingPolicy.ResumeDetail((int)targetPercent, vars.settings.AllowedChargeDrop);
            string status = state switch
            {
                DesktopChargingStatus.BatteryUnavailable =>
                    "Battery unavailable\nWaiting for a valid battery reading",
                DesktopChargingStatus.BufferedDischarge =>
                    BufferedDischargeStatus(targetPercent),
                DesktopChargingStatus.Paused => $"Charging paused\n{resumeDetail}",
                DesktopChargingStatus.Waiting => $"Waiting for charging\nTarget {targetPercent}%",
                DesktopChargingStatus.PoweringComputer =>
                    $"Powering Computer\n{Math.Round(materialWatts.GetValueOrDefault())} W from Sysanix · Target {targetPercent}%",
                _ => ChargingStatusPresentation.ChargingMessage(
                    targetPercent,
                    vars.chargingSchedulerActive,
                    schedulerEngine?.SecondsToChargeToLevel(targetPercent) ?? 0,
                    DateTime.UtcNow),
            };
            if (FleetStopActive)
            {
                status = ChargingStatusPresentation.FleetStopMessage(
                    charging, FleetStopOutputPaused(boundLink.Link));
            }
            lock (stateLock)
            {
                // Checked again under the lock: a link that changed while the text was built, or
                // an identical message, means nothing is pushed. This avoids stale and duplicate
                // UI updates.
                if (boundLink != LivePowerModeLink() || status == lastChargingStatus)
                {
                    return;
                }
                lastChargingStatus = status;
            }

            // The handler is called outside the lock, so UI work does not run while stateLock is
            // held.
            _deviceScannerStatusHandler.SetChargingStatusMessage(status);
        }

        private string BufferedDischargeStatus(uint target)
        {
            uint? current = batteryEngine.TryGetCurrentPercent(out uint knownBatteryPercent)
                ? knownBatteryPercent : null;
            var scheduleTarget = schedulerEngine?.ResolveChargeTarget(current);
            // A level hold is shown only when the scheduler flags one and its target equals the
            // displayed target. An unknown percent is passed to the scheduler as null.
            bool levelHold = scheduleTarget is { } resolved && resolved.Item3
                && resolved.Item1 == target;
            return ChargingStatusPresentation.BufferedDischargeMessage(target, current, levelHold);
        }

        /// <summary>
        /// Loads the stored per-device heartbeat interval only when there is a device address and a
        /// settings manager. A load failure is logged and the current interval stays in effect.
        /// </summary>
        private void ApplyStoredHeartbeatInterval()
        {
            ulong address = ble?.currentDeviceAddress ?? 0;
            if (address == 0 || settingsManager == null) return;
            try
            {
                ble!.SetHeartbeatIntervalSeconds(settingsManager.LoadSettingsReadOnly(address).BleHeartbeatSeconds);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Heartbeat interval could not be loaded, keeping default: " + ex.Message, "ControlEngine");
            }
        }

        private bool ActiveReconnectTargetWasForgotten()
        {
            MyScanResult? active = ActiveDevice;
            // Returns true only when there is an active device and the settings manager exists and
            // returns false; a missing manager gives false.
            return active != null && App.JsonSettingsManager?.CanUseKnownDevicePreference(active.deviceAddress) == false;
        }

        private async Task QueryFleetDeviceInfo(
            BluetoothEngine connection,
            ulong address,
            long generation,
            bool refreshRevision)
        {
            // A query still applies only while this connection is the engine's current one, is
            // connected, and has the same address and generation. The check is also passed to
            // SendString.
            bool IsFleetQueryCurrent() =>
                ble == connection
                && connection.IsConnected
                && connection.currentDeviceAddress == address
                && connection.ConnectionGeneration == generation;

            try
            {
                if (refreshRevision && IsFleetQueryCurrent())
                {
                    // The revision is asked for only when requested. CancellationToken.None is
                    // used, so only the currency check can stop these queries.
                    await connection.SendString(
                        "AT+HWVR?",
                        CancellationToken.None,
                        "fleetDeviceInfo",
                        IsFleetQueryCurrent,
                        null);
                }

                string[] queries = { "AT+MAXV?", "AT+SERI?" };
                foreach (string query in queries)
                {
                    // Each query is gated again, so a link change partway through stops the
                    // remaining queries.
                    if (!IsFleetQueryCurrent()) return;
                    await connection.SendString(
                        query,
                        CancellationToken.None,
                        "fleetDeviceInfo",
                        IsFleetQueryCurrent,
                        null);
                }
            }
            catch (Exception ex)
            {
                // A failure to queue a query is logged, and the remaining queries are skipped.
                LoggingHelper.Log($"Fleet device information query could not be queued: {ex.Message}");
            }
        }
    }
}
