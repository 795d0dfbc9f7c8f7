using System.Security.Cryptography;
using System.Text.Json;

namespace ZenbeTro.Stubs;

/// <summary>
/// Stands in for the Sysanix Fleet API (<c>https://sysanix.org/api/v1/fleet/</c>) as FleetClient,
/// FleetLinkSession and ChargeEventUploader call it: <c>POST pair</c>, <c>POST status</c>,
/// <c>POST sessions/create</c>, <c>GET devices</c> and <c>POST charge-events</c>. It keeps the
/// pairing codes the dashboard hands out, the paired devices and their keys, the last status of
/// each, the limit the dashboard asks for, and the charge events uploaded. The program accepts only
/// its own https host, so a test reaches this through a handler that rewrites each request to the
/// loopback port.
/// </summary>
public sealed class FleetServer : LoopbackHttpServer
{
    private const string Root = "/api/v1/fleet/";
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly HashSet<string> codes = new();
    private readonly Dictionary<string, Device> devices = new();

    public sealed class Device
    {
        public required string Id { get; init; }
        public required string Installation { get; init; }
        public required string Name { get; init; }
        public string Key { get; set; } = "";
        public bool Revoked { get; set; }
        public JsonElement? LastStatus { get; set; }
        public long LastSeen { get; set; }
        public int? DesiredLimit { get; set; }
        public List<JsonElement> Events { get; } = new();
        public List<string> Sessions { get; } = new();
    }

    /// <summary>A one-time pairing code, as the dashboard shows one.</summary>
    public string CreatePairingCode()
    {
        lock (Gate)
        {
            var code = new string(Enumerable.Range(0, 8).Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]).ToArray());
            codes.Add(code);
            return code;
        }
    }

    /// <summary>A charge limit set on the dashboard, sent with each status answer until the device reports it.</summary>
    public void SetDesiredLimit(string deviceId, int limit)
    {
        lock (Gate) devices[deviceId].DesiredLimit = limit;
    }

    /// <summary>Removes the device from the account, as the dashboard does; its key stops working.</summary>
    public void Revoke(string deviceId)
    {
        lock (Gate) devices[deviceId].Revoked = true;
    }

    public Device Find(string deviceId)
    {
        lock (Gate) return devices[deviceId];
    }

    protected override Response Handle(Request request)
    {
        if (!request.Path.StartsWith(Root, StringComparison.Ordinal)) return NotFound();
        var body = request.Method == "POST" ? request.Json() : null;
        return (request.Method, request.Path[Root.Length..]) switch
        {
            ("POST", "pair") => Pair(body),
            ("POST", "status") => Status(request, body),
            ("POST", "sessions/create") => CreateSession(request),
            ("GET", "devices") => Devices(request),
            ("POST", "charge-events") => ChargeEvents(request, body),
            _ => NotFound(),
        };
    }

    private static string? Text(JsonElement? obj, string key) =>
        obj is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The device a request's key belongs to, or null (an answer of 401).</summary>
    private Device? Authorize(Request request, string? deviceId)
    {
        var key = request.Headers["X-Sysanix-Device-Key"];
        return deviceId is not null && devices.TryGetValue(deviceId, out var device) && !device.Revoked && key == device.Key
            ? device : null;
    }

    private static Response Unauthorized() => JsonAnswer(401, new { ok = false, error = "unauthorized" });

    private Response Pair(JsonElement? body)
    {
        var token = Text(body, "token");
        var installation = Text(body, "fcm_token");
        if (string.IsNullOrEmpty(installation))
            return JsonAnswer(400, new { ok = false, error = "fcm_token_required" });
        if (token is null || !codes.Remove(token))
            return JsonAnswer(400, new { ok = false, error = "token_invalid" });
        // The same installation pairing again keeps its device entry and gets a new key.
        var device = devices.Values.FirstOrDefault(d => d.Installation == installation && !d.Revoked);
        if (device is null)
        {
            device = new Device { Id = Guid.NewGuid().ToString(), Installation = installation, Name = Text(body, "model") ?? "Windows PC" };
            devices[device.Id] = device;
        }
        device.Key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        return JsonAnswer(200, new { ok = true, command_transport = "poll", device_id = device.Id, device_key = device.Key, name = device.Name });
    }

    private Response Status(Request request, JsonElement? body)
    {
        if (Authorize(request, Text(body, "device_id")) is not { } device) return Unauthorized();
        device.LastStatus = body;
        device.LastSeen = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Once the device reports the limit the dashboard asked for, there is nothing left to ask.
        if (device.DesiredLimit is { } wanted && body!.Value.TryGetProperty("charge_limit", out var reported)
            && reported.ValueKind == JsonValueKind.Number && reported.GetInt32() == wanted)
            device.DesiredLimit = null;
        return device.DesiredLimit is { } limit
            ? JsonAnswer(200, new { ok = true, desired_limit = limit })
            : JsonAnswer(200, new { ok = true });
    }

    private Response CreateSession(Request request)
    {
        if (Authorize(request, request.Headers["X-Sysanix-Device-Id"]) is not { } device) return Unauthorized();
        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        device.Sessions.Add(token);
        return JsonAnswer(200, new { ok = true, token });
    }

    private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private Response Devices(Request request)
    {
        if (Authorize(request, request.Headers["X-Sysanix-Device-Id"]) is null) return Unauthorized();
        var list = devices.Values.Where(d => !d.Revoked).Select(d => new
        {
            charging = d.LastStatus is { } s && s.TryGetProperty("charging", out var c) && c.ValueKind == JsonValueKind.True,
            last_seen_at = d.LastSeen,
            connected = d.LastStatus is { } t && t.TryGetProperty("connected", out var k) && k.ValueKind == JsonValueKind.True,
        }).ToList();
        return JsonAnswer(200, new { now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), devices = list });
    }

    private Response ChargeEvents(Request request, JsonElement? body)
    {
        if (Authorize(request, Text(body, "device_id")) is not { } device) return Unauthorized();
        if (!body!.Value.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array)
            return JsonAnswer(400, new { ok = false, error = "bad_request" });
        foreach (var e in events.EnumerateArray())
        {
            // An event sent again (same time and kind) is kept once.
            var at = e.TryGetProperty("at", out var a) ? a.GetRawText() : "";
            var kind = Text(e, "kind");
            if (!device.Events.Any(x => x.GetProperty("at").GetRawText() == at && Text(x, "kind") == kind))
                device.Events.Add(e.Clone());
        }
        return JsonAnswer(200, new { ok = true });
    }
}
