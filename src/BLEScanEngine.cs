/*
 * Runs Bluetooth LE advertisement scanning as timed sessions that belong to a capture run, which
 * is identified by a generation number. StartScan opens a new run. ContinueScan and the automatic
 * retry reopen sessions within the same run. StopScan ends the run. During a session,
 * OnAdvertisementReceived adds filtered devices to a per-session dictionary keyed by Bluetooth
 * address. When the session timer elapses or StopScan is called, EndSessionLocked stops the
 * watcher, copies the results into the global store in VariablesSingleton, and OnScanFinished
 * delivers them. A timed-out session that found nothing schedules a retry one second later. All
 * shared state is guarded by _sync, and events are raised after the lock is released.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Timers;
using Timer = System.Timers.Timer;
using Windows.Devices.Bluetooth.Advertisement;

namespace ZenbeTro
{
    public class BLEScanEngine : IDisposable
    {
        /// <summary>
        /// Pause before reopening a session after a timed-out session found no devices; it is used
        /// only by the retry timer, never after StopScan.
        /// </summary>
        private const int RetryDelayMilliseconds = 1000;
        public delegate void ScanResultHandler(MyScanResult scanResult);
        public delegate void ScanStartedHandler(string text);
        public delegate void ScanFinishedHandler(List<MyScanResult> scanResults);

        public event ScanResultHandler OnScanResult;
        public event ScanStartedHandler OnScanStarted;
        public event ScanFinishedHandler OnScanFinished;

        public bool IsScanning { get; private set; }
        /// <summary>
        /// Read from the run lifecycle object. StartScan calls BeginRun, while ContinueScan and
        /// retries keep the current value, so results and timers from one run share it.
        /// </summary>
        public long ScanGeneration { get { return _run.Generation; } }
        /// <summary>
        /// Set only in EndSessionLocked: Stopped when it comes from StopScan, TimedOut when it
        /// comes from the session timer.
        /// </summary>
        public ScanEndReason LastEndReason { get; private set; }

        private readonly VariablesSingleton vars = VariablesSingleton.Instance;
        private BluetoothLEAdvertisementWatcher watcher;
        /// <summary>
        /// Keyed by Bluetooth address, so each device appears once per session. It is set to null
        /// by Dispose, which is why readers check for null.
        /// </summary>
        private ConcurrentDictionary<ulong, MyScanResult> myScanResults;
        private int scanPeriod;
        private Timer sessionTimer;
        private Timer retryTimer;
        private bool disposed;

        // Lock discipline: every scan state transition (Start/Stop/Continue,
        // the timer callbacks, the watcher callback, teardown) runs under this
        // lock. Stop/Dispose always disarm the session and retry timers.
        private readonly object _sync = new object();

        private readonly ScanRunLifecycle _run = new ScanRunLifecycle();
        private readonly LaptopAdvertisementFilter _laptopFilter = new LaptopAdvertisementFilter();

        public BLEScanEngine(int scanPeriodInSeconds)
        {
            // A non-positive period would give the session timer a zero or negative interval,
            // which System.Timers.Timer rejects, so it is refused here instead.
            if (scanPeriodInSeconds <= 0)
                throw new ArgumentOutOfRangeException(nameof(scanPeriodInSeconds), "Scan period must be a positive integer.");

            vars.isScanEngineActive = true;
            scanPeriod = scanPeriodInSeconds;
            myScanResults = new ConcurrentDictionary<ulong, MyScanResult>();
        }

        /// <summary>
        /// User- or trigger-initiated scan: cancels pending timers and opens a
        /// fresh capture run. Each session runs for the configured scan period.
        /// </summary>
        public void StartScan()
        {
            lock (_sync)
            {
                // A second StartScan during a session, or any call after disposal, does nothing
                // and raises no event.
                if (IsScanning || disposed) return;

                // Drops any pending session timeout or retry from an earlier run before the new
                // generation begins.
                CancelTimersLocked();
                _run.BeginRun();
                // If the radio is refused or the watcher fails to start, no started event is
                // raised, but the run begun above is not ended.
                if (!StartSessionLocked()) return;
            }

            // Raised after releasing _sync, so handlers do not run while the lock is held.
            OnScanStarted?.Invoke("Scanning...");
        }

        /// <summary>
        /// User-initiated stop: ends the capture run immediately and finalizes
        /// the current session's results. No retry is chained afterwards.
        /// </summary>
        public void StopScan()
        {
            List<MyScanResult> results;
            lock (_sync)
            {
                if (disposed) return;

                // The timers are cancelled and the run is ended even when no session is open. This
                // drops a retry waiting between sessions, and in that case the method returns
                // without OnScanFinished.
                CancelTimersLocked();
                _run.EndRun();
                if (!IsScanning) return;

                results = EndSessionLocked(ScanEndReason.Stopped);
            }

            OnScanFinished?.Invoke(results);
        }

        /// <summary>
        /// Resumes without reset: reopens a session in the same capture run
        /// (same <see cref="ScanGeneration"/>) while that run is still active.
        /// </summary>
        public void ContinueScan()
        {
            lock (_sync)
            {
                // Requires a run that StopScan has not ended. BeginRun is not called, so the
                // reopened session and its timer keep the current generation.
                if (disposed || IsScanning || !_run.IsActive) return;

                // Only the retry timer needs clearing here; ArmSessionTimerLocked replaces the
                // session timer itself.
                DisposeTimer(ref retryTimer);
                if (!StartSessionLocked()) return;
            }

            OnScanStarted?.Invoke("Scanning...");
        }

        /// <summary>
        /// Cancels a pending retry, if any.
        /// </summary>
        public void CancelPendingRetry()
        {
            lock (_sync)
            {
                DisposeTimer(ref retryTimer);
            }
        }

        public void ClearResults()
        {
            // Not taken under _sync, and any exception is swallowed. After Dispose the dictionary
            // is null and the call does nothing.
            try
            {
                myScanResults?.Clear();
            }
            catch
            {
            }
        }

        // Caller holds _sync. Opens one session of the current capture run:
        // fresh results set, `vars` scan flags, watcher started, session
        // timer armed for this run's generation.
        private bool StartSessionLocked()
        {
            ZenbeTro.Helpers.LoggingHelper.Log("Starting scan...");
            // Each session starts empty; the previous session's results were already published by
            // EndSessionLocked.
            myScanResults?.Clear();
            vars.ClearGlobalScanResults();
            ZenbeTro.Helpers.LoggingHelper.Log("Cleared global scan results for new scan session");

            // This check comes after the clearing, so a refused start still empties both the local
            // and the global results while IsScanning stays false.
            if (BleRadioIsolation.Refuse("scan"))
                return false;

            try
            {
                // The watcher is created once and reused by later sessions, so Received is
                // subscribed only once and the handler never runs twice per advertisement.
                if (watcher == null)
                {
                    var scanner = new BluetoothLEAdvertisementWatcher
                    {
                        ScanningMode = BluetoothLEScanningMode.Active
                    };
                    scanner.Received += OnAdvertisementReceived;
                    watcher = scanner;
                }

                watcher.Start();
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"Failed to start BLE scan - Bluetooth may be disabled: {comEx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"Failed to start BLE scan: {ex.Message}");
                return false;
            }

            // The flags and the timer are set only once watcher.Start has succeeded.
            IsScanning = true;
            vars.isScanEngineActive = true;
            ArmSessionTimerLocked(_run.Generation);
            return true;
        }

        // Caller holds _sync. Stops the current session's watcher and
        // publishes the results to the global store.
        private List<MyScanResult> EndSessionLocked(ScanEndReason reason)
        {
            try
            {
                // Exceptions from Stop are swallowed so the flags are still reset and the results
                // still published.
                watcher?.Stop();
            }
            catch { }
            IsScanning = false;
            vars.isScanEngineActive = false;
            LastEndReason = reason;
            ZenbeTro.Helpers.LoggingHelper.Log($"Scan stopped ({reason}).");

            // The list is a separate copy, so later changes to the dictionary do not affect what
            // callers receive.
            List<MyScanResult> results = myScanResults != null
                ? new List<MyScanResult>(myScanResults.Values)
                : new List<MyScanResult>();

            vars.UpdateGlobalScanResults(results);
            ZenbeTro.Helpers.LoggingHelper.Log($"Updated global scan results with {results.Count} devices");

            return results;
        }

        // Caller holds _sync.
        private void ArmSessionTimerLocked(long generation)
        {
            DisposeTimer(ref sessionTimer);
            // Single-shot timer: for example, a scanPeriod of 10 gives one Elapsed event after
            // 10000 ms.
            var session = new Timer(TimeSpan.FromSeconds(scanPeriod).TotalMilliseconds) { AutoReset = false };
            // The lambda captures the generation, so a timer left over from an older run is
            // rejected by IsLive in OnSessionTimeout.
            session.Elapsed += (sender, e) => OnSessionTimeout(generation);
            sessionTimer = session;
            session.Start();
        }

        // Caller holds _sync.
        private void ArmRetryTimerLocked(long generation)
        {
            DisposeTimer(ref retryTimer);
            var retry = new Timer(RetryDelayMilliseconds) { AutoReset = false };
            retry.Elapsed += (sender, e) => OnRetryDue(generation);
            retryTimer = retry;
            retry.Start();
        }

        // Caller holds _sync.
        private void CancelTimersLocked()
        {
            DisposeTimer(ref sessionTimer);
            DisposeTimer(ref retryTimer);
        }

        private static void DisposeTimer(ref Timer timer)
        {
            // The field is nulled before stopping, so it ends up null even if Stop or Dispose
            // throws.
            var t = timer;
            timer = null;
            if (t == null) return;

            try
            {
                t.Stop();
                t.Dispose();
            }
            catch (Exception ex)
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"Exception disposing scan timer: {ex.Message}");
            }
        }

        private void OnSessionTimeout(long generation)
        {
            List<MyScanResult> results;
            lock (_sync)
            {
                // Elapsed can still fire on a thread-pool thread after the timer was stopped.
                // These checks make a late timeout from a stopped, replaced or disposed run a
                // no-op.
                if (disposed || !IsScanning || !_run.IsLive(generation)) return;

                results = EndSessionLocked(ScanEndReason.TimedOut);
                // A retry happens only for an empty session. For example, a 10 s session with no
                // devices raises OnScanFinished with an empty list, and 1 s later a new session
                // opens with the same generation. A non-empty session leaves the run active but
                // idle until ContinueScan.
                if (results.Count == 0)
                {
                    ZenbeTro.Helpers.LoggingHelper.Log($"No devices found in {scanPeriod}s session. Retrying in 1s...");
                    ArmRetryTimerLocked(generation);
                }
            }

            OnScanFinished?.Invoke(results);
        }

        private void OnRetryDue(long generation)
        {
            lock (_sync)
            {
                // Skips the retry if StopScan, StartScan, ContinueScan or Dispose already acted
                // after it was armed.
                if (disposed || IsScanning || !_run.IsLive(generation)) return;

                ZenbeTro.Helpers.LoggingHelper.Log("Retrying scan after 1s pause...");
                if (!StartSessionLocked()) return;
            }

            OnScanStarted?.Invoke("Scanning...");
        }

        private void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            try
            {
                // Check if FirmwareUpdateGate is blocking scanning - skip silently if so
                if (ZenbeTro.Services.Firmware.FirmwareUpdateGate.IsUpdating)
                {
                    return;
                }
                
                ulong bluetoothAddress = args.BluetoothAddress;
                // A copy is taken, and it is empty when the advertisement has no service list, so
                // the filter and the result never see null.
                var serviceUuids = args.Advertisement.ServiceUuids == null
                    ? new List<Guid>()
                    : new List<Guid>(args.Advertisement.ServiceUuids);
                string deviceName = args.Advertisement.LocalName;

                // Logged for every advertisement, including those arriving outside a session.
                ZenbeTro.Helpers.LoggingHelper.Log($"BLE Advertisement received: Name='{deviceName}', Address={bluetoothAddress}, Services={serviceUuids.Count}");

                long generation;
                ConcurrentDictionary<ulong, MyScanResult> results;
                lock (_sync)
                {
                    if (disposed || !IsScanning || myScanResults == null) return;
                    // The generation and the dictionary are captured under the lock, so the result
                    // is tagged with the run it arrived in and added to that session's set even if
                    // the session ends right after the lock is released.
                    generation = _run.Generation;
                    results = myScanResults;

                    // The filter receives the generation along with the address, name and
                    // services.
                    if (!_laptopFilter.Accepts(generation, bluetoothAddress, deviceName, serviceUuids))
                        return;
                }

                var result = new MyScanResult(
                    LaptopAdvertisementFilter.DisplayName(deviceName),
                    bluetoothAddress,
                    args.RawSignalStrengthInDBm,
                    null,
                    serviceUuids)
                { ScanGeneration = generation };

                // TryAdd keeps only the first advertisement per address in a session. Repeats are
                // dropped without raising OnScanResult.
                if (results.TryAdd(bluetoothAddress, result))
                {
                    OnScanResult?.Invoke(result);
                    ZenbeTro.Helpers.LoggingHelper.Log($"New scan result added: {result}");
                }
            }
            catch (Exception ex)
            {
                ZenbeTro.Helpers.LoggingHelper.Log($"Exception in OnAdvertisementReceived: {ex.Message}");
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    lock (_sync)
                    {
                        // Set first, under the lock, so any timer or watcher callback waiting on
                        // _sync returns at its disposed check.
                        disposed = true;
                        if (watcher != null)
                        {
                            // The handler is unsubscribed before stopping, so no further
                            // advertisements reach this instance.
                            watcher.Received -= OnAdvertisementReceived;
                            try { watcher.Stop(); } catch { }
                            watcher = null;
                        }
                        CancelTimersLocked();
                    }

                    // Done outside the lock. An advertisement callback that captured the
                    // dictionary earlier may still add to it, but not to a later session.
                    try { myScanResults?.Clear(); } catch { }
                    myScanResults = null;
                    vars.isScanEngineActive = false;
                    ZenbeTro.Helpers.LoggingHelper.Log("BLEScanEngine disposed.");
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
