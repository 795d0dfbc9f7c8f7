/*
 * Talks to the update server over HTTP. A check request returns an optional release, a download is
 * accepted only after matching that release's size, SHA-256 and image header, and the outcome of a
 * run is posted back as JSON. Every request goes through RequestAsync, which applies one timeout
 * to both sending and reading. It turns every failure except the caller's own cancellation into an
 * OadException of kind Server. Report JSON lists its keys in ordinal order, and release_id and to
 * are 0 when no release is given.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenbeTro.Services.Firmware
{

    /// <summary>The update server that hands out firmware files.</summary>
    public sealed partial class OtaServer
    {
        public const string DefaultBaseUrl = "https://sysanix.org/";
        public const string Platform = "windows";

        private readonly string baseUrl;
        private readonly string userAgent;
        private readonly TimeSpan timeout;
        private readonly HttpClient http;

        public OtaServer(string baseUrl = DefaultBaseUrl, string userAgent = "SysanixOTA", TimeSpan? timeout = null, HttpClient? http = null)
        {
            this.baseUrl = baseUrl;
            this.userAgent = userAgent;
            // The timeout covers each request as a whole, from sending to reading the full body.
            this.timeout = timeout ?? TimeSpan.FromSeconds(20);
            // One static HttpClient is shared by every instance that is not given its own, so
            // connections are reused across them.
            this.http = http ?? SharedClient;
        }

        /// <summary>The release in a check answer, or null when the server has no update.</summary>
        public static Release? ParseCheck(byte[] data)
        {
            JsonNode? node;
            try
            {
                node = JsonNode.Parse(data);
            }
            catch (JsonException)
            {
                // Malformed JSON and valid JSON that is not an object both end in the same Server
                // error.
                throw new OadException(OadErrorKind.Server, "server sent something that is not JSON");
            }
            if (node is not JsonObject answer)
                throw new OadException(OadErrorKind.Server, "server sent something that is not JSON");
            // Only a JSON true under "update" means an update; a missing key, false, null or the
            // string "true" all return null.
            if (!(answer["update"] is JsonValue flag && flag.TryGetValue<bool>(out var update) && update))
                return null;
            // Once update is true, a release that cannot be read is an error rather than "no
            // update".
            return Release.FromJson(answer["release"])
                ?? throw new OadException(OadErrorKind.Server, "release in the server answer is incomplete");
        }

        /// <summary>Asks the server for a release newer than the one on the device.</summary>
        public async Task<Release?> CheckAsync(char product, int currentVersion, string mac, string appVersion, bool recovery, CancellationToken ct)
        {
            var q = new List<(string, string)>
            {
                ("listen", "sysanix-ota-check"),
                ("product", product.ToString()),
                ("fw", currentVersion.ToString()),
                ("mac", mac),
                ("platform", Platform),
                ("app", appVersion ?? ""),
            };
            // The recovery key is sent only when set; otherwise it is absent rather than "0".
            if (recovery)
                q.Add(("recovery", "1"));
            // No body is passed, so this goes out as a GET.
            return ParseCheck(await RequestAsync(Url(q), null, ct));
        }

        /// <summary>The file bytes are kept only if they hash to this and say what the release promised.</summary>
        public static OadImage Verify(byte[] bytes, Release release)
        {
            // Checks run from cheapest to most expensive: size, then hash, then parsing the
            // header. A truncated or altered file never reaches OadImage.From.
            if (bytes.Length != release.Size)
                throw new OadException(OadErrorKind.InvalidImage,
                    $"downloaded {bytes.Length} bytes, release says {release.Size}");
            var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            // Ordinal comparison against the hash that Release.FromJson lowercased, so a server
            // hash in uppercase still matches.
            if (digest != release.Sha256)
                throw new OadException(OadErrorKind.InvalidImage, "SHA-256 mismatch: " + digest + " != " + release.Sha256);
            var image = OadImage.From(bytes);
            // The hash shows the bytes are the file that was listed; this step checks that the
            // image itself also names the product and version the release claims.
            if (image.Product != release.Product || image.Version != release.Version)
                throw new OadException(OadErrorKind.InvalidImage,
                    $"image is {image.UserId} v{image.Version}, release says {release.Product} v{release.Version}");
            return image;
        }

        /// <summary>The verified file for this release.</summary>
        public async Task<OadImage> DownloadAsync(Release release, CancellationToken ct)
        {
            // A relative or malformed address fails here with its own message before any request
            // is made.
            if (!Uri.TryCreate(release.Url, UriKind.Absolute, out var address))
                throw new OadException(OadErrorKind.Server, "bad download address");
            return Verify(await RequestAsync(release.Url, null, ct), release);
        }

        /// <summary>The report of an update run, as JSON.</summary>
        public string ReportJson(string mac, char product, int fromVersion, Release? release, bool ok, string error)
            => JsonSerializer.Serialize(new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["error"] = error ?? "",
                ["from"] = fromVersion,
                ["mac"] = mac,
                ["platform"] = Platform,
                ["product"] = product.ToString(),
                ["release_id"] = release?.Id ?? 0,
                ["result"] = ok ? "ok" : "failed",
                ["to"] = release?.Version ?? 0,
            });

        /// <summary>Sends a report. A failure changes nothing and is not tried again.</summary>
        public async Task<bool> SendReportAsync(string json, CancellationToken ct = default)
        {
            // Any failure, including cancellation through ct, comes back as false, and the report
            // is not sent again.
            try { await RequestAsync(Url([("listen", "sysanix-ota-report")]), Encoding.UTF8.GetBytes(json), ct); return true; }
            catch (Exception) { return false; }
        }

        private static readonly HttpClient SharedClient = new();

        public string Url(IEnumerable<(string Key, string Value)> q)
        {
            // When the base already has a query string, parameters are appended with & instead of
            // starting a new one.
            var sep = baseUrl.Contains('?') ? "&" : "?";
            // Only values are escaped and keys go in as given; for example, ("mac", "AA:BB")
            // becomes mac=AA%3ABB.
            return baseUrl + sep + string.Join("&", q.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
        }

        private async Task<byte[]> RequestAsync(string u, byte[]? body, CancellationToken ct)
        {
            if (!Uri.TryCreate(u, UriKind.Absolute, out var uri))
                throw new OadException(OadErrorKind.Server, "bad address " + u);
            // A null body means GET; any body is sent as a POST of JSON.
            using var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, uri);
            req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            req.Headers.TryAddWithoutValidation("Accept", "application/json, application/octet-stream");
            // Sends a no-cache directive so caches along the way revalidate with the server and do
            // not hand back a stored answer.
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            if (body != null)
            {
                req.Content = new ByteArrayContent(body);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            // The same linked token limits the send and the body read, so a slow download counts
            // against one shared timeout.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout);
            try
            {
                using var resp = await http.SendAsync(req, limit.Token).ConfigureAwait(false);
                // Non-success statuses throw inside the try, which is why OadException is rethrown
                // unchanged below instead of being wrapped again.
                if (!resp.IsSuccessStatusCode)
                    throw new OadException(OadErrorKind.Server, $"server answered HTTP {(int)resp.StatusCode} for {u}");
                return await resp.Content.ReadAsByteArrayAsync(limit.Token).ConfigureAwait(false);
            }
            catch (OadException) { throw; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (OperationCanceledException)
            {
                // Cancellation the caller did not ask for is reported as a timeout; with the
                // default this reads "no answer within 20 s". The caller's own cancellation passes
                // through as OperationCanceledException.
                throw new OadException(OadErrorKind.Server, $"server: no answer within {(int)timeout.TotalSeconds} s");
            }
            catch (Exception e)
            {
                // Any other failure, such as a network error, keeps only its message inside a
                // Server error.
                throw new OadException(OadErrorKind.Server, "server: " + e.Message);
            }
        }
    }
}
