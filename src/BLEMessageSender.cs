#nullable enable
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using ZenbeTro.Helpers;
using ZenbeTro.Engines;
using BluetoothEngine = ZenbeTro.BluetoothEngine;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZenbeTro.Services.Firmware;
using ZenbeTro.Services;

namespace ZenbeTro
{
    public class BLEMessageSender : IDisposable
    {
        /// <summary>
        /// One outbound command plus its transmit-moment gate and outcome callback.
        /// </summary>
        private sealed record OutboundCommand(string Text, Func<bool>? MayTransmit, Action<bool>? OnOutcome);

        private const string Tag = "BLEMessageSender";

        // --- Message buffer ---
        private ConcurrentQueue<OutboundCommand> sendBuffer = new();
        private bool queueIsRunning = false;
        private bool toBeDisposed = false;

        // --- BLE references ---
        private GattCharacteristic? characteristicTX;
        private BluetoothEngine? ble;

        /// <summary>Raw text of every command physically written, oldest first.</summary>
        internal Engines.DiagnosticCommandHistory.Snapshot DiagnosticCommands => diagnosticCommands.Current;
        private readonly Engines.DiagnosticCommandHistory diagnosticCommands = new();

        // --- Sending control ---
        private SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);
        private bool isDisposed = false;
        private CancellationTokenSource? defaultCancellationTokenSource = new CancellationTokenSource();

        // --- Events ---
        public event BLEError? BLEErrorHandler;
        public event MessageReceivedDelegate? MessageReceived;

        public delegate void BLEError(string error, string address);
        public delegate void MessageReceivedDelegate(string messageContent, Engines.ChargingProfileRecorder.BleSession arrival);

        // --- Constructor ---
        public BLEMessageSender(BluetoothEngine service, GattCharacteristic characteristic)
        {
            this.ble = service;
            this.characteristicTX = characteristic;
        }

        // --- Queue runner ---
        private async Task SendNextAsync(CancellationToken cancellationToken, string origin)
        {
            // Returning here clears queueIsRunning, so a cancelled run lets a later SendString
            // start the queue again.
            if (cancellationToken.IsCancellationRequested || toBeDisposed) { queueIsRunning = false; return; }

            if (!sendBuffer.TryDequeue(out var currentMessage))
            {
                queueIsRunning = false;
                return;
            }

            queueIsRunning = true;

            var wasAccepted = await DirectBLESendAsync(currentMessage, cancellationToken, "sendNext: " + origin);
            // A transmit gate may discard a queued command without ever writing it.
            currentMessage.OnOutcome?.Invoke(wasAccepted);

            // A command that was not accepted gets no OK, so recursion moves on to the next one;
            // an accepted command waits for its OK, so commands leave strictly in enqueue order.
            if (!wasAccepted)
                await SendNextAsync(cancellationToken, origin);
        }

        public async Task SendString(string str, CancellationToken cancellationToken, string origin,
            Func<bool>? mayTransmit = null, Action<bool>? onOutcome = null)
        {
            // A caller after shutdown gets a false outcome at once, so an awaiting continuation is
            // never left hanging.
            if (toBeDisposed || isDisposed) { onOutcome?.Invoke(false); return; }

            sendBuffer.Enqueue(new OutboundCommand(str, mayTransmit, onOutcome));

            // The flag is a plain bool, not atomic, so two callers racing here may both start the
            // runner; the semaphore still keeps the writes themselves one at a time.
            if (!queueIsRunning)
                await SendNextAsync(cancellationToken, $"sendString(starting queue)");
        }

        // --- Actual BLE send on an active GATT link ---
        // True when the peripheral accepted the write.
        private async Task<bool> DirectBLESendAsync(OutboundCommand command, CancellationToken cancellationToken, string origin)
        {
            var accepted = false;
            if (cancellationToken.IsCancellationRequested || toBeDisposed) return false;
            if (ble == null)
            {
                LoggingHelper.Log("BLE object is null", Tag);
                BLEErrorHandler?.Invoke("Bluetooth not connected or enabled", "");
                return false;
            }
            if (!ble.IsConnected)
            {
                LoggingHelper.Log("Bluetooth not connected or enabled", Tag);
                BLEErrorHandler?.Invoke("Bluetooth not connected or enabled", BluetoothEngine.MacToHex(ble.currentDeviceAddress));
                return false;
            }
            if (characteristicTX == null)
            {
                LoggingHelper.Log("characteristicTX is null", Tag);
                BLEErrorHandler?.Invoke("Bluetooth not connected or enabled", BluetoothEngine.MacToHex(ble.currentDeviceAddress));
                return false;
            }

            var strToBeSent = command.Text;
            if (string.IsNullOrEmpty(strToBeSent))
            {
                LoggingHelper.Log("Input string is null or empty", Tag);
                return false;
            }

            var semaphoreAcquired = false;
            try
            {
                // Convert the string to a binary buffer as all characteristic accept buffers
                var buffer = CryptographicBuffer.ConvertStringToBinary(strToBeSent, BinaryStringEncoding.Utf8);
                if (buffer == null)
                {
                    LoggingHelper.Log("Failed to convert string to binary", Tag);
                    return false;
                }

                // BLE cannot handle concurrent access to a characteristic
                // This ensures exclusive access during the write operation
                await semaphoreSlim.WaitAsync(cancellationToken);
                semaphoreAcquired = true;
                // Captured after the wait because Destroy may null the field while this call is
                // queued on the semaphore.
                var currentCharacteristic = characteristicTX;
                if (currentCharacteristic == null)
                {
                    LoggingHelper.Log("characteristicTX became null while waiting for semaphore", Tag);
                    return false;
                }

                // The transmit gate is checked only after waiting for the radio. If the
                // session ended while waiting, the command dies here instead of reaching hardware.
                if (command.MayTransmit != null && !command.MayTransmit())
                {
                    LoggingHelper.Log($"Dropped queued command, link changed before the write: {strToBeSent}", Tag);
                    return false;
                }

                LoggingHelper.Log($"Sending: {strToBeSent}");
                // The isolation check comes after the transmit gate and just before the write, so
                // a refused command is logged as sent but never recorded as accepted and reports
                // no error event.
                if (BleRadioIsolation.Refuse("write")) return false;
                var result = await currentCharacteristic.WriteValueAsync(buffer);
                if (BleWriteStatusPolicy.IsWriteAccepted(result))
                {
                    // Only writes the peripheral accepted enter the diagnostic history; dropped,
                    // refused and failed writes do not.
                    diagnosticCommands.RecordAccepted(strToBeSent);
                    accepted = true;
                }
                else
                {
                    LoggingHelper.Log($"Write not accepted: {result}", Tag);
                    // Only statuses that mean the link is lost are reported as an unreachable device.
                    if (BleWriteStatusPolicy.ReportsLinkLoss(result))
                        BLEErrorHandler?.Invoke($"Bluetooth device unreachable ({result})", BluetoothEngine.MacToHex(ble?.currentDeviceAddress));
                }

                buffer = null;
            }
            catch (OperationCanceledException)
            {
                LoggingHelper.Log($"Operation canceled", "BLEMessageSender.DirectBLESendAsync");
            }
            catch (ObjectDisposedException)
            {
                LoggingHelper.Log($"Object disposed", "BLEMessageSender.DirectBLESendAsync");
            }
            catch (InvalidOperationException)
            {
                LoggingHelper.Log($"Invalid operation", "BLEMessageSender.DirectBLESendAsync");
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Send error: {ex.Message} ", Tag);
                BLEErrorHandler?.Invoke(ex.Message, BluetoothEngine.MacToHex(ble?.currentDeviceAddress));
            }
            finally
            {
                // Release is skipped once Dispose has run, since the semaphore is already disposed
                // then.
                if (semaphoreAcquired && !isDisposed && semaphoreSlim != null)
                {
                    try
                    {
                        semaphoreSlim.Release();
                    }
                    catch (ObjectDisposedException) { }
                    catch (Exception) { }
                }
            }

            return accepted;
        }

        // --- Response handler ---
        public async Task OKmessageHandler(string dataString, Engines.ChargingProfileRecorder.BleSession arrival)
        {
            if (toBeDisposed || isDisposed) return;

            MessageReceived?.Invoke(dataString, arrival);

            // Only log actual OK responses, so as to mitigate the Bluetooth message overflow bug, which freezes the connection
            // But still do not send the next item from the queue in this case
            if (!dataString.Contains("OK") && !OadInfo.IsReply(dataString))
                return;

            // Serial replies are logged only by their prefix, so the serial value never reaches
            // the log.
            if (dataString.StartsWith("OK+SERI:", StringComparison.Ordinal))
                LoggingHelper.Log("Received: OK+SERI");
            else
                LoggingHelper.Log($"Received: {dataString}");

            // The next command is sent only when an OK (or firmware update reply) arrives, which
            // paces writes to one outstanding command at a time.
            if (!sendBuffer.TryPeek(out _))
            {
                queueIsRunning = false;
            }
            else
            {
                try
                {
                    if (defaultCancellationTokenSource != null && !defaultCancellationTokenSource.IsCancellationRequested)
                    {
                        await SendNextAsync(defaultCancellationTokenSource.Token, "OKmessageHandler");
                    }
                }
                catch (ObjectDisposedException)
                {
                    LoggingHelper.Log($"BLEMessageSender.OKmessageHandler: Object disposed");
                    queueIsRunning = false;
                }
            }
        }

        /// <summary>
        /// Stops new sends and the queue runner without releasing anything; Destroy does the actual
        /// teardown.
        /// </summary>
        public void PrepareDisposal()
        {
            toBeDisposed = true;
        }

        public async Task Destroy(bool sendRemainedMessages)
        {
            // A second call returns early, and Dispose itself is guarded by isDisposed, so
            // repeated teardown is harmless.
            if (isDisposed) return;

            // Ensures that no command is left in the message queue, except those explicitly allowed,
            // since some of those are essential to return the Sysanix to its initial Bluetooth name,
            // which indicates the idle state.
            if (sendRemainedMessages)
            {
                // Destroy clears toBeDisposed on each pass because SendNextAsync exits early while
                // it is set, which would stall the drain; one pass can send several commands.
                while (sendBuffer.TryPeek(out _))
                {
                    toBeDisposed = false;
                    // CancellationToken.None keeps these final writes going even after the default
                    // token source has been cancelled.
                    await SendNextAsync(CancellationToken.None, "BLEMessageSender.Destroy" +
                        " Ensure no command is lost");
                }
            }

            // Discard everything left so any caller still awaiting a command gets its outcome.
            while (sendBuffer.TryDequeue(out var leftover))
                leftover.OnOutcome?.Invoke(false);

            // Set before references are cleared so a concurrent SendString or OK reply stops
            // instead of using a null link.
            toBeDisposed = true;
            queueIsRunning = false;

            // Clear references first to prevent double disposal
            characteristicTX = null;
            ble = null;
            try
            {
                if (defaultCancellationTokenSource != null && !defaultCancellationTokenSource.IsCancellationRequested)
                {
                    defaultCancellationTokenSource.Cancel();
                }
            }
            catch (ObjectDisposedException) { /* Already disposed, ignore */ }

            try
            {
                // Dispose the CancellationTokenSource to prevent memory leak
                defaultCancellationTokenSource?.Dispose();
            }
            catch (ObjectDisposedException) { /* Already disposed, ignore */ }
            Dispose();
        }

        public void Dispose()
        {
            if (!isDisposed)
            {
                isDisposed = true;
                semaphoreSlim.Dispose();
            }
        }
    }

    /// <summary>
    /// Process-wide switch: once enabled it is never turned off, and every guarded radio call
    /// refuses from then on.
    /// </summary>
    internal static class BleRadioIsolation
    {
        private static int _enabled;
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _refusals = new();

        public static bool IsEnabled => Volatile.Read(ref _enabled) == 1;

        public static void Enable() => Interlocked.Exchange(ref _enabled, 1);

        // Return true when the radio command must not be issued. Counted per operation, not just logged.
        public static bool Refuse(string operation)
        {
            if (!IsEnabled)
                return false;

            // Counts are kept per operation name, starting at 1, so Summary can report how often
            // each kind was blocked.
            _refusals.AddOrUpdate(operation, 1, (_, count) => count + 1);
            LoggingHelper.Log($"BLE {operation} refused: radio isolated in this process");
            return true;
        }

        /// <summary>
        /// Entries are sorted ordinally by name so the text is stable, such as "read=2, write=5";
        /// it is empty when nothing was refused.
        /// </summary>
        public static string Summary()
            => string.Join(", ", _refusals.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                                          .Select(pair => $"{pair.Key}={pair.Value}"));
    }
}
