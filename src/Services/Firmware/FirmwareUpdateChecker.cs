using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ZenbeTro.Services;

namespace ZenbeTro.Services.Firmware
{
    /// <summary>
    /// Ties the OAD pieces together: notices a Sysanix's firmware versions, asks the
    /// server, tells the user, and sends back what was installed.
    /// </summary>
    public sealed class FirmwareUpdateChecker
    {
        public static FirmwareUpdateChecker Instance { get; } = new FirmwareUpdateChecker();

        // How long to sit on an answer before asking again.
        private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(12);

        public const ulong SimAddress = 212205442170881UL;

        // --- configuration -------------------------------------------------

        private readonly string path;

        private FirmwareUpdateChecker(string directory = null)
        {
            string dir = directory ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenbeTro");
            path = Path.Combine(dir, "firmware_update.json");
        }

        private readonly object fileLock = new object();

        /// <summary>
        /// An environment variable, trimmed, takes precedence over the same key in the state file.
        /// A blank variable counts as unset.
        /// </summary>
        private string Switch(string key)
        {
            string env = Environment.GetEnvironmentVariable(key);
            if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
            lock (fileLock) return Str(Load()[key]);
        }

        public bool UseSimulator => false;

        public IOtaTransport MakeTransport()
        {
            if (UseSimulator)
            {
                string host = Switch("OTA_SIMULATOR_HOST") ?? "127.0.0.1";
                int port;
                // Falls back to port 47190 when the setting is missing or not an integer.
                port = int.TryParse(Switch("OTA_SIMULATOR_PORT"), out port) ? port : 47190;
                return new SimOtaTransport(host, port);
            }
            return new WinRtOtaTransport(Log);
        }

        public OtaServer Server()
        {
            string url = Switch("OTA_SERVER_URL");
            return new OtaServer(string.IsNullOrWhiteSpace(url) ? "https://ota-server.example/" : url,
                                 "ZenbeTro/" + AppVersion);
        }

        /// <summary>The app's version, without the build metadata after the '+'.</summary>
        public static string AppVersion
        {
            get
            {
                string raw = Assembly.GetExecutingAssembly()
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion;
                // Example: "1.4.2+abc123" becomes "1.4.2". Without the attribute it uses the
                // assembly version, and without that an empty string.
                return raw?.Split('+')[0] ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
            }
        }

        // --- notices a Sysanix ---------------------------------------------

        /// <summary>Raised on a background thread when there may be an update to show.</summary>
        public event Action<OtaServer.Release> NotifyRequested;

        private long latestOadiReply;
        private readonly SemaphoreSlim lookup = new SemaphoreSlim(1);

        /// <summary>Called for every Sysanix-Control-OADI-Reply.</summary>
        public void OnOadiReply(string text, ulong address, string name)
        {
            // Ignored while an install runs, and for address 0, which gives no device to key the
            // state on.
            if (FirmwareUpdateGate.IsUpdating || address == 0) return;
            OadInfo info;
            // An unparsable reply is dropped without touching the saved state.
            try { info = OadInfo.Parse(text); } catch { return; }
            string clean = OadInfo.Clean(text);
            // Only the newest reply counts.
            long reply = Interlocked.Increment(ref latestOadiReply);

            // Runs off the caller's thread. Errors are logged here because nothing awaits the
            // task.
            _ = Task.Run(async () =>
            {
                try { await HandleOadiAsync(clean, info, address, name, reply); }
                catch (Exception ex) { Log("firmware check failed: " + ex.Message); }
            });
        }

        /// <summary>
        /// Runs one at a time behind the lookup semaphore, so two replies never check or write the
        /// state for the same device at once. A reply that was overtaken while it waited is dropped
        /// after it gets the semaphore, not before.
        /// </summary>
        private async Task HandleOadiAsync(string text, OadInfo info, ulong address, string name, long reply)
        {
            await lookup.WaitAsync();
            try
            {
                // Drop every reply but the newest.
                if (reply != Interlocked.Read(ref latestOadiReply) || FirmwareUpdateGate.IsUpdating) return;
                string mac = OtaMac.FromAddress(address);
                Update(s =>
                {
                    // A missing version reads as null, which never equals info.Version, so the
                    // first reply from a new device always resets its cached check, release and
                    // notice.
                    if (Int(s["version_" + mac]) != info.Version)
                    {
                        // A new version to ask about, and so to notify about again.
                        s.Remove("checked_at_" + mac);
                        s.Remove("notified_release_" + mac);
                        s.Remove("release_" + mac);
                        s["version_" + mac] = info.Version;
                    }
                    s["mac"] = mac;
                    s["address"] = address.ToString();
                    s["oadi"] = text;
                    s["seen_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    if (!string.IsNullOrEmpty(name)) s["name"] = name;
                });
                Log($"{mac} reports {info}");
                RaisePending();

                if (!info.SupportsDfu) return;

                // A device never checked reads as 0, so its first reply always leads to a check.
                long last = Long(Get("checked_at_" + mac)) ?? 0;
                // Asks the server at most once every 12 hours per device. Example: checked at
                // 1000, now 40000: 39000 is less than 43200, so the cached answer stands.
                if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - last < (long)CheckEvery.TotalSeconds) return;
                try { await CheckAsync(mac, info, true, CancellationToken.None, reply); }
                catch (Exception ex) { Log("update check failed: " + ex.Message); }
            }
            finally { lookup.Release(); }
        }

        // --- what we know --------------------------------------------------

        /// <summary>
        /// The last Sysanix spoken to, so there is something to say before the device
        /// connects. Null before any device has been seen.
        /// </summary>
        public Known LastKnown()
        {
            lock (fileLock)
            {
                var state = Load();
                string mac = Str(state["mac"]);
                string oadi = Str(state["oadi"]);
                if (mac == null || oadi == null) return null;
                OadInfo info;
                try { info = OadInfo.Parse(oadi); } catch { return null; }
                // An unparsable address leaves 0.
                ulong.TryParse(Str(state["address"]), out var address);
                return new Known(mac, address, info,
                    DateTimeOffset.FromUnixTimeSeconds(Long(state["seen_at"]) ?? 0).UtcDateTime,
                    Str(state["name"]));
            }
        }

        public sealed record Known(string Mac, ulong Address, OadInfo Info, DateTime SeenAt, string Name);

        // --- asking the server ---------------------------------------------

        /// <summary>
        /// Asks the server whether the known charger can take an update. A null result also
        /// clears a cached one which has since been withdrawn.
        ///
        /// When <paramref name="reply"/> is given, the answer is only stored while that reply
        /// is still the newest and the same device is still connected.
        /// </summary>
        public async Task<OtaServer.Release> CheckAsync(string mac, OadInfo info, bool notify = false,
                                                        CancellationToken ct = default, long? reply = null)
        {
            if (info.Product == null)
                throw new OadException(OadErrorKind.Protocol, "Unknown Sysanix product in firmware information");

            // If an earlier install could not be reported (no connection, server down),
            // send it now, so the server's record of what is running catches up.
            await SendPendingReportsAsync();

            // The update server is asked on every call. Only storing the answer below depends on
            // the reply still being current.
            OtaServer.Release release = await Server()
                .CheckAsync(info.Product.Value, info.Version, mac, AppVersion, false, ct);

            // Keep the answer only for the newest reply, from the device still connected.
            if (reply != null &&
                (reply.Value != Interlocked.Read(ref latestOadiReply) ||
                 App.BluetoothEngine?.IsConnected != true ||
                 App.GetCurrentDeviceAddressAsULong() != LastKnown()?.Address ||
                 FirmwareUpdateGate.IsUpdating))
                return release;

            // A null release removes the cached one, so a release the server has withdrawn stops
            // showing in the badge.
            Update(s =>
            {
                s["checked_at_" + mac] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (release != null) s["release_" + mac] = release.ToJson();
                else s.Remove("release_" + mac);
            });
            RaisePending();

            // notified_release_ remembers the release id, so the user is told once per release. It
            // is cleared only when the device reports a different version.
            if (release != null && notify && Int(Get("notified_release_" + mac)) != release.Id)
            {
                // Marked before the event is raised, so a handler that throws does not cause a
                // second notice on the next check.
                Update(s => s["notified_release_" + mac] = release.Id);
                Log($"version {release.Version} is ready for {mac}, notifying");
                NotifyRequested?.Invoke(release);
            }
            return release;
        }

        /// <summary>The release available for one device, from the cache.</summary>
        public OtaServer.Release CachedRelease(string mac) => OtaServer.Release.FromJson(Get("release_" + mac));

        /// <summary>Drops the cached release and check time for a charger once it has been updated.</summary>
        public void Forget(string mac)
        {
            Update(s =>
            {
                s.Remove("release_" + mac);
                s.Remove("checked_at_" + mac);
            });
            RaisePending();
        }

        // --- the badge -------------------------------------------------------

        /// <summary>
        /// The newest version a cached release reports for the current charger, when it
        /// is newer than what the device reports. This is what the badge means.
        /// </summary>
        public int? PendingVersion()
        {
            var known = LastKnown();
            if (known == null || !known.Info.SupportsDfu) return null;
            var cached = CachedRelease(known.Mac);
            // The badge shows only for a release strictly newer than the running version. An equal
            // or older cached release shows nothing.
            return cached != null && cached.Version > known.Info.Version ? cached.Version : null;
        }

        private void RaisePending()
        {
            // Handler errors are caught so a failing badge update cannot abort the firmware check
            // that raised it.
            try { PendingChanged?.Invoke(PendingVersion()); }
            catch (Exception ex) { Log("badge update failed: " + ex.Message); }
        }

        /// <summary>Updated from any thread: possibly a firmware check on a background one.</summary>
        public event Action<int?> PendingChanged;

        /// <summary>
        /// Waits briefly (and passively) for a Sysanix in OTA update mode, so the app can
        /// recover when it starts while one is there. Null if none is nearby.
        /// </summary>
        public async Task<Interrupted> FindInterruptedUpdateAsync(TimeSpan timeout, CancellationToken ct = default)
        {
            if (UseSimulator || FirmwareUpdateGate.IsUpdating) return null;
            var device = await WinRtOtaTransport.FindUpdateModeDeviceAsync(timeout, ct);
            if (device == null) return null;
            var known = LastKnown();
            // Only when it is the same charger this app last saw; otherwise the known
            // version and name do not belong to it.
            if (known != null && known.Address != device.Address) known = null;
            string mac = OtaMac.FromAddress(device.Address);
            Log($"found a Sysanix in update mode ({mac}, product {device.Product?.ToString() ?? "?"})");
            // The product the device advertises wins over the one last seen in a reply.
            return new Interrupted(device.Address, device.Product ?? known?.Info.Product, mac,
                known?.Info.Version ?? 0, known?.Name);
        }

        public sealed record Interrupted(ulong Address, char? Product, string Mac, int KnownVersion, string Name);

        /// <summary>
        /// The release to put on a device whose running version cannot be read (0). A
        /// fresh check is made first; then the cached release.
        /// </summary>
        public async Task<OtaServer.Release> RecoveryReleaseAsync(Interrupted device, CancellationToken ct)
        {
            if (device.Product == null) return null;
            try
            {
                // Version 0 asks for any release for the product, because the running version
                // cannot be read.
                var fresh = await Server().CheckAsync(device.Product.Value, 0, device.Mac, AppVersion, true, ct);
                if (fresh != null) return fresh;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Log("recovery check failed: " + ex.Message); }
            return CachedRelease(device.Mac);
        }

        /// <summary>Raised when the launch scan finds a Sysanix in update mode.</summary>
        public event Action InterruptedUpdateFound;

        private DateTime lastInterruptedLook = DateTime.MinValue;

        /// <summary>
        /// Looks once for a Sysanix already waiting in OTA mode (an install interrupted
        /// when the app was closed) and raises <see cref="InterruptedUpdateFound"/> if
        /// one is there. A one-minute cooldown keeps repeated calls from rescanning.
        /// </summary>
        public void LookForInterruptedUpdate()
        {
            // Not locked: the one-minute cooldown limits repeat scans, but it does not stop two
            // threads from both passing the check at once.
            if (DateTime.UtcNow - lastInterruptedLook < TimeSpan.FromMinutes(1) || FirmwareUpdateGate.IsUpdating) return;
            lastInterruptedLook = DateTime.UtcNow;
            _ = Task.Run(async () =>
            {
                try
                {
                    var device = await FindInterruptedUpdateAsync(TimeSpan.FromSeconds(4));
                    if (device == null) return;
                    Log("opening the update window for the Sysanix in update mode");
                    InterruptedUpdateFound?.Invoke();
                }
                catch (Exception ex) { Log("update-mode scan failed: " + ex.Message); }
            });
        }

        // --- reporting ---------------------------------------------------

        /// <summary>Tells the server how an install went; queues the report if it cannot be sent.</summary>
        public async Task<bool> ReportAsync(string mac, char product, int fromVersion,
                                            OtaServer.Release release, bool ok, string error)
        {
            // No MAC, no report: the server cannot attribute one.
            if (!OtaMac.IsValid(mac)) return true;
            var server = Server();
            string json = server.ReportJson(mac, product, fromVersion, release, ok, error);
            if (await server.SendReportAsync(json)) return true;

            Update(s =>
            {
                var queue = s["pending_reports"] as JsonArray ?? new JsonArray();
                queue.Add(json);
                while (queue.Count > 20) queue.RemoveAt(0);
                s["pending_reports"] = queue;
            });
            return false;
        }

        /// <summary>Sends any reports that could not be delivered earlier. Safe to call often.</summary>
        public async Task SendPendingReportsAsync()
        {
            // Reads a copy of the queue. Reports queued while these are being sent are lost when
            // the remainder is written back.
            var queue = Get("pending_reports") as JsonArray;
            var items = (queue?.Select(Str).Where(x => x != null).ToList()) ?? new List<string>();
            if (items.Count == 0) return;
            var server = Server();
            var left = new List<string>();
            foreach (string json in items)
                if (!await server.SendReportAsync(json)) left.Add(json);
            // Keeps only the reports that failed, in their original order.
            Update(s => s["pending_reports"] = new JsonArray(left.Select(x => (JsonNode)x).ToArray()));
        }

        // --- state file ----------------------------------------------------

        private JsonObject state;

        /// <summary>
        /// Loaded once and then kept in memory. A file that is missing, unreadable or not a JSON
        /// object starts an empty state, and the next save replaces it. Callers hold fileLock.
        /// </summary>
        private JsonObject Load()
        {
            if (state != null) return state;
            try { state = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null; }
            catch (Exception ex) { Log("could not read " + path + ": " + ex.Message); }
            return state ?? (state = new JsonObject());
        }

        /// <summary>
        /// Returns a deep copy, so callers can use the node outside the lock without sharing the
        /// cached tree.
        /// </summary>
        private JsonNode Get(string key) { lock (fileLock) return Load()[key]?.DeepClone(); }

        private void Update(Action<JsonObject> change)
        {
            lock (fileLock)
            {
                var s = Load();
                change(s);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    string temp = path + ".tmp";
                    File.WriteAllText(temp, s.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                    File.Move(temp, path, true);
                }
                catch (Exception ex) { Log("could not save " + path + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// These helpers return null for a missing key or a value of another type, instead of
        /// throwing.
        /// </summary>
        private static string Str(JsonNode n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        private static long? Long(JsonNode n) => n is JsonValue v && v.TryGetValue<long>(out var l) ? l : null;
        private static int? Int(JsonNode n) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;

        public static void Log(string m) => Helpers.LoggingHelper.Log("Firmware: " + m);
    }
}
