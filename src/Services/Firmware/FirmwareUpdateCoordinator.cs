using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ZenbeTro.Services.Firmware
{
    /// <summary>
    /// Owns the Bluetooth link to the Sysanix while an update runs.
    ///
    /// Before an update the app lets go of its connection and stops reconnecting; after the update
    /// it is allowed back and tries to reconnect.
    /// </summary>
    public static class FirmwareUpdateCoordinator
    {
        /// <summary>The address the running app is connected to, or last connected to.</summary>
        public static ulong CurrentAddress()
        {
            // A zero engine address means no live connection, so the last address the update
            // checker saw is used instead; zero comes back only when neither is known.
            ulong address = App.BluetoothEngine?.currentDeviceAddress ?? 0;
            if (address == 0) return FirmwareUpdateChecker.Instance.LastKnown()?.Address ?? 0;
            return address;
        }

        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        private const uint ES_CONTINUOUS = 0x80000000;

        private const uint ES_SYSTEM_REQUIRED = 0x00000001;

        /// <summary>
        /// Stops scanning and connecting, and waits until the Sysanix is free. Throws OadException if
        /// the engine refuses to let go within a few seconds.
        /// </summary>
        public static async Task ReleaseAppConnectionAsync()
        {
            ulong address = CurrentAddress();
            reconnectCts?.Cancel();                // stop a reconnect that is still in progress
            FirmwareUpdateGate.IsUpdating = true;  // nothing restarts the engine until we say so
            FirmwareUpdateChecker.Log("update: stopping the engine and releasing the Sysanix");
            // ES_CONTINUOUS keeps this state until it is changed again, so the PC stays awake for
            // the whole update; RestoreAppConnection clears it.
            SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
            try
            {
                await OnUi(async () =>
                {
                    App.ScanManager?.DisableScan();
                    if (App.BLEScanEngine?.IsScanning == true) App.BLEScanEngine.StopScan();
                    await App.DisconnectFromDeviceAsync(resumeScanning: false);
                });
            }
            catch (Exception)
            {
                RestoreAppConnection(address);     // do not leave the engine stopped for good
                throw;
            }

            // Polls for up to 5 s (50 x 100 ms) for the engine to report the link closed before
            // giving up.
            for (int i = 0; i < 50 && App.BluetoothEngine?.IsConnected == true; i++)
                await Task.Delay(100);
            if (App.BluetoothEngine?.IsConnected == true)
            {
                RestoreAppConnection(address);
                throw new OadException(OadErrorKind.Transport,
                    "The charging engine still owns the Bluetooth connection.");
            }

            // A short pause after the engine reports disconnected, before the updater opens its
            // own link.
            await Task.Delay(800);
        }

        private static CancellationTokenSource reconnectCts;

        /// <summary>
        /// Lets the app reconnect and, when the device is in range, connects again. Safe to call more
        /// than once. Always call it when an update ends, for any reason.
        /// </summary>
        public static void RestoreAppConnection(ulong address)
        {
            // Only the first call after a release does anything, so callers may restore on every
            // exit path without restarting the reconnect twice.
            if (!FirmwareUpdateGate.IsUpdating) return;
            FirmwareUpdateGate.IsUpdating = false;
            SetThreadExecutionState(ES_CONTINUOUS);
            FirmwareUpdateChecker.Log("update: starting the engine again");
            reconnectCts?.Cancel();
            // Cancelling the previous source stops an older reconnect loop, so only one loop runs
            // at a time.
            var cts = reconnectCts = new CancellationTokenSource();

            _ = Task.Run(async () =>
            {
                try
                {
                    // The simulator's address is skipped along with zero; no reconnect is tried for it.
                    if (address == 0 || address == FirmwareUpdateChecker.SimAddress || App.BluetoothEngine == null)
                        return;
                    // Up to 20 tries 1.5 s apart, about 30 s, before falling back to scanning.
                    for (int i = 0; i < 20; i++)
                    {
                        await Task.Delay(1500, cts.Token);
                        if (FirmwareUpdateGate.IsUpdating) return;     // a faster update started
                        if (App.BluetoothEngine?.IsConnected == true && App.ControlEngine != null)
                        {
                            FirmwareUpdateChecker.Log("update: reconnected to the Sysanix");
                            return;
                        }
                        // A connection the app started itself is left to finish rather than being
                        // raced by a second one.
                        if (App.BluetoothEngine?.ConnectionInProgress == true)
                            continue;
                        var known = new MyScanResult("Sysanix Laptops", address, -50, Array.Empty<byte>(),
                                                     new List<Guid>());
                        if (await App.CreateControlEngineAsync(known, default)
                            && App.BluetoothEngine?.IsConnected == true)
                        {
                            FirmwareUpdateChecker.Log("update: reconnected to the Sysanix");
                            return;
                        }
                    }
                    FirmwareUpdateChecker.Log("update: could not reconnect, back to scanning");
                }
                catch (OperationCanceledException) { }
                catch (Exception e) { FirmwareUpdateChecker.Log("update: reconnect failed: " + e.Message); }
                finally
                {
                    // Keep scanning unless the device is connected or the reconnect loop is still going.
                    if (!cts.IsCancellationRequested && !FirmwareUpdateGate.IsUpdating
                        && App.BluetoothEngine?.IsConnected != true)
                        await OnUi(() => { App.ScanManager?.EnableScan();
                                           // Starts the scan only when the scan engine reports it
                                           // is not scanning, so an existing scan is not started a
                                           // second time.
                                           if (App.ScanManager != null && App.BLEScanEngine?.IsScanning == false)
                                               App.ScanManager.StartDeviceScan();
                                           return Task.CompletedTask; });
                }
            });
        }

        private static async Task OnUi(Func<Task> f)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Runs inline when there is no dispatcher or this is already the UI thread; otherwise
            // the outer await waits for the dispatch and the inner await waits for the task f
            // returns.
            if (dispatcher == null || dispatcher.CheckAccess()) await f();
            else await (await dispatcher.InvokeAsync(f));
        }
    }
}
