using System;
using System.Threading;
using System.Threading.Tasks;
using ZenbeTro.Helpers;

namespace ZenbeTro.Engines
{
    /// <summary>
    /// Monitors power consumption to detect if daily cap has been removed.
    /// Watches for power ramp from baseline to elevated levels.
    /// </summary>
    public class PowerRampWatcher : IDisposable
    {
        private readonly BluetoothEngine _bleEngine;
        private readonly Func<double> _getWatts;
        private readonly CancellationTokenSource _cancellationTokenSource;
        private bool _disposed = false;
        private bool _watcherActive = false;
        private double _baselinePower = 0;
        private double _rampThreshold = 0;
        private CancellationTokenSource? _half1TimeoutCts;
        private TaskCompletionSource<PowerRampResult>? _watcherCompletionSource;

        /// <summary>
        /// Minimum increase in watts above baseline to detect power ramp.
        /// </summary>
        private const double MinRampDetectionWatts = 3.0;

        /// <summary>
        /// Multiplier of baseline to detect power ramp (N times).
        /// </summary>
        private const double RampMultiplier = 1.5;

        /// <summary>
        /// Polling interval for power monitoring in milliseconds.
        /// </summary>
        private const int WatcherPollingIntervalMs = 100;

        /// <summary>
        /// Debounce delay to ensure power is stable before confirming ramp.
        /// </summary>
        private const int StabilizationDelayMs = 500;

        /// <summary>
        /// Event fired when power ramp is detected.
        /// </summary>
        public event PowerRampDetectedHandler OnPowerRampDetected;

        /// <summary>
        /// Event fired when HALF0 has been sent.
        /// </summary>
        public event Half0SentHandler OnHalf0Sent;

        /// <summary>
        /// Indicates whether the watcher is currently active.
        /// </summary>
        public bool IsWatcherActive => _watcherActive;

        public PowerRampWatcher(
            BluetoothEngine bleEngine,
            Func<double> getWatts)
        {
            _bleEngine = bleEngine ?? throw new ArgumentNullException(nameof(bleEngine));
            _getWatts = getWatts ?? throw new ArgumentNullException(nameof(getWatts));
            _cancellationTokenSource = new CancellationTokenSource();

            LoggingHelper.Log("PowerRampWatcher initialized", "PowerRampWatcher");
        }

        /// <summary>
        /// Starts background monitoring for power ramp.
        /// </summary>
        /// <param name="baselinePower">Baseline power to monitor for ramp from</param>
        /// <param name="half1TimeoutCts">CancellationTokenSource for the HALF1 timeout</param>
        /// <param name="externalToken">External cancellation token</param>
        /// <returns>Result if ramp detected and HALF0 sent</returns>
        public async Task<PowerRampResult> StartWatchingAsync(
            double baselinePower,
            CancellationTokenSource half1TimeoutCts,
            CancellationToken externalToken = default)
        {
            if (_disposed)
            {
                LoggingHelper.Log("PowerRampWatcher already disposed");
                return new PowerRampResult(false, baselinePower, "Watcher disposed");
            }

            // Only one watch may run at a time; a second caller gets an immediate failed result
            // rather than sharing the first one's completion source.
            if (_watcherActive)
            {
                LoggingHelper.Log("PowerRampWatcher already active");
                return new PowerRampResult(false, baselinePower, "Watcher already active");
            }

            // Baselines below 1 W are raised to 1 W so the threshold never collapses toward zero
            // and the percentage in the detection log never divides by zero.
            _baselinePower = Math.Max(baselinePower, 1.0);
            // The threshold is whichever is higher of 1.5x baseline or baseline plus 3 W, so small
            // baselines need an absolute rise. Example: 4 W gives max(6, 7) = 7 W; 10 W gives
            // max(15, 13) = 15 W.
            _rampThreshold = Math.Max(_baselinePower * RampMultiplier, _baselinePower + MinRampDetectionWatts);
            _half1TimeoutCts = half1TimeoutCts;
            _watcherActive = true;
            // A fresh completion source per run; the monitor loop, StopWatching and the catch
            // blocks all finish the run through this single source.
            _watcherCompletionSource = new TaskCompletionSource<PowerRampResult>();

            LoggingHelper.Log($"Starting power ramp watcher - Baseline: {_baselinePower:F1}W, Threshold: {_rampThreshold:F1}W", "PowerRampWatcher");

            // The loop stops on either the watcher's own token (Cancel, Dispose) or the caller's
            // token; the linked source is disposed once the awaited result arrives.
            var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(_cancellationTokenSource.Token, externalToken);
            try
            {
                var token = linkedCts.Token;

                // Start monitoring task
                _ = Task.Run(async () => await MonitorPowerRampAsync(token), token);

                // Wait for result
                return await _watcherCompletionSource.Task;
            }
            finally
            {
                linkedCts?.Dispose();
            }
        }

        private async Task MonitorPowerRampAsync(CancellationToken cancellationToken)
        {
            try
            {
                double highestPower = _baselinePower;
                DateTime lastLogTime = DateTime.MinValue;

                // The active flag is checked as well as the token so that StopWatching, which only
                // clears the flag, also ends the loop at its next poll.
                while (!cancellationToken.IsCancellationRequested && _watcherActive)
                {
                    double currentPower = _getWatts();

                    // Track highest power seen
                    if (currentPower > highestPower)
                    {
                        highestPower = currentPower;
                    }

                    // Log power progression every 2 seconds
                    TimeSpan logInterval = DateTime.Now - lastLogTime;
                    if (logInterval.TotalSeconds >= 2)
                    {
                        LoggingHelper.Log($"Power monitoring: Current={currentPower:F1}W, Highest={highestPower:F1}W, Threshold={_rampThreshold:F1}W");
                        lastLogTime = DateTime.Now;
                    }

                    // Check for power ramp
                    if (currentPower >= _rampThreshold)
                    {
                        LoggingHelper.Log($"Power ramp detected! Current: {currentPower:F1}W, Baseline: {_baselinePower:F1}W, Increase: {((currentPower / _baselinePower) - 1) * 100:F1}%", "PowerRampWatcher");

                        // Fire event
                        OnPowerRampDetected?.Invoke(_baselinePower, currentPower);

                        // Wait for stabilization before acting
                        await Task.Delay(StabilizationDelayMs, cancellationToken);

                        // Verify power is still elevated
                        double stabilizedPower = _getWatts();
                        if (stabilizedPower >= _rampThreshold)
                        {
                            LoggingHelper.Log($"Power ramp confirmed after stabilization: {stabilizedPower:F1}W", "PowerRampWatcher");

                            // Cancel HALF1 timeout first - daily cap is bypassed
                            if (_half1TimeoutCts != null && !_half1TimeoutCts.Token.IsCancellationRequested)
                            {
                                LoggingHelper.Log("Cancelling HALF1 timeout - power ramp detected", "PowerRampWatcher");
                                try
                                {
                                    _half1TimeoutCts.Cancel();
                                }
                                catch (ObjectDisposedException)
                                {
                                    LoggingHelper.Log("HALF1 timeout CancellationTokenSource already disposed", "PowerRampWatcher");
                                }
                            }

                            // Send HALF0 immediately
                            bool half0Success = await SendHalf0Immediately(cancellationToken);

                            if (half0Success)
                            {
                                CompleteWatcher(new PowerRampResult(true, stabilizedPower, "Power ramp detected and HALF0 sent successfully"));
                                return;
                            }
                            else
                            {
                                CompleteWatcher(new PowerRampResult(false, stabilizedPower, "Power ramp detected but HALF0 failed"));
                                return;
                            }
                        }
                        else
                        {
                            // A brief spike only logs and falls through to the normal poll delay;
                            // the highest-power tally still includes it.
                            LoggingHelper.Log($"Power dropped after stabilization delay: {stabilizedPower:F1}W < {_rampThreshold:F1}W - continuing monitoring", "PowerRampWatcher");
                        }
                    }

                    // Wait before next check
                    await Task.Delay(WatcherPollingIntervalMs, cancellationToken);
                }

                // Monitoring timed out or cancelled
                CompleteWatcher(new PowerRampResult(false, highestPower, "Monitoring cancelled or timeout reached"));
            }
            catch (OperationCanceledException)
            {
                LoggingHelper.Log("Power ramp monitoring cancelled");
                // The failure result reads the power source again here, so an exception from that
                // delegate inside the catch escapes without completing the run.
                CompleteWatcher(new PowerRampResult(false, _getWatts(), "Monitoring cancelled"));
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Error during power ramp monitoring: {ex.Message}");
                CompleteWatcher(new PowerRampResult(false, _getWatts(), $"Monitoring error: {ex.Message}"));
            }
        }

        private async Task<bool> SendHalf0Immediately(CancellationToken cancellationToken)
        {
            try
            {
                // A disconnected link is reported as a failed send rather than attempted, and
                // OnHalf0Sent fires only after SendString returns without throwing.
                if (!_bleEngine.IsConnected)
                {
                    LoggingHelper.Log("BLE disconnected - cannot send HALF0");
                    return false;
                }

                LoggingHelper.Log("Sending HALF0 immediately due to power ramp detection", "PowerRampWatcher");
                await _bleEngine.SendString("AT+HALF0", cancellationToken);

                OnHalf0Sent?.Invoke();
                LoggingHelper.Log("HALF0 sent successfully");
                return true;
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Failed to send HALF0: {ex.Message}");
                return false;
            }
        }

        private void CompleteWatcher(PowerRampResult result)
        {
            // Completion is first-wins: later calls, such as StopWatching racing the loop, leave
            // the stored result unchanged but still clear the active flag and log.
            if (_watcherCompletionSource != null && !_watcherCompletionSource.Task.IsCompleted)
            {
                _watcherCompletionSource.TrySetResult(result);
            }
            _watcherActive = false;
            LoggingHelper.Log($"PowerRampWatcher completed: {result}", "PowerRampWatcher");
        }

        /// <summary>
        /// Stops the watcher.
        /// </summary>
        public void StopWatching()
        {
            // Ends the run at once with a "Manually stopped" result without cancelling the token;
            // the background loop notices the cleared flag within one poll.
            if (_watcherActive)
            {
                LoggingHelper.Log("Stopping power ramp watcher");
                _watcherActive = false;
                CompleteWatcher(new PowerRampResult(false, _getWatts(), "Manually stopped"));
            }
        }

        /// <summary>
        /// Cancels all monitoring.
        /// </summary>
        public void Cancel()
        {
            // Cancel acts only while a watch is running; the token source is single-use, so after
            // any cancel every later StartWatchingAsync loop exits at once.
            if (!_disposed && _watcherActive)
            {
                try
                {
                    LoggingHelper.Log("Cancelling power ramp watcher");
                    _cancellationTokenSource?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    LoggingHelper.Log("CancellationTokenSource already disposed during cancel");
                }
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // StopWatching runs first so a waiting caller gets a result before the token
                    // source is cancelled and disposed.
                    StopWatching();
                    try
                    {
                        _cancellationTokenSource?.Cancel();
                        _cancellationTokenSource?.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                        // Already disposed, ignore
                    }
                    LoggingHelper.Log("PowerRampWatcher disposed", "PowerRampWatcher");
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Event handler for HALF0 sent.
        /// </summary>
        public delegate void Half0SentHandler();

        /// <summary>
        /// Event handler for power ramp detection.
        /// </summary>
        public delegate void PowerRampDetectedHandler(
            double previousPower,
            double currentPower);
    }

    /// <summary>
    /// Result of power ramp watching operation.
    /// </summary>
    public class PowerRampResult
    {
        public bool Success { get; }
        public double FinalPower { get; }
        public string Message { get; }

        public PowerRampResult(bool success, double finalPower, string message)
        {
            Success = success;
            FinalPower = finalPower;
            Message = message;
        }

        public override string ToString()
        {
            return $"Success: {Success}, Power: {FinalPower:F1}W, Message: {Message}";
        }
    }
}
