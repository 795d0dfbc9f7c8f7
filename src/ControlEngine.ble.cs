/*
 * Handles the outcome of a silent BLE reconnect and, when it fails while charging is still wanted,
 * keeps retrying in the background with growing delays. HandleSilentReconnectResult resumes the
 * session on success. It asks the owner to destroy the engine when the target device was forgotten
 * or charging is no longer wanted, and otherwise starts StartContinuousReconnectionAttempts on the
 * thread pool. On success the loop calls back into HandleSilentReconnectResult, so both share one
 * resume path. The disposed flag and the shared cancellation token stop both.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenbeTro.Helpers;

namespace ZenbeTro
{
    public partial class ControlEngine : IDisposable
    {
        private async Task HandleSilentReconnectResult(SilentReconnectResult result)
        {
            // Any non-success result for a forgotten target ends here with no retry. Destroy is
            // requested only when the engine is live and the link is down.
            if (result != SilentReconnectResult.Reconnected &&
                ActiveReconnectTargetWasForgotten())
            {
                if (!ControlEngineDisposed && ble?.IsConnected != true)
                {
                    // The delegate is copied to a local so it cannot become null between the check
                    // and the call.
                    var destroy = RequestDestroy;
                    if (destroy != null)
                    {
                        await destroy();
                    }
                }
                return;
            }
            if (result == SilentReconnectResult.Reconnected)
            {
                var connection = ble;
                if (connection?.IsConnected != true || ControlEngineDisposed) return;

                // Address and generation are captured before the awaits below, so
                // QueryFleetDeviceInfo gets the values of this link even if the link changes while
                // those sends run.
                var address = connection.currentDeviceAddress;
                var generation = connection.ConnectionGeneration;
                connection.SetWatchdogTimer(true);
                RefreshChargingStatus();
                // The stored address is cleared before AT+PWMT0 is sent, so a later reconnect to
                // the same device does not send it again.
                if (programmedSleepPlanAddress == connection.currentDeviceAddress)
                {
                    programmedSleepPlanAddress = null;
                    await connection.SendString("AT+PWMT0");
                }

                // Request firmware version
                await connection.SendString("AT+FWVR?");

                await TakeChargeAction("ControlEngine.HandleSilentReconnectResult");
                await QueryFleetDeviceInfo(
                    connection,
                    address,
                    generation,
                    false);
            }
            else if (result == SilentReconnectResult.Failed)
            {
                // Any state other than Discharging counts as charging still wanted. That includes
                // null, when no battery percent is confirmed yet.
                var chargeStatus = ChargeWanted();
                if (chargeStatus != PowerState.Discharging && ActiveDevice != null && !vars.intendedDisconnect)
                {
                    // Charging still needed and not intentionally disconnected - enter continuous retry mode
                    // Will keep retrying until target is reached or user intentionally disconnects
                    LoggingHelper.Log("Silent reconnect failed but charging still needed - will continue retrying indefinitely");
                    // Started on the thread pool and not awaited, so this method returns at once.
                    // The loop's own checks and the shared token end it.
                    Task.Run(async () => await StartContinuousReconnectionAttempts());
                }
                else
                {
                    // Charging not needed or intentional disconnect
                    LoggingHelper.Log($"Silent reconnect failed and charging not needed (state: {chargeStatus}) - destroying ControlEngine");
                    // Unlike the forgotten-target path above, the returned task is not awaited
                    // here.
                    RequestDestroy?.Invoke();
                }
            }
        }

        /// <summary>
        /// Continuously attempts silent reconnection with exponential backoff
        /// Continues indefinitely while charging is still needed
        /// Will only stop when target level is reached, user intentionally disconnects, or BLE connection succeeds
        /// </summary>
        private async Task StartContinuousReconnectionAttempts()
        {
            LoggingHelper.Log("Starting continuous reconnection attempts - will retry indefinitely while charging is needed");
            
            // Counting starts at 1 so the first retry waits exactly baseDelayMs.
            int attemptCount = 1;
            int baseDelayMs = 2000; // Start with 2 seconds
            int maxDelayMs = 30000; // Cap at 30 seconds
            
            // The loop ends when the engine is disposed or ActiveDevice is cleared, which Dispose
            // does. Each pass rechecks whether charging is still wanted.
            while (!ControlEngineDisposed && ActiveDevice != null)
            {
                // Check if charging is still needed - if not, stop trying
                var chargeStatus = ChargeWanted();
                // A null state from ChargeWanted keeps retrying; only Discharging or an intended
                // disconnect stops the loop and requests destroy.
                if (chargeStatus == PowerState.Discharging || vars.intendedDisconnect)
                {
                    LoggingHelper.Log($"Stopping continuous reconnection - charging no longer needed (state: {chargeStatus}, intendedDisconnect: {vars.intendedDisconnect})");
                    RequestDestroy?.Invoke();
                    return;
                }

                try
                {
                    // Check disposal state before each attempt
                    if (ControlEngineDisposed || ble == null)
                    {
                        LoggingHelper.Log("Continuous reconnection cancelled - engine disposed or BLE is null");
                        return;
                    }

                    LoggingHelper.Log($"Continuous reconnection attempt {attemptCount} for {ActiveDevice.deviceAddress}");
                    
                    // The shared token is passed, so cancelling it in Dispose can end an attempt
                    // in progress.
                    var result = await ble.SilentReconnect(
                        ActiveDevice.deviceAddress,
                        true,
                        3,
                        "ContinuousReconnection",
                        defaultCancellationTokenSource.Token);
                    // A forgotten target hands off to HandleSilentReconnectResult, which takes the
                    // destroy path, instead of retrying.
                    if (result != SilentReconnectResult.Reconnected &&
                        ActiveReconnectTargetWasForgotten())
                    {
                        await HandleSilentReconnectResult(result);
                        return;
                    }

                    if (result == SilentReconnectResult.Reconnected)
                    {
                        LoggingHelper.Log($"Continuous reconnection succeeded after {attemptCount} attempts");
                        
                        // Guard against disposal during reconnection
                        if (!ControlEngineDisposed)
                        {
                            // Success reuses the same resume path as a direct reconnect.
                            await HandleSilentReconnectResult(result);
                        }
                        return; // Success - exit the loop
                    }
                    else
                    {
                        // Calculate delay with exponential backoff capped at maxDelayMs
                        int delayMs = Math.Min(baseDelayMs * (int)Math.Pow(2, Math.Min(attemptCount - 1, 4)), maxDelayMs);
                        
                        // From the formula above: attempt 1 waits 2000 ms, attempt 2 waits 4000,
                        // attempt 3 waits 8000 and attempt 4 waits 16000. From attempt 5 on, the
                        // exponent stays at 4, so 32000 is capped to 30000.
                        LoggingHelper.Log($"Continuous reconnection attempt {attemptCount} failed, waiting {delayMs}ms before retry");
                        
                        // Cancelling the token here throws OperationCanceledException, which the
                        // catch below turns into a return.
                        await Task.Delay(delayMs, defaultCancellationTokenSource?.Token ?? CancellationToken.None);
                        attemptCount++;
                    }
                }
                catch (OperationCanceledException)
                {
                    LoggingHelper.Log("Continuous reconnection cancelled");
                    return;
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log($"Continuous reconnection attempt {attemptCount} failed with exception: {ex.Message}");
                    
                    // Wait a bit longer on exceptions before retrying
                    int delayMs = Math.Min(baseDelayMs * 2, maxDelayMs);
                    // An exception other than cancellation waits a fixed 4000 ms (2000 * 2, under
                    // the 30000 cap), whatever the attempt count.
                    try
                    {
                        await Task.Delay(delayMs, defaultCancellationTokenSource.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        LoggingHelper.Log("Continuous reconnection cancelled during exception backoff");
                        return;
                    }
                    
                    attemptCount++;
                }
            }
            
            // Reached only when the loop condition fails, not on the early returns above.
            LoggingHelper.Log("Continuous reconnection stopped - ControlEngine disposed or ActiveDevice is null");
        }
    }
}
