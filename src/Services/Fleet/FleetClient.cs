/*
 * Pairs this PC with a Fleet server, keeps the resulting device link encrypted on disk, and sends
 * status, charge events and dashboard requests with that link's credentials. `Pair` validates the
 * code, posts it with a persistent installation id, checks the returned registration and then
 * saves it through `IFleetLinkProtection`. `LoadLink` reads the link back and rejects stored API
 * addresses that `FleetEndpoints` does not allow. Most calls go through `Post`, which adds the
 * device key, turns a 401 on a linked call into a revoked `FleetException` and maps server error
 * codes to user messages.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;

namespace ZenbeTro.Services.Fleet;

internal sealed partial class FleetClient : IDisposable
{
    internal const string Dashboard = "https://fleet-portal.example/fleet/";
    internal const string Host = "fleet-portal.example";
    internal static readonly string[] Capabilities =
        ["charge_limit", "allowed_charge_drop", "charging_scheduler_enabled", "buffered_discharge_while_paused"];
    internal static string Version { get; } =
        typeof(FleetClient).Assembly.GetName().Version?.ToString(3) ?? "1.5.7";
    internal static string DefaultFolder { get; } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenbeTro", "fleet");

    private readonly HttpClient http;
    private readonly string folder;
    private readonly IFleetLinkProtection protection;

    /// <summary>
    /// Talks to the production API and stores files in the per-user local application data folder.
    /// </summary>
    internal FleetClient() : this(FleetEndpoints.Production) { }

    internal FleetClient(Uri api) : this(new HttpClient { BaseAddress = api }, DefaultFolder) { }

    /// <summary>
    /// Tests or callers can supply their own HttpClient, folder and protection; without a
    /// protection, Windows data protection is used. Dispose disposes the given HttpClient as well.
    /// </summary>
    internal FleetClient(HttpClient http, string folder, IFleetLinkProtection? protection = null)
    {
        this.http = http;
        this.folder = folder;
        this.protection = protection ?? new DpapiLinkProtection();
    }

    private string LinkFile => Path.Combine(folder, "link.dpapi");

    /// <summary>
    /// Returns null when no link file exists or when the stored API address is not allowed. A null
    /// ApiBase counts as production and is accepted. The decrypted JSON buffer is zeroed once
    /// deserialization finishes.
    /// </summary>
    internal async Task<FleetLink?> LoadLink()
    {
        if (!File.Exists(LinkFile)) return null;
        var encrypted = await File.ReadAllBytesAsync(LinkFile);
        var bytes = await protection.UnprotectAsync(encrypted);
        try
        {
            var link = JsonSerializer.Deserialize<FleetLink>(bytes);
            return link?.ApiBase is null || FleetEndpoints.IsAllowed(link.ApiBase) ? link : null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Only the link file is deleted; the installation id file is left, so a later pairing reuses
    /// the same id.
    /// </summary>
    internal void ForgetLink() => File.Delete(LinkFile);

    /// <summary>
    /// The link is saved only after the server's reply has passed every check in RequestPairing.
    /// RequestPairing also creates the folder that SaveLink writes into.
    /// </summary>
    internal async Task<FleetLink> Pair(string code, CancellationToken cancellation, Uri? api = null)
    {
        var link = await RequestPairing(code, cancellation, api);
        await SaveLink(link);
        return link;
    }

    internal async Task<FleetLink> RequestPairing(string code, CancellationToken cancellation, Uri? api = null)
    {
        // The code is normalized first, so " ab3k7xqz " is accepted as "AB3K7XQZ". Any code that
        // is not eight characters from the listed alphabet is rejected before any network call.
        code = (code ?? "").Trim().ToUpperInvariant();
        if (code.Length != 8 || Array.Exists(code.ToCharArray(), c => !"ABCDEFGHJKLMNPQRSTUVWXYZ23456789".Contains(c)))
        {
            throw new FleetException("Enter the eight-character pairing code from the Fleet dashboard.");
        }
        Directory.CreateDirectory(folder);
        var idFile = Path.Combine(folder, "installation");
        // The installation id is 32 random bytes written as 64 hex characters. It is created once
        // and then reused on every pairing.
        if (!File.Exists(idFile))
        {
            await File.WriteAllTextAsync(idFile, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), cancellation);
        }
        var installation = (await File.ReadAllTextAsync(idFile, cancellation)).Trim().ToLowerInvariant();
        var body = new { token = code, platform = "windows", command_transport = "poll", fcm_token = installation, manufacturer = "Windows", model = Environment.MachineName, agent_version = Version, capabilities = Capabilities };
        var json = await Post("pair", body, null, cancellation, api);
        // A server that answers with any transport other than poll cannot drive this client, so
        // pairing stops here.
        if (ReadString(json, "command_transport") != "poll")
        {
            throw new FleetException("Fleet on this server does not support pairing Windows yet.");
        }
        var link = new FleetLink(ReadString(json, "device_id"), ReadString(json, "device_key"),
            ReadString(json, "name") ?? Environment.MachineName, StoredApi(api));
        // DeviceId must parse as a GUID and DeviceKey must be exactly 64 hex digits, because later
        // requests send both as headers.
        if (!Guid.TryParse(link.DeviceId, out _) || link.DeviceKey?.Length != 64 ||
            Array.Exists(link.DeviceKey!.ToCharArray(), c => !Uri.IsHexDigit(c)))
        {
            throw new FleetException("Fleet returned an incomplete registration.");
        }
        return link;
    }

    /// <summary>
    /// The encrypted bytes go to a temporary file, which is then moved over link.dpapi. A reader
    /// therefore sees either the old link or the new one, never a partly written file. The
    /// plaintext JSON is zeroed even if encryption fails.
    /// </summary>
    internal async Task SaveLink(FleetLink link)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(link);
        try
        {
            var protectedBytes = await protection.ProtectAsync(json);
            var temp = LinkFile + ".tmp";
            await File.WriteAllBytesAsync(temp, protectedBytes);
            File.Move(temp, LinkFile, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
        }
    }

    /// <summary>
    /// The caller's dictionary is changed in place: device_id is added or overwritten before it is
    /// posted.
    /// </summary>
    internal Task<JsonElement> Status(FleetLink link, Dictionary<string, object?> body, CancellationToken cancellation)
    {
        body["device_id"] = link.DeviceId;
        return Post("status", body, link, cancellation);
    }

    /// <summary>
    /// Throws unless the returned token passes FleetDashboardSession.IsSessionToken, so callers
    /// always get a valid-looking token.
    /// </summary>
    internal async Task<string> CreateDashboardSession(FleetLink link, CancellationToken cancellation)
    {
        var json = await Post("sessions/create", new { }, link, cancellation);
        var token = ReadString(json, "token");
        if (!FleetDashboardSession.IsSessionToken(token))
        {
            throw new FleetException("Sysanix Fleet did not return a dashboard session.");
        }
        return token!;
    }

    /// <summary>
    /// Unlike Post, this sends a GET and sends both the device id and device key headers.
    /// </summary>
    internal async Task<FleetSummaryCounts> DeviceSummary(FleetLink link, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Target("devices", ApiOf(link)));
        request.Headers.Add("X-Sysanix-Device-Id", link.DeviceId);
        request.Headers.Add("X-Sysanix-Device-Key", link.DeviceKey);
        using var response = await http.SendAsync(request, cancellation);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new FleetException("This PC was removed from Fleet. Pair it again to reconnect.", revoked: true);
        }
        // The request URI after the response is checked against the link's host, or the production
        // host when the link has none, and must use https. If the final target ends up on another
        // host or on plain http, the result is rejected.
        var sentTo = response.RequestMessage?.RequestUri;
        if (!response.IsSuccessStatusCode || sentTo is null ||
            sentTo.Host != (ApiOf(link) ?? FleetEndpoints.Production).Host || sentTo.Scheme != Uri.UriSchemeHttps)
        {
            throw new FleetException("Fleet could not load the device list.");
        }
        JsonElement json;
        try
        {
            json = await response.Content.ReadFromJsonAsync<JsonElement>(cancellation);
        }
        catch (JsonException)
        {
            throw new FleetException("Fleet returned an unreadable response.");
        }
        return FleetSummaryCounts.From(json);
    }

    /// <summary>
    /// Returns the raw HTTP status code and never reads the body or throws for 401, so the caller
    /// decides how to handle each status.
    /// </summary>
    internal async Task<int> ChargeEvents(FleetLink link, IReadOnlyList<Dictionary<string, object>> events, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Target("charge-events", ApiOf(link)))
        {
            Content = JsonContent.Create(new Dictionary<string, object>
            {
                ["device_id"] = link.DeviceId,
                ["events"] = events,
            })
        };
        request.Headers.Add("X-Sysanix-Device-Key", link.DeviceKey);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        return (int)response.StatusCode;
    }

    private async Task<JsonElement> Post(string path, object body, FleetLink? link, CancellationToken cancellation, Uri? api = null)
    {
        // When api is given (pairing against a specific server) it takes precedence over the
        // link's stored address. When both are null, the path stays relative to the HttpClient
        // BaseAddress.
        using var request = new HttpRequestMessage(HttpMethod.Post, Target(path, api ?? ApiOf(link))) { Content = JsonContent.Create(body) };
        if (link is not null)
        {
            request.Headers.Add("X-Sysanix-Device-Key", link.DeviceKey);
            // Of the calls routed through Post, only dashboard session creation also needs the
            // device id header.
            if (path == "sessions/create")
            {
                request.Headers.Add("X-Sysanix-Device-Id", link.DeviceId);
            }
        }
        using var response = await http.SendAsync(request, cancellation);
        // A 401 means revocation only on an authenticated call. During pairing there is no link,
        // so a 401 falls through to the normal error mapping.
        if (response.StatusCode == HttpStatusCode.Unauthorized && link is not null)
        {
            throw new FleetException("This PC was removed from Fleet. Pair it again to reconnect.", revoked: true);
        }
        JsonElement json;
        try
        {
            json = await response.Content.ReadFromJsonAsync<JsonElement>(cancellation);
        }
        catch (JsonException)
        {
            throw new FleetException("Fleet returned an unreadable response.");
        }
        // Success requires both a 2xx status and a literal "ok": true in the body. A 200 without
        // that flag is still treated as an error.
        if (!response.IsSuccessStatusCode || !json.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
        {
            var error = ReadString(json, "error");
            var message = error switch
            {
                "fcm_token_required" => "Fleet on this server does not support pairing Windows yet.",
                "token_invalid" => "This pairing code has expired or was already used. Create a new one in Fleet.",
                "plan_limit" => "Your Fleet account has reached its device limit.",
                _ => "Fleet could not complete the request.",
            };
            throw new FleetException(message);
        }
        return json;
    }

    // Relative target when no API address is given, an absolute one otherwise.
    private static Uri Target(string path, Uri? api) => api is not null ? new Uri(api, path) : new Uri(path, UriKind.Relative);

    private static Uri? ApiOf(FleetLink? link) =>
        string.IsNullOrEmpty(link?.ApiBase) ? null : new Uri(link.ApiBase, UriKind.Absolute);

    // Only an API address other than production gets stored; null stands for production.
    private static string? StoredApi(Uri? api) =>
        api is not null && !FleetEndpoints.SameApi(api, FleetEndpoints.Production) ? api.AbsoluteUri : null;

    /// <summary>
    /// Returns null for a non-object, a missing key or a non-string value such as a number or null,
    /// so callers can compare the result directly.
    /// </summary>
    private static string? ReadString(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public void Dispose() => http.Dispose();
}

internal sealed class DpapiLinkProtection : IFleetLinkProtection
{
    public async Task<byte[]> ProtectAsync(byte[] clear)
    {
        // "LOCAL=user" ties the ciphertext to the current Windows user on this machine.
        // Unprotecting needs no descriptor because the protected data carries it.
        var protectedBuffer = await new DataProtectionProvider("LOCAL=user").ProtectAsync(CryptographicBuffer.CreateFromByteArray(clear));
        CryptographicBuffer.CopyToByteArray(protectedBuffer, out var bytes);
        return bytes;
    }

    public async Task<byte[]> UnprotectAsync(byte[] protectedBytes)
    {
        var clearBuffer = await new DataProtectionProvider().UnprotectAsync(CryptographicBuffer.CreateFromByteArray(protectedBytes));
        CryptographicBuffer.CopyToByteArray(clearBuffer, out var bytes);
        return bytes;
    }
}

internal sealed record FleetSummaryCounts(int Total, int Charging, int Paused, int Unavailable)
{
    /// <summary>
    /// A device counts as unavailable when it is marked stale or disconnected, or when its
    /// last_seen_at is missing or too old. It stays fresh for 900 seconds while charging and 2700
    /// seconds otherwise. For example, with now = 10000 and last_seen_at = 9200, the gap is 800, so
    /// a charging device is fresh and counted as charging. At a gap of 1000 it would be
    /// unavailable, while a non-charging device would still count as paused.
    /// </summary>
    internal static FleetSummaryCounts From(JsonElement json)
    {
        if (json.ValueKind != JsonValueKind.Object || !json.TryGetProperty("devices", out var devices) || devices.ValueKind != JsonValueKind.Array)
        {
            throw new FleetException("Fleet could not load the device list.");
        }
        // The server's own "now" is preferred so that clock skew on this PC does not shift
        // freshness. The local fallback is in seconds, matching last_seen_at.
        var now = ReadNumber(json, "now") ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        int total = 0, charging = 0, paused = 0, unavailable = 0;
        foreach (var device in devices.EnumerateArray())
        {
            total++;
            var isCharging = ReadBool(device, "charging") ?? false;
            // A missing timestamp becomes 0, which the seen > 0 test always treats as not fresh.
            var seen = ReadNumber(device, "last_seen_at") ?? 0;
            var fresh = seen > 0 && now - seen <= (isCharging ? 900 : 2700);
            if (ReadBool(device, "stale") == true || (!fresh || ReadBool(device, "connected") == false))
            {
                unavailable++;
            }
            else if (isCharging)
            {
                charging++;
            }
            else
            {
                paused++;
            }
        }
        return new FleetSummaryCounts(total, charging, paused, unavailable);
    }

    private static double? ReadNumber(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) ? number : null;

    private static bool? ReadBool(JsonElement obj, string key) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(key, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
}

internal sealed class FleetException : Exception
{
    /// <summary>
    /// Revoked is true only when a linked call got a 401, which tells callers to drop the link and
    /// pair again.
    /// </summary>
    public FleetException(string message, bool revoked = false) : base(message) => Revoked = revoked;
    internal bool Revoked { get; }
}
