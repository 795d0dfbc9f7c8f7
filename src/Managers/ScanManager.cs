/*
 * Coordinates BLE device scanning on top of a BLEScanEngine. When the system power state changes
 * and the engine is idle, it starts a scan. It marks each result that matches the last
 * successfully connected address and republishes results through ScanResultReceived. Empty passes
 * are counted: the first four continue scanning at once, and the fifth starts a five-minute
 * countdown, shown in the status message, before scanning resumes. Starting or stopping a scan
 * cancels that backoff, and scanEnabled gates the automatic starts and continues.
 */
using System;
using ZenbeTro.Common;
using ZenbeTro.Helpers;
using ZenbeTro.Services;

namespace ZenbeTro.Managers;

public class ScanManager : IScanManager
{
    private BLEScanEngine? _bleScanEngine;
    private readonly SysanixDeviceChecker? _sysanixDeviceChecker;
    private readonly IDeviceScannerStatusHandler? _deviceScannerStatusHandler;
    private readonly ISystemEventsService? _systemEventsService;
    /// <summary>
    /// Counts consecutive empty passes. It is reset by a non-empty pass, by reaching the backoff,
    /// and by CancelBackOff.
    /// </summary>
    private int emptyResultsCount = 0;
    public ulong PrefferedDeviceAddress {
        get {
            // Zero means no preference. It is returned when there is no checker or no stored
            // address, and when settings explicitly return false for the address. With no settings
            // manager the address is kept.
            ulong lastConnectedAddress = _sysanixDeviceChecker?.LastSuccessfulConnectedAddress ?? 0;
            if (App.JsonSettingsManager?.CanUseKnownDevicePreference(lastConnectedAddress) == false) { return 0; }
            return lastConnectedAddress;
        }
    }
    public bool ScanEnabled { get => scanEnabled;}
    public event ScanResultReceivedHandler? ScanResultReceived;

    private bool scanEnabled = true;
    /// <summary>
    /// True while the countdown runs. It blocks scans triggered by power-state changes so they do
    /// not cut the backoff short.
    /// </summary>
    private bool rescanCooldown = false;
    /// <summary>
    /// Cancelled by CancelBackOff, and replaced each time a new backoff starts.
    /// </summary>
    private CancellationTokenSource rescanIn5MinutesCancellationTokenSource = new CancellationTokenSource();

    public ScanManager(BLEScanEngine? bleScanEngine, SysanixDeviceChecker? sysanixDeviceChecker, IDeviceScannerStatusHandler? deviceScannerStatusHandler, ISystemEventsService? systemEventsService)
    {
        _bleScanEngine = bleScanEngine;
        _sysanixDeviceChecker = sysanixDeviceChecker;
        _deviceScannerStatusHandler = deviceScannerStatusHandler;
        _systemEventsService = systemEventsService;

        if (_bleScanEngine != null)
        {
            _bleScanEngine.OnScanResult += bleScanEngine_OnScanResult;
            _bleScanEngine.OnScanFinished += bleScanEngine_OnScanFinished;
        }
        if (_systemEventsService != null)
        {
            // The handler is also run once right away with the current state, so a scan starts
            // when the object is constructed.
            _systemEventsService.PowerStateChanged += SystemEventsService_PowerStateChanged;
            // Don't let a BLE failure abort startup
            try { SystemEventsService_PowerStateChanged(_systemEventsService.CurrentPowerState); }
            catch (Exception e) { LoggingHelper.Log("ScanManager: Initial scan start failed (BLE may be unavailable): " + e.Message); }
        }
    }

    private void bleScanEngine_OnScanResult(MyScanResult scanResult)
    {
        if (scanResult is null) return;

        ulong preferredAddress = PrefferedDeviceAddress;
        // ConnectedBefore is true only when a nonzero preferred address equals the result's
        // address.
        scanResult.ConnectedBefore = preferredAddress != 0 && preferredAddress == scanResult.deviceAddress;

        SendScanResult(scanResult);
    }

    private async void bleScanEngine_OnScanFinished(List<MyScanResult> scanResults)
    {
        try
        {
            // A cancelled/user-stopped pass must not count an empty result against the backoff
            if (_bleScanEngine?.LastEndReason == ScanEndReason.Stopped) return;

            // A null list counts as an empty pass.
            if (scanResults == null || scanResults.Count == 0)
            {
                emptyResultsCount++;
                await OnEmptyScanResult();
            }
            else
            {
                emptyResultsCount = 0;
            }
        }
        catch (Exception e)
        {
            try { LoggingHelper.Log("bleScanEngine_OnScanFinished failed: " + e.Message); } catch { } // avoid async void takedown
        }
    }

    private async Task OnEmptyScanResult()
    {
        // For example, passes one to four come back empty and each continues scanning with a retry
        // message. The fifth resets the count to zero and starts the countdown instead.
        if (emptyResultsCount == 5)
        {
            emptyResultsCount = 0;
            // The engine's pending retry and any earlier countdown are cancelled before a new
            // token source is made, so only one countdown is live.
            _bleScanEngine?.CancelPendingRetry();
            rescanIn5MinutesCancellationTokenSource?.Cancel();
            rescanIn5MinutesCancellationTokenSource = new CancellationTokenSource();
            // Because this is awaited, the scan-finished handler stays suspended for the whole
            // countdown.
            await RescanIn5Minutes(rescanIn5MinutesCancellationTokenSource.Token);

        }
        else
        {
            _deviceScannerStatusHandler!.SetScannerStatusMessage("No devices found, retrying...");
            ContinueDeviceScan();
        }
    }

    private void SystemEventsService_PowerStateChanged(PowerState powerState)
    {
        if (!scanEnabled) return;

        if (_bleScanEngine == null) return;

        // Scan from idle - the first scan on startup / when returning from sleep / after the app left the device screen
        if (!_bleScanEngine.IsScanning && !rescanCooldown)
        {
            // Skipped while the engine is already scanning or a countdown is running.
            _deviceScannerStatusHandler!.SetScannerStatusMessage("Starting scan...");
            StartDeviceScan();
        }
    }

    private async Task RescanIn5Minutes(CancellationToken cancellationToken)
    {
        try
        {
            // The flag covers the whole wait. The finally block clears it whether the countdown
            // completes, returns early or is cancelled.
            rescanCooldown = true;
            if (cancellationToken.IsCancellationRequested) return;
            // Count down each minute so the status reflects the actual wait left
            for (int minute = 5; minute > 0; minute--)
            {
                if (cancellationToken.IsCancellationRequested) return;
                // Minute 5 shows "5 minutes" and minute 1 shows "one minute", giving five messages
                // over 300 seconds in total.
                string timeLeft = minute > 1 ? $"{minute} minutes" : "one minute";
                _deviceScannerStatusHandler!.SetScannerStatusMessage($"No devices found, will rescan in {timeLeft}.");
                // When the token is cancelled, Task.Delay throws TaskCanceledException, which is
                // caught below.
                await Task.Delay(60000, cancellationToken);
                if (cancellationToken.IsCancellationRequested) return;
            }
            // scanEnabled is checked again because scanning may have been disabled during the
            // wait.
            if (cancellationToken.IsCancellationRequested || !scanEnabled) return;
            ContinueDeviceScan();
        }
        catch (TaskCanceledException)
        {
            // Expected when rescanIn5MinutesCancellationTokenSource.Cancel() is called
            LoggingHelper.Log("Task was cancelled", "ScanManager.RescanIn5Minutes");
        }
        finally
        {
            rescanCooldown = false;
        }
    }

    public void StartDeviceScan()
    {
        // A disabled state is only logged here, and the scan still starts.
        if (!scanEnabled) LoggingHelper.Log("Was called while scan was disabled", "ScanManager.StartDeviceScan");
        if (_bleScanEngine == null) { LoggingHelper.Log("BLEScanEngine is disposed - cannot start scan", "ScanManager.StartDeviceScan"); return; }
        // Cancelling the backoff lets an explicit start override a running countdown and restart
        // the empty-pass count.
        CancelBackOff();
        // A running scan is stopped first only while scanning is enabled. The results are then
        // cleared, so the new pass starts empty.
        if (scanEnabled && _bleScanEngine.IsScanning)
        {
            StopDeviceScan();
        }
        _bleScanEngine.ClearResults();
        _bleScanEngine.StartScan();
    }

    public void StopDeviceScan()
    {
        CancelBackOff();
        if (_bleScanEngine == null) { LoggingHelper.Log("BLEScanEngine is disposed - cannot stop scan", "ScanManager.StopDeviceScan"); return; }
        _bleScanEngine.StopScan();
    }

    private void ContinueDeviceScan()
    {
        // Unlike StartDeviceScan, this neither clears results nor cancels the backoff, and it does
        // nothing while scanning is disabled.
        if (!scanEnabled || _bleScanEngine == null) return;
        _bleScanEngine.ContinueScan();
    }

    private void CancelBackOff()
    {
        emptyResultsCount = 0;
        // The cancelled source stays until the next backoff replaces it. Calling Cancel again on
        // it has no further effect.
        rescanIn5MinutesCancellationTokenSource?.Cancel();
    }

    public void EnableScan()
    {
        // Enabling does not start a scan. One begins on the next power-state change or
        // StartDeviceScan call.
        scanEnabled = true;
    }

    public void DisableScan()
    {
        // Disabling does not stop a running scan or cancel a countdown. It blocks power-triggered
        // starts and continues, including the continue at the end of a countdown.
        scanEnabled = false;
        LoggingHelper.Log($"Scan disabled", "ScanManager.DisableScan");
    }

    /// <summary>
    /// Only the event handlers move to the new engine. The empty-pass count and any running
    /// countdown are left as they are.
    /// </summary>
    public void UpdateBLEScanEngine(BLEScanEngine? newScanEngine)
    {
        LoggingHelper.Log("Updating BLEScanEngine reference", "ScanManager.UpdateBLEScanEngine");

        // Unsubscribe from the old engine if it exists
        if (_bleScanEngine != null)
        {
            _bleScanEngine.OnScanResult -= bleScanEngine_OnScanResult;
            _bleScanEngine.OnScanFinished -= bleScanEngine_OnScanFinished;
        }

        // Update the reference
        _bleScanEngine = newScanEngine;

        // Subscribe to the new engine if it's not null
        if (_bleScanEngine != null)
        {
            _bleScanEngine.OnScanResult += bleScanEngine_OnScanResult;
            _bleScanEngine.OnScanFinished += bleScanEngine_OnScanFinished;

            LoggingHelper.Log("BLEScanEngine reference updated successfully", "ScanManager.UpdateBLEScanEngine");
        }
        else
        {
            LoggingHelper.Log("BLEScanEngine reference set to null", "ScanManager.UpdateBLEScanEngine");
        }
    }

    public void NotifyBLEScanEngineDisposed()
    {
        // Called when the BLEScanEngine is disposed elsewhere
        LoggingHelper.Log("BLEScanEngine has been disposed - updating reference to null", "ScanManager");
        // Only the reference is cleared. Afterward the start and stop methods log and return, and
        // continuing and power-triggered starts do nothing.
        _bleScanEngine = null;
    }

    private void SendScanResult(MyScanResult scanResult)
    {
        // Hand the result to whoever is listening
        ScanResultReceived?.Invoke(scanResult);
    }
}
