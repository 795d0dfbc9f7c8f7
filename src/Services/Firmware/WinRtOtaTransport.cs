/*
 * Opens a Bluetooth LE link to a device by address for the firmware updater and hands it back as
 * an IOtaConnection. ConnectAsync bounds the whole open with one timeout and disposes a
 * half-opened link on any failure. Inside the link, characteristic value changes are pushed into a
 * mailbox that NextNotificationAsync drains, while a dropped connection or Dispose closes that
 * mailbox with a disconnection error and fires the latch that AwaitDisconnectAsync waits on. A
 * separate static scan watches advertisements for a device already in update mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace ZenbeTro.Services.Firmware
{
    /// <summary>
    /// The Bluetooth transport for the firmware updater, built on the Windows.Devices.Bluetooth projection.
    /// </summary>
    public sealed class WinRtOtaTransport : IOtaTransport
    {
        private readonly Action<string> log;

        public WinRtOtaTransport(Action<string> log = null)
        {
            this.log = log ?? (_ => { });
        }

        public async Task<IOtaConnection> ConnectAsync(ulong address, TimeSpan timeout, CancellationToken ct)
        {
            // The linked source cancels on either the caller's token or the timeout, so the filter
            // below can tell the two apart.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout);
            var link = new Link(log);
            try
            {
                await link.OpenAsync(address, limit.Token);
                return link;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Reached only when the timeout fired, because the filter skips caller
                // cancellation, which keeps its OperationCanceledException. The seconds are
                // truncated, so a 10.5 s timeout reads "10 s".
                link.Dispose();
                throw OadException.Timeout($"Bluetooth: could not connect within {(int)timeout.TotalSeconds} s");
            }
            catch
            {
                // Any other failure still disposes the link, removing the handlers and GATT
                // objects opened so far.
                link.Dispose();
                throw;
            }
        }

        /// <summary>
        /// An advertisement is identifiable as an update-mode device in two ways: manufacturer data
        /// starting with "DFU" (optionally followed by the product code), or its name starting "Sysanix DFU".
        /// </summary>
        public static bool IsUpdateModeAdvertisement(BluetoothLEAdvertisement adv, out char? product)
        {
            product = null;
            bool byManufacturerData = false;
            foreach (var md in adv.ManufacturerData)
            {
                // Entries from other company IDs, or shorter than the three marker bytes, are
                // skipped.
                if (md.CompanyId != 0x000D || md.Data.Length < 3) continue;
                byte[] d = md.Data.ToArray();
                if (d[0] != 0x44 || d[1] != 0x46 || d[2] != 0x55) continue;
                byManufacturerData = true;
                // A fourth byte becomes the product only if OadImage.Products knows it; an unknown
                // code still counts as update mode, with product left null. The loop checks every
                // entry, so a later match overwrites an earlier product.
                if (d.Length >= 4 && OadImage.Products.ContainsKey((char)d[3])) product = (char)d[3];
            }
            // The name check is a fallback that never sets product; a null name is treated as
            // empty, and the comparison is ordinal, so it is case-sensitive.
            return byManufacturerData || (adv.LocalName ?? "").StartsWith("Sysanix DFU", StringComparison.Ordinal);
        }

        public static async Task<UpdateModeDevice> FindUpdateModeDeviceAsync(TimeSpan timeout, CancellationToken ct = default)
        {
            // Returns null without scanning when BleRadioIsolation refuses, the same result as
            // finding nothing.
            if (BleRadioIsolation.Refuse("scan")) return null;
            // Continuations run asynchronously, so the awaiting code does not run inline on the
            // watcher's callback thread.
            var tcs = new TaskCompletionSource<UpdateModeDevice>(TaskCreationOptions.RunContinuationsAsynchronously);
            var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
            watcher.Received += (s, a) =>
            {
                try
                {
                    // TrySetResult keeps the first matching advertisement; later matches are
                    // ignored.
                    if (IsUpdateModeAdvertisement(a.Advertisement, out char? p))
                        tcs.TrySetResult(new UpdateModeDevice(a.BluetoothAddress, p, a.Advertisement.LocalName));
                }
                catch { /* a watcher callback must not throw, and the result is awaited elsewhere */ }
            };
            try { watcher.Start(); } catch (Exception) { return null; }
            try
            {
                // WhenAny does not throw for a cancelled delay: on timeout or caller cancellation
                // the delay finishes first and the method returns null.
                var done = await Task.WhenAny(tcs.Task, Task.Delay(timeout, ct));
                return done == tcs.Task ? tcs.Task.Result : null;
            }
            catch (OperationCanceledException) { return null; }
            finally
            {
                // Runs on every exit after a successful start, so the watcher never keeps
                // scanning.
                try { watcher.Stop(); } catch { }
            }
        }

        public sealed record UpdateModeDevice(ulong Address, char? Product, string Name);

        private sealed class Link : IOtaConnection
        {
            private readonly Action<string> log;
            private BluetoothLEDevice device;
            private GattSession session;
            private readonly List<GattDeviceService> services = new List<GattDeviceService>();
            /// <summary>
            /// Keyed by UUID; if two services expose the same characteristic UUID, only the first
            /// one found is kept and subscribed.
            /// </summary>
            private readonly Dictionary<Guid, GattCharacteristic> chars = new Dictionary<Guid, GattCharacteristic>();
            private readonly HashSet<Guid> serviceIds = new HashSet<Guid>();
            private readonly OtaMailbox<OtaNotification> notifications = new OtaMailbox<OtaNotification>();
            private readonly OtaLatch gone = new OtaLatch();
            /// <summary>
            /// Volatile because the connection-status and disposal paths set it from threads other
            /// than the callers'.
            /// </summary>
            private volatile bool closed;
            /// <summary>
            /// Set with Interlocked.Exchange, so Dispose does its work only once, even when called
            /// from several threads.
            /// </summary>
            private int disposed;

            public Link(Action<string> log) { this.log = log; }
            public string Name { get; private set; }
            public bool IsDisconnected => closed;
            /// <summary>
            /// This includes services whose characteristic discovery failed.
            /// </summary>
            public bool HasService(Guid uuid) => serviceIds.Contains(uuid);
            public bool HasCharacteristic(Guid uuid) => chars.ContainsKey(uuid);

            public async Task OpenAsync(ulong address, CancellationToken ct)
            {
                if (BleRadioIsolation.Refuse("connect"))
                    throw new OadException(OadErrorKind.Transport, "Bluetooth: radio isolated in this process");
                device = await BluetoothLEDevice.FromBluetoothAddressAsync(address).AsTask(ct);
                if (device == null) throw new OadException(OadErrorKind.Transport, "Bluetooth: device not found");
                Name = device.Name;
                // Subscribed before discovery, so a drop during discovery already marks the link
                // closed.
                device.ConnectionStatusChanged += OnConnectionStatusChanged;
                try
                {
                    // The session is optional: any failure other than cancellation is logged and
                    // the open continues. MaintainConnection asks Windows to hold the link open.
                    session = await GattSession.FromDeviceIdAsync(device.BluetoothDeviceId).AsTask(ct);
                    session.MaintainConnection = true;
                }
                catch (Exception e) when (e is not OperationCanceledException) { log("GattSession unavailable: " + e.Message); }
                var services = await device.GetGattServicesAsync(BluetoothCacheMode.Uncached).AsTask(ct);
                if (services.Status != GattCommunicationStatus.Success)
                    throw new OadException(OadErrorKind.Transport, $"Bluetooth: service discovery {services.Status}");
                foreach (var s in services.Services)
                {
                    this.services.Add(s);
                    serviceIds.Add(s.Uuid);
                    var r = await s.GetCharacteristicsAsync(BluetoothCacheMode.Uncached).AsTask(ct);
                    // A service whose characteristics cannot be read stays in services and
                    // serviceIds but adds no characteristics.
                    if (r.Status != GattCommunicationStatus.Success) continue;
                    foreach (var c in r.Characteristics)
                    {
                        if (chars.ContainsKey(c.Uuid)) continue;
                        chars[c.Uuid] = c;
                        c.ValueChanged += OnValueChanged;
                    }
                }
                // Fails only when the device reports not connected and no service was found;
                // having services is enough to go on.
                if (device.ConnectionStatus != BluetoothConnectionStatus.Connected && this.services.Count == 0)
                    throw new OadException(OadErrorKind.Transport, "Bluetooth: not connected");
            }

            private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
            {
                // Only a Disconnected status closes the link; the link never reopens itself.
                if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected) MarkClosed("Bluetooth link dropped");
            }

            private void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
            {
                try
                {
                    // The buffer is copied to a byte array; exceptions are swallowed because they
                    // must not escape a WinRT event handler.
                    byte[] value = args.CharacteristicValue.ToArray();
                    notifications.Push(new OtaNotification(sender.Uuid, value));
                }
                catch { }
            }

            private void MarkClosed(string why)
            {
                // The flag is set first, so new writes fail fast even before waiters are released.
                closed = true;
                notifications.Close(OadException.Disconnected(why));
                gone.Fire();
            }

            private GattCharacteristic Char(Guid uuid)
            {
                if (!chars.TryGetValue(uuid, out var c))
                    throw new OadException(OadErrorKind.Protocol, $"characteristic {uuid} not found");
                return c;
            }

            /// <summary>
            /// Turns a timeout into OadException.Timeout and any other failure, apart from
            /// cancellation and OadException, into a disconnection. With a 2 s timeout the message
            /// reads "took longer than 2000 ms".
            /// </summary>
            private static async Task<T> WithTimeout<T>(Windows.Foundation.IAsyncOperation<T> op, TimeSpan timeout,
                                                        CancellationToken ct, string what)
            {
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                limit.CancelAfter(timeout);
                try { return await op.AsTask(limit.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                { throw OadException.Timeout($"Bluetooth: {what} took longer than {(int)timeout.TotalMilliseconds} ms"); }
                catch (Exception e) when (e is not OperationCanceledException and not OadException)
                { throw OadException.Disconnected("Bluetooth: " + what + " failed: " + e.Message); }
            }

            public async Task EnableNotificationsAsync(Guid characteristic, TimeSpan timeout, CancellationToken ct)
            {
                // A closed link fails at once instead of waiting out a GATT timeout.
                if (closed) throw OadException.Disconnected("link lost");
                var status = await WithTimeout(
                    Char(characteristic).WriteClientCharacteristicConfigurationDescriptorAsync(
                        GattClientCharacteristicConfigurationDescriptorValue.Notify),
                    timeout, ct, "enable notifications");
                // Unreachable is reported as a disconnection, not a protocol error, so callers can
                // tell a lost link from a refused write.
                if (status == GattCommunicationStatus.Unreachable)
                    throw OadException.Disconnected("Bluetooth: device unreachable");
                if (status != GattCommunicationStatus.Success)
                    throw new OadException(OadErrorKind.Protocol, $"CCCD write status {status}");
            }

            public async Task WriteAsync(Guid characteristic, byte[] value, bool withResponse,
                                         TimeSpan timeout, CancellationToken ct)
            {
                if (closed) throw OadException.Disconnected("link lost");
                var result = await WithTimeout(
                    Char(characteristic).WriteValueWithResultAsync(value.AsBuffer(),
                        withResponse ? GattWriteOption.WriteWithResponse : GattWriteOption.WriteWithoutResponse),
                    timeout, ct, "write");
                if (result.Status == GattCommunicationStatus.Unreachable)
                    throw OadException.Disconnected("Bluetooth: device unreachable");
                if (result.Status != GattCommunicationStatus.Success)
                    throw new OadException(OadErrorKind.Protocol, $"write status {result.Status} (protocol error {result.ProtocolError?.ToString() ?? "-"})");
            }

            public Task<OtaNotification> NextNotificationAsync(TimeSpan timeout, CancellationToken ct)
                => notifications.NextAsync(timeout, ct);

            public Task<bool> AwaitDisconnectAsync(TimeSpan timeout, CancellationToken ct)
                => gone.WaitAsync(timeout, ct);

            /// <summary>
            /// Deliberately does nothing for this transport.
            /// </summary>
            public void RequestFastConnection() { }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref disposed, 1) == 1) return;
                closed = true;
                foreach (var c in chars.Values)
                {
                    // Handlers come off before the dictionary is cleared, so late notifications
                    // stop reaching the mailbox.
                    try { c.ValueChanged -= OnValueChanged; } catch { }
                }
                chars.Clear();
                foreach (var s in services)
                {
                    try { s.Dispose(); } catch { }
                }
                services.Clear();
                // Release the session before the device.
                try
                {
                    // MaintainConnection is switched off before the session is disposed, so the
                    // session no longer asks Windows to keep the link up.
                    if (session != null) { session.MaintainConnection = false; session.Dispose(); }
                }
                catch { }
                session = null;
                if (device != null)
                {
                    try { device.ConnectionStatusChanged -= OnConnectionStatusChanged; } catch { }
                    try { device.Dispose(); } catch { }
                    device = null;
                }
                // Closing the mailbox and firing the latch wake anyone still waiting for a
                // notification or a disconnect.
                notifications.Close(OadException.Disconnected("closed"));
                gone.Fire();
            }
        }
    }
}
