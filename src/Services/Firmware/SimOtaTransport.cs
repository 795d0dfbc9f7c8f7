/*
 * Connects to the OTA simulator over TCP and presents it as an OTA connection. Each GATT-style
 * operation becomes a newline-terminated JSON command, and each reply is awaited as an event.
 * ConnectAsync opens a SimLink and waits for the "hello" greeting, rejecting a device whose image
 * is "-". It then sends "discover" and records the service and characteristic UUIDs it lists. A
 * background receive loop pushes each parsed line into the link's mailbox, and ExpectAsync drains
 * it, stashing events it is not waiting for so later calls can still find them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ZenbeTro.Services.Firmware;

/// <summary>
/// SimOtaTransport — the line-JSON backend onto the firmware OTA simulator.
/// The simulator speaks a line-buffered JSON protocol whose every device event
/// carries an "ev" field and whose every host command carries an "op" field
/// (hex strings for bytes, 128-bit UUID strings).
/// </summary>
public sealed class SimOtaTransport : IOtaTransport
{
    private readonly string host;
    private readonly int port;

    public SimOtaTransport(string host = "127.0.0.1", int port = 47190)
    {
        this.host = host;
        this.port = port;
    }

    /// <summary>
    /// The timeout is applied separately to the TCP connect, the hello wait and the services wait,
    /// so the whole call can take up to three times it.
    /// </summary>
    public async Task<IOtaConnection> ConnectAsync(ulong address, TimeSpan timeout, CancellationToken ct)
    {
        var link = new SimLink();
        try
        {
            await link.OpenAsync(host, port, timeout, ct);
            var hello = await link.ExpectAsync("hello", timeout, null, ct);
            if ((string?)hello["image"] == "-")
                throw new OadException(OadErrorKind.Transport, "simulated device is asleep (no valid image)");
            var name = (string?)hello["name"];
            // An empty name becomes null, so Name reports no name rather than "".
            link.DeviceName = string.IsNullOrEmpty(name) ? null : name;
            link.DeviceAddress = (string?)hello["addr"];
            await link.SendAsync(new JsonObject { ["op"] = "discover" }, ct);
            var services = await link.ExpectAsync("services", timeout, null, ct);
            // If "services" is missing or not an array, both sets stay empty and every HasService
            // and HasCharacteristic check returns false.
            if (services["services"] is JsonArray svcs)
            {
                foreach (var node in svcs)
                {
                    var su = node?["uuid"] as JsonValue;
                    if (su != null) link.Services.Add(OadUuids.Parse((string)su));
                    if (node?["chars"] is JsonArray chars)
                        foreach (var c in chars)
                        {
                            var cu = c?["uuid"] as JsonValue;
                            if (cu != null) link.Chars.Add(OadUuids.Parse((string)cu));
                        }
                }
            }
            return link;
        }
        catch { link.Dispose(); throw; }
    }

    /// <summary>Out-of-band simulator control, independent of any OTA session.</summary>
    public async Task<JsonObject?> SimCommandAsync(string cmd, int? n = null, CancellationToken ct = default)
    {
        var link = new SimLink();
        try
        {
            // Each step here has its own fixed 5 s limit, independent of any session timeout.
            await link.OpenAsync(host, port, TimeSpan.FromSeconds(5), ct);
            await link.ExpectAsync("hello", TimeSpan.FromSeconds(5), null, ct);
            var o = new JsonObject { ["op"] = "sim", ["cmd"] = cmd };
            if (n != null) o["n"] = n.Value;
            await link.SendAsync(o, ct);
            // Only "state" waits for a reply; every other command returns null as soon as it is
            // sent, with no confirmation.
            if (cmd == "state") return await link.ExpectAsync("state", TimeSpan.FromSeconds(5), null, ct);
            return null;
        }
        finally { link.Dispose(); }
    }

    private sealed class SimLink : IOtaConnection
    {
        private TcpClient? client;
        private NetworkStream? stream;
        /// <summary>
        /// Filled by ReceiveLoop on a background task and drained only through ExpectAsync.
        /// </summary>
        private readonly OtaMailbox<JsonObject> events = new();
        private readonly OtaLatch gone = new();
        /// <summary>
        /// Events that arrived while a different event was awaited, kept in arrival order. It is a
        /// plain List with no lock of its own.
        /// </summary>
        private readonly List<JsonObject> stash = new();
        /// <summary>
        /// Serialises writes so bytes of two concurrent commands cannot interleave within the
        /// stream.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new(1, 1);
        /// <summary>
        /// Written by the receive loop's task and read by callers on other threads.
        /// </summary>
        private volatile bool closed;

        public string? DeviceName;
        public string? DeviceAddress;
        public string? Name => DeviceName;
        public readonly HashSet<Guid> Services = new();
        public readonly HashSet<Guid> Chars = new();
        public bool IsDisconnected => closed;

        public bool HasService(Guid uuid) => Services.Contains(uuid);
        public bool HasCharacteristic(Guid uuid) => Chars.Contains(uuid);
        public void RequestFastConnection() { /* no radio behind the simulator */ }

        public async Task OpenAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
        {
            client = new TcpClient { NoDelay = true };
            // The linked source stops the connect on either caller cancellation or the timeout.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout);
            try { await client.ConnectAsync(host, port, limit.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new OadException(OadErrorKind.Transport, "simulator: connect timed out"); }
            catch (SocketException e) { throw new OadException(OadErrorKind.Transport, "simulator: " + e.Message); }
            stream = client.GetStream();
            // Started only after the stream is assigned, because the loop dereferences it at once.
            _ = Task.Run(ReceiveLoop);
        }

        private async Task ReceiveLoop()
        {
            try
            {
                // leaveOpen keeps the stream alive when the reader is disposed; closing the client
                // in Dispose ends it instead.
                using var reader = new StreamReader(stream!, Encoding.UTF8, false, 65536, leaveOpen: true);
                while (true)
                {
                    var line = await reader.ReadLineAsync();
                    if (line == null) break;
                    try
                    {
                        // Non-object JSON is dropped and malformed lines are ignored, so one bad
                        // line does not end the link.
                        if (JsonNode.Parse(line) is JsonObject o) events.Push(o);
                    }
                    catch (JsonException) { /* ignore */ }
                }
            }
            catch (Exception) { /* connection gone */ }
            // Reached on end of stream or any read error, including the one caused when Dispose
            // closes the client.
            MarkClosed("simulator link closed");
        }

        private void MarkClosed(string why)
        {
            closed = true;
            // Hands the mailbox a Disconnected error and fires the latch that AwaitDisconnectAsync
            // waits on.
            events.Close(OadException.Disconnected(why));
            gone.Fire();
        }

        public async Task SendAsync(JsonObject o, CancellationToken ct)
        {
            // Checked before taking the lock; a link lost after this point surfaces as a write
            // error below.
            if (closed) throw OadException.Disconnected("link lost");
            var data = Encoding.UTF8.GetBytes(o.ToJsonString() + "\n");
            await sendLock.WaitAsync(ct);
            try { await stream!.WriteAsync(data, ct); }
            catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException)
            { throw OadException.Disconnected("send failed: " + e.Message); }
            finally { sendLock.Release(); }
        }

        private static bool Matches(JsonObject e, string ev, Guid? uuid)
        {
            if ((string?)e["ev"] != ev) return false;
            if (!uuid.HasValue) return true;
            var u = e["uuid"] as JsonValue;
            // When a UUID is requested, an event without a "uuid" field never matches.
            return u != null && OadUuids.Parse((string)u) == uuid.Value;
        }

        public async Task<JsonObject> ExpectAsync(string ev, TimeSpan timeout, Guid? uuid, CancellationToken ct)
        {
            // The deadline is fixed once, so stashed mismatches do not extend the wait. For
            // example, with 2000 ms and a mismatch at 1500 ms, the next NextAsync gets only the
            // remaining 500 ms.
            var end = DateTime.UtcNow + timeout;
            while (true)
            {
                // The stash is searched first, and the oldest matching event wins. For example, a
                // notify stashed while awaiting write_rsp is returned by the next
                // NextNotificationAsync.
                var i = stash.FindIndex(e => Matches(e, ev, uuid));
                if (i >= 0) { var m = stash[i]; stash.RemoveAt(i); return m; }
                var remaining = end - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero)
                    throw OadException.Timeout($"simulator: no {ev} within {(int)timeout.TotalMilliseconds} ms");
                JsonObject received;
                try { received = await events.NextAsync(remaining, ct); }
                catch (OadException x) when (x.Kind == OadErrorKind.Timeout)
                { throw OadException.Timeout($"simulator: no {ev} within {(int)timeout.TotalMilliseconds} ms"); }
                if (Matches(received, ev, uuid)) return received;
                stash.Add(received);
            }
        }

        /// <summary>
        /// A missing or non-integer status counts as 0, which the callers treat as success.
        /// </summary>
        private static int Status(JsonObject r) =>
            r["status"] is JsonValue v && v.TryGetValue(out int s) ? s : 0;

        public async Task EnableNotificationsAsync(Guid characteristic, TimeSpan timeout, CancellationToken ct)
        {
            await SendAsync(new JsonObject
            {
                ["op"] = "cccd", ["uuid"] = characteristic.ToString(), ["enable"] = true,
            }, ct);
            var rsp = await ExpectAsync("cccd_rsp", timeout, characteristic, ct);
            if (Status(rsp) != 0)
                throw new OadException(OadErrorKind.Protocol, $"CCCD write status {Status(rsp)}");
        }

        public async Task WriteAsync(Guid characteristic, byte[] value, bool withResponse, TimeSpan timeout, CancellationToken ct)
        {
            await SendAsync(new JsonObject
            {
                ["op"] = "write", ["uuid"] = characteristic.ToString(),
                ["data"] = OtaHex.ToHex(value), ["rsp"] = withResponse,
            }, ct);
            // A write without response returns once sent, with no device confirmation.
            if (withResponse)
            {
                var rsp = await ExpectAsync("write_rsp", timeout, characteristic, ct);
                if (Status(rsp) != 0)
                    throw new OadException(OadErrorKind.Protocol, $"write status {Status(rsp)}");
            }
        }

        public async Task<OtaNotification> NextNotificationAsync(TimeSpan timeout, CancellationToken ct)
        {
            // Takes the next notify from any characteristic; the caller checks the UUID in the
            // result.
            var ev = await ExpectAsync("notify", timeout, null, ct);
            var data = OtaHex.FromHex((string?)ev["data"]);
            var uuid = (string?)ev["uuid"];
            // Fails when "data" or "uuid" is absent or FromHex yields null.
            if (data == null || uuid == null) throw new OadException(OadErrorKind.Protocol, "bad notify event");
            return new OtaNotification(OadUuids.Parse(uuid), data);
        }

        public Task<bool> AwaitDisconnectAsync(TimeSpan timeout, CancellationToken ct) =>
            gone.WaitAsync(timeout, ct);

        public void Dispose()
        {
            // Returns early only once Dispose has already run. If the receive loop closed first,
            // the client is still non-null and gets closed here.
            if (closed && client == null) return;
            closed = true;
            try { client?.Close(); } catch { }
            client = null;
            events.Close(OadException.Disconnected("closed"));
            gone.Fire();
        }
    }
}
