using System.Security.Cryptography;
using System.Text.Json;

namespace ZenbeTro.Stubs;

/// <summary>
/// Stands in for the charger firmware (OTA) update server that Services/Firmware/OtaServer asks:
/// the check (<c>GET ?listen=sysanix-ota-check&amp;product=&amp;fw=&amp;mac=&amp;platform=&amp;app=[&amp;recovery=1]</c>),
/// the download of a release's OAD image (<c>GET firmware/&lt;id&gt;.bin</c>) and the install
/// report (<c>POST ?listen=sysanix-ota-report</c>). The program reaches it through its
/// <c>OTA_SERVER_URL</c> setting (<c>http://127.0.0.1:&lt;port&gt;/</c>).
/// </summary>
public sealed class FirmwareServer : LoopbackHttpServer
{
    private readonly List<Release> releases = new();
    private readonly List<JsonElement> reports = new();

    /// <summary>A published image; product and version come from its OAD header.</summary>
    public sealed record Release(int Id, char Product, int Version, byte[] Image, string Notes);

    /// <summary>Publishes an OAD image, reading its product letter and version from the header as an upload would.</summary>
    public Release Publish(byte[] image, string notes = "")
    {
        lock (Gate)
        {
            var versionWord = image[4] | (image[5] << 8);
            var release = new Release(releases.Count + 1, (char)image[11], versionWord >> 1, (byte[])image.Clone(), notes);
            releases.Add(release);
            return release;
        }
    }

    /// <summary>The report bodies received, oldest first.</summary>
    public IReadOnlyList<JsonElement> Reports { get { lock (Gate) return reports.ToList(); } }

    protected override Response Handle(Request request)
    {
        if (request.Path == "/")
        {
            return (request.Method, request.Query["listen"]) switch
            {
                ("GET", "sysanix-ota-check") => Check(request),
                ("POST", "sysanix-ota-report") => Report(request),
                _ => NotFound(),
            };
        }
        if (request.Method == "GET" && request.Path.StartsWith("/firmware/", StringComparison.Ordinal)
            && int.TryParse(Path.GetFileNameWithoutExtension(request.Path), out var id)
            && releases.FirstOrDefault(r => r.Id == id) is { } release)
        {
            return new Response(200, release.Image, "application/octet-stream");
        }
        return NotFound();
    }

    private Response Check(Request request)
    {
        var product = request.Query["product"];
        if (product is not { Length: 1 } || !int.TryParse(request.Query["fw"], out var running) || request.Query["mac"] is null)
            return JsonAnswer(400, new { error = "bad_request" });
        // A device that can't report its version (recovery) is offered the newest release.
        var recovery = request.Query["recovery"] == "1";
        var newest = releases
            .Where(r => r.Product == product[0] && (recovery || r.Version > running))
            .OrderByDescending(r => r.Version)
            .FirstOrDefault();
        if (newest is null)
            return JsonAnswer(200, new { update = false });
        return JsonAnswer(200, new
        {
            update = true,
            release = new
            {
                id = newest.Id,
                version = newest.Version,
                product = newest.Product.ToString(),
                size = newest.Image.Length,
                sha256 = Convert.ToHexString(SHA256.HashData(newest.Image)).ToLowerInvariant(),
                url = new Uri(BaseUri, $"firmware/{newest.Id}.bin").AbsoluteUri,
                notes = newest.Notes,
            },
        });
    }

    private Response Report(Request request)
    {
        if (request.Json() is not { ValueKind: JsonValueKind.Object } body
            || !body.TryGetProperty("result", out var result) || result.GetString() is not ("ok" or "failed"))
            return JsonAnswer(400, new { error = "bad_report" });
        reports.Add(body);
        return JsonAnswer(200, new { ok = true });
    }
}
