using System;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Serilog.Context;
using ZenbeTro.Helpers;
using ZenbeTro.Settings;
using ZenbeTro.Services;
using ZenbeTro.Engines;

namespace ZenbeTro
{
    // Core engine for managing power profiles, BLE interactions, and device state
    // This is the central class that orchestrates all power management operations
    public partial class ControlEngine : IDisposable
    {
        #region PDMO2 two-step flow, silent reconnect and ramp-up events

        private async Task ExecutePdmo2TwoStepFlow(long ownership, System.Threading.CancellationToken cancellationToken,
            bool allowDuringPause = false, Action<PowerMode> reportOutcome = null,
            System.Nullable<PowerMode> pendingTarget = null, PowerModeTarget? bound = null)
        {
            if (ControlEngineDisposed || ble == null)
            {
                LoggingHelper.Log("ExecutePdmo2TwoStepFlow - Aborting: engine disposed or BLE is null", nameof(ExecutePdmo2TwoStepFlow));
                return;
            }

            // A second caller arriving while the flow runs returns without reporting an outcome.
            if (pdmo2FlowInProgress)
            {
                LoggingHelper.Log("PDMO2 two-step flow already running; skipping duplicate", nameof(ExecutePdmo2TwoStepFlow));
                return;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                LoggingHelper.Log("PDMO2 flow cancelled before start", nameof(ExecutePdmo2TwoStepFlow));
                return;
            }

            // Firmware gate: when the policy allows a direct Full-mode start, that path owns the whole flow.
            // Otherwise an explicit HalfPD pending target (or the system half-power mode) is enforced
            // via PDMO2 + HALF0/HALF1 below.
            {
                // rampStaysHalf is passed into the firmware policy, so a half-power intent or
                // setting can keep the flow off the direct full-power path.
                var rampStaysHalf = PowerModeResumeRules.RampStaysHalf(pendingTarget, lastAppliedPowerMode)
                    || Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings);
                if (DesktopChargingPolicy.CanStartFullPower(ble.IsLaptopService, FirmwareVersionThisConnection, rampStaysHalf))
                {
                    // Direct +OIS+AD start completes the flow (wait/confirm, half-power backup).
                    await StartDirectFullPower(ble, cancellationToken, ownership, bound);
                    return;
                }
            }

            // The flag is set only after the early-return gates and the direct full-power branch,
            // so that branch is never covered by the duplicate check above. The finally block
            // clears it on every exit path from here on.
            pdmo2FlowInProgress = true;

            try
            {
                if (ble?.IsConnected == true && !ControlEngineDisposed)
                {
                    try
                    {
                        // Step 1: Request fresh power reading before any checks
                        LoggingHelper.Log("Requesting fresh power reading before power ramp-up decision", nameof(ExecutePdmo2TwoStepFlow));
                        // This refreshes lastWatts before the decision in Step 2. A failed send is
                        // only logged, and the flow continues on the previous reading.
                        await ble.SendString("AT+STAT?", cancellationToken);
                        await Task.Delay(500, cancellationToken); // Allow STAT response and auto heartbeat to process
                    }
                    catch (Exception ex)
                    {
                        LoggingHelper.Log($"Failed to request fresh power reading: {ex.Message}", nameof(ExecutePdmo2TwoStepFlow));
                    }
                }

                if (ControlEngineDisposed || ble == null)
                {
                    LoggingHelper.Log("ExecutePdmo2TwoStepFlow - Aborting after fresh power reading: engine disposed or BLE is null", nameof(ExecutePdmo2TwoStepFlow));
                    return;
                }

                // Step 2: Check if already in full power mode (unless half-power mode is active)
                // BUT force ramp-up if power is too low (<10W) and user is actively charging
                // Use the controller's stored PDMO state, not the modifiable global pdmo variable
                if (!halfPowerModeActive && lastWatts >= 30 && currentPdmoState == 2)
                {
                    // Check if power is insufficient and user is actively charging (full speed charging)
                    if (lastWatts < ThresholdPDMO1 && !vars.chargingIntentionallyPaused)
                    {
                        // Do not abandon the half PD , proceed with rampup
                    }
                    else
                    {
                        LoggingHelper.Log($"Already in full power mode with {lastWatts:F1}W - skipping ramp-up procedure entirely", nameof(ExecutePdmo2TwoStepFlow));
                        reportOutcome?.Invoke(PowerMode.FullPD);
                        // Still start power checker to monitor for any future desktop dongle changes
                        StartPdPowerChecker(() => lastWatts > ThresholdPDMO2, nameof(ExecutePdmo2TwoStepFlow), ownership, bound);
                        return;
                    }
                }
                // Force ramp-up if power is insufficient during active charging
                if (lastWatts < ThresholdPDMO1 && !vars.chargingIntentionallyPaused)
                {
                    LoggingHelper.Log($"Power too low ({lastWatts:F1}W < 10W) during active charging - forcing ramp-up procedure", nameof(ExecutePdmo2TwoStepFlow));
                    // Continue with ramp-up procedure - do not skip
                }

                if (!ble.IsConnected)
                {
                    LoggingHelper.Log("BLE disconnected before starting PDMO2 two-step flow - triggering immediate silent reconnect", nameof(ExecutePdmo2TwoStepFlow));
                    // The reconnect is fire-and-forget. The finally block clears the flow flag, so
                    // the reconnect can start the flow again.
                    _ = Task.Run(() => SilentReconnect());
                    return;
                }

                // Step 3: Send PDMO2 (rate-limited)
                var useToken = cancellationToken.IsCancellationRequested ? defaultCancellationTokenSource.Token : cancellationToken;
                var pdmoStarted = await SendPdmo2WithRateLimit(useToken, allowDuringPause, ownership, bound);
                // A refused or rate-limited PDMO2 ends the flow with no outcome reported and no
                // power checker started.
                if (!pdmoStarted)
                {
                    return;
                }

                // Record the PDMO2 state on the controller.
                currentPdmoState = 2;

                // User-intent wins over the global toggle: if the resolved pending target is HalfPD,
                // send AT+HALF1 and STOP (no HALF0 full-power promotion and no ramp-up).
                // On a no-target automatic global enforce pendingTarget is null and this falls through to
                // the global HalfPowerModeOnly setting and Full-mode ramp-up path unchanged.
                bool halfPowerOnly = Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings) || PowerModeResumeRules.RampStaysHalf(pendingTarget, lastAppliedPowerMode);
                // This is the same condition that was given to the firmware gate. When it is true,
                // HALF0 and the ramp-up are never sent.
                if (halfPowerOnly)
                {
                    // When HalfPowerModeOnly is enabled: Send AT+HALF1 to enable half power mode and skip ramp-up
                    LoggingHelper.Log((Engines.Passthrough.PerDeviceHalfPower.IsEnabled(vars.settings) ? "HalfPowerModeOnly setting enabled" : "User selected Half Power mode") + " - sending AT+HALF1 and skipping ramp-up (no HALF0)", nameof(ExecutePdmo2TwoStepFlow));
                    
                    // Brief delay after PDMO2
                    await Task.Delay(500, cancellationToken);

                    // Send HALF1 to enable half power mode
                    if (await SendPowerModeStepAsync(ble, "AT+HALF1", cancellationToken, ownership, bound))
                    {
                        // halfPowerModeActive and the power checker are set only when the HALF1
                        // step succeeds. On this path reportOutcome is never invoked.
                        halfPowerModeActive = true;
                        LoggingHelper.Log("AT+HALF1 sent - half power mode active (HALF0 will not be sent)", nameof(ExecutePdmo2TwoStepFlow));
                        
                        // Start monitoring to ensure half power mode is maintained
                        StartPdPowerChecker(() => lastWatts > ThresholdPDMO2, nameof(ExecutePdmo2TwoStepFlow), ownership, bound);
                    }
                    
                    return; // Skip ramp-up procedure entirely
                }

                // Check if power ramp-up is disabled in settings
                // (pendingTarget is necessarily null here — Full-mode intent reaching this point)
                var enablePowerRampUp = App.JsonSettingsManager?.Settings?.EnablePowerRampUp ?? true;
                if (!enablePowerRampUp)
                {
                    LoggingHelper.Log("Power ramp-up disabled in settings - sending AT+HALF0 directly for full PD mode", nameof(ExecutePdmo2TwoStepFlow));
                    await Task.Delay(1000, cancellationToken);
                    
                    if (await SendPowerModeStepAsync(ble, "AT+HALF0", cancellationToken, ownership, bound))
                    {
                        LoggingHelper.Log("AT+HALF0 sent - full PD mode enabled without ramp-up", nameof(ExecutePdmo2TwoStepFlow));
                        reportOutcome?.Invoke(PowerMode.FullPD);
                        
                        // Start monitoring to ensure full PD mode is maintained
                        StartPdPowerChecker(() => lastWatts > ThresholdPDMO2, nameof(ExecutePdmo2TwoStepFlow), ownership, bound);
                    }
                    
                    return; // Skip ramp-up procedure entirely
                }

                // Guard against re-entering ramp-up creation while one is already in progress
                // (e.g., flow restarted before the previous ramp-up's cancel side effects land).
                if (currentPowerRampUp?.IsRampUpInProgress == true)
                {
                    LoggingHelper.Log("PowerRampUp already in progress; skipping new ramp-up creation", nameof(ExecutePdmo2TwoStepFlow));
                    return;
                }

                // Commit gate: last moment before the full-power temp-up writes HALF1/HALF0/sleep-plan.
                if (!AutomaticMayWrite(ownership)) return;

                // Step 4: Create ramp-up service with full PD target and wattage monitoring
                currentPowerRampUp?.Dispose(); // dispose previous before replacing (cancels its loops)
                // The watt source is a lambda, so the ramp-up always reads the live lastWatts
                // rather than a copy taken now.
                currentPowerRampUp = new PowerRampUp(ble, () => lastWatts);
                
                // Subscribe to ramp-up events
                currentPowerRampUp.OnRampUpCompleted += HandlePowerRampUpCompleted;
                currentPowerRampUp.OnTemporaryModeChanged += HandleTemporaryModeChanged;

                // Flip half-power indicator to true since Step 5 is about to enable HALF1 on the
                // device — keeps widget (reads helpers.lastKnown.halfPower) in sync.
                FireHalfPowerModeEvent(true, vars.GeneralSettings.PowerRampDelaySeconds);

                // Configure from vars.GeneralSettings (with sensible defaults applied at load/file-read time)
                var delaySeconds = vars.GeneralSettings.PowerRampDelaySeconds;
                var exitWatts = vars.GeneralSettings.PowerRampEarlyExitWatts;
                // Keep the ramp-up task; it is awaited at Step 6.
                Task<bool>? rampUpTask = currentPowerRampUp.StartRampUpAsync(delaySeconds, exitWatts, cancellationToken);

                LoggingHelper.Log("Waiting 5 seconds after HALF1 to capture half power baseline measurement");

                // Step 5: Query HALF1 power after hardware has settled.
                // Wait 5s after HALF1 so the USB-PD PPS supply is up — earlier and you read 0W.
                await Task.Delay(5000, cancellationToken);

                double halfPowerBaseline = 0;
                bool halfPowerSuccess = false;
                var maxRetries = 3; // Maximum total attempts (1 initial + 2 retries)
                
                // Makes at most maxRetries attempts. Every attempt except the last re-sends PDMO2
                // and HALF1 and then waits 5 s, so the worst case is roughly 5 s plus two rounds
                // of (0.3 + 1 + 5) s on top of the send times.
                for (int retry = 1; retry <= maxRetries; retry++)
                {
                    // Request a fresh STAT reading and give it a moment to arrive
                    if (ble.IsConnected)
                    {
                        await ble.SendString("AT+STAT?", cancellationToken);
                        await Task.Delay(300, cancellationToken);
                    }
                    
                    // Get power reading
                    halfPowerBaseline = lastWatts;
                    LoggingHelper.Log($"Half power baseline attempt {retry}: {halfPowerBaseline:F1}W");
                    
                    // Check if power is acceptable
                    if (halfPowerBaseline >= ThresholdPDMO1)
                    {
                        halfPowerSuccess = true;
                        LoggingHelper.Log($"Half power baseline achieved: {halfPowerBaseline:F1}W >= 10W");
                        break;
                    }
                    
                    // Retry if power is too low and we have attempts left
                    if (retry < maxRetries)
                    {
                        LoggingHelper.Log($"Half power too low ({halfPowerBaseline:F1}W < 10W), retrying PDMO2 + HALF1 sequence (attempt {retry + 1}/{maxRetries})");
                        
                        // Cancel existing ramp-up if running
                        try { currentPowerRampUp?.Cancel(); } catch { }
                        
                        // Brief delay before retry
                        await Task.Delay(1000, cancellationToken);
                        
                        // Re-send PDMO2 + HALF1 sequence
                        if (!ble.IsConnected)
                        {
                            LoggingHelper.Log("BLE disconnected during half power retry - triggering immediate silent reconnect", nameof(ExecutePdmo2TwoStepFlow));
                            _ = Task.Run(() => SilentReconnect());
                            return;
                        }
                        
                        // Retry the same flow: rate-limited PDMO2
                        if (!await SendPdmo2WithRateLimit(cancellationToken, false, ownership, bound))
                        {
                            return;
                        }

                        // Step 5b: Re-send AT+HALF1 (await for consistency with initial HALF1 send)
                        if (!await SendPowerModeStepAsync(ble, "AT+HALF1", cancellationToken, ownership, bound))
                        {
                            return;
                        }

                        // Step 5c: Wait 5 seconds before re-checking power
                        LoggingHelper.Log("Re-sent PDMO2 + HALF1, waiting 5s for stabilization");
                        await Task.Delay(5000, cancellationToken);
                    }
                }
                
                // If still not successful after all retries, use minimum baseline
                if (!halfPowerSuccess)
                {
                    LoggingHelper.Log($"Failed to achieve 10W half power after {maxRetries} attempts, using minimum 10W baseline");
                    // Once the retries are exhausted, the baseline is raised to the threshold, so
                    // the target in Step 7 is never computed from a reading below ThresholdPDMO1.
                    halfPowerBaseline = ThresholdPDMO1; // Minimum threshold fallback
                }

                // Step 6: Wait for ramp-up to complete
                var rampSuccess = await rampUpTask!;
                // A failed or cancelled ramp-up is only logged. Steps 7 and 8 still run with the
                // baseline.
                if (!rampSuccess)
                {
                    LoggingHelper.Log("Power ramp-up failed or was cancelled", nameof(ExecutePdmo2TwoStepFlow));
                }

                // Step 7: Calculate target as baseline * 1.3 (max 90W for user comfort)
                double fullPdTarget = Math.Min(halfPowerBaseline * 1.3, 90);
                LoggingHelper.Log($"Half PD baseline: {halfPowerBaseline:F1}W, Full PD target: {fullPdTarget:F1}W (1.7x half power, max 90W)");

                // The earlier 5s HALF1 readback was taken once the PPS supply was up, and we already
                // retry up to 3 times to re-stabilize it — so no extra gate is needed here.
                // Step 8: Attempt Full PD with retries: send PDMO2 then change to HALF0
                if (cancellationToken.IsCancellationRequested)
                {
                    LoggingHelper.Log("PDMO2 flow cancelled before step 2", nameof(ExecutePdmo2TwoStepFlow));
                    return;
                }

                // A false result leads into the half-power fallback below, and a true result
                // records FullPD.
                var setToFullPd = await TryFullPowerWithRetries(fullPdTarget, halfPowerBaseline, ownership, cancellationToken, bound);

                

                if (!setToFullPd)
                {
                    LoggingHelper.Log("Full PD ramp-up failed after retries; falling back to HalfPD temporarily", nameof(ExecutePdmo2TwoStepFlow));
                    // If the link has dropped, the method returns without a fallback, a reported
                    // outcome or a power checker.
                    if (!ble.IsConnected)
                    {
                        LoggingHelper.Log("BLE disconnected before fallback to HalfPD", nameof(ExecutePdmo2TwoStepFlow));
                        return;
                    }

                    // Fallback: rate-limited PDMO2
                    var fallbackToken = cancellationToken.IsCancellationRequested ? defaultCancellationTokenSource.Token : cancellationToken;
                    if (!await SendPdmo2WithRateLimit(fallbackToken, false, ownership, bound))
                    {
                        return;
                    }

                    if (!ble.IsConnected)
                    {
                        LoggingHelper.Log("BLE disconnected before sending AT+HALF1 fallback", nameof(ExecutePdmo2TwoStepFlow));
                        return;
                    }

                    // Fallback: Send AT+HALF1 to enforce half power when Full PD cannot be maintained.
                    if (await SendPowerModeStepAsync(ble, "AT+HALF1", cancellationToken.IsCancellationRequested ? defaultCancellationTokenSource.Token : cancellationToken, ownership, bound))
                    {
                        halfPowerModeActive = true;
                        LoggingHelper.Log("User's Full Power preference preserved - temporary fallback to Half Power for this session only");
                        // Only the session state moves to HalfPD. reportOutcome is not invoked on
                        // this path, so callers get no outcome for the fallback.
                        lastAppliedPowerMode = PowerMode.HalfPD;

                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    LoggingHelper.Log($"Full PD achieved successfully with {lastWatts:F1}W (target was {fullPdTarget:F1}W)");
                    lastAppliedPowerMode = PowerMode.FullPD;
                    reportOutcome?.Invoke(PowerMode.FullPD);
                }
                
                // Start monitoring to ensure full PD/half power mode is maintained
                StartPdPowerChecker(() => lastWatts > ThresholdPDMO2, nameof(ExecutePdmo2TwoStepFlow), ownership, bound);
                
                // Clear the ramp-up task reference to avoid stale objects
                rampUpTask = null;
            }
            catch (OperationCanceledException)
            {
                // Only cancellation is swallowed here. Any other exception propagates to the
                // caller once the finally block has run.
                LoggingHelper.Log("PDMO2 flow cancelled during execution", nameof(ExecutePdmo2TwoStepFlow));
            }
            finally
            {
                // Always clear the flag, even on exception/cancellation, so the flow can be restarted
                pdmo2FlowInProgress = false;
            }
        }

        private async Task SilentReconnect()
        {
            await HandleSilentReconnectResult(await ble.SilentReconnect(
                ActiveDevice.deviceAddress,
                true,
                3,
                nameof(ExecutePdmo2TwoStepFlow),
                defaultCancellationTokenSource.Token));
        }

        private void HandlePowerRampUpCompleted(bool success)
        {
            LoggingHelper.Log($"Power ramp-up completed: {(success ? "succeeded" : "failed or cancelled")}", nameof(HandlePowerRampUpCompleted));
            FireHalfPowerModeEvent(false, 0);
        }

        private void HandleTemporaryModeChanged(string temporaryMode)
        {
            FireTemporaryPDModeEvent(temporaryMode);
        }

        #endregion
    }
}
