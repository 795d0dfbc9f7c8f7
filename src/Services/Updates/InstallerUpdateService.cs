/*
 * Checks a JSON release manifest for a newer version that has an installer for this process
 * architecture. It can then download that installer into a private cache folder. CheckAsync
 * validates the installer entry with InstallerUri, and DownloadAsync validates it again before
 * fetching. The download is checked against the manifest's size and SHA-256, then passed to
 * InstallerTrust.Verify. Redirects are followed manually so that every hop must pass the same host
 * rules. Each download gets its own GUID-named folder, which is deleted on failure by Remove or
 * after seven days by ClearExpiredDownloads.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ZenbeTro.Services.Updates
{
    // Checks the release manifest for a newer installer and owns only the cached bits.
    internal sealed class InstallerUpdateService : IDisposable
    {
        /// <summary>
        /// Each download is written to its own subfolder here, named by a GUID.
        /// </summary>
        private static readonly string CacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenbeTro", "updates");
        /// <summary>
        /// Normalized so that a missing build or revision counts as 0 when compared with the
        /// manifest version.
        /// </summary>
        internal static readonly Version CurrentVersion = Normalize(typeof(InstallerUpdateService).Assembly.GetName().Version);
        /// <summary>
        /// 350 MiB, which is 367,001,600 bytes. Larger installers are rejected before any download
        /// starts.
        /// </summary>
        private const long MaximumInstallerBytes = 350L * 1024 * 1024;
        /// <summary>
        /// The lowercased enum name, such as "x64" or "arm64", is used as the key into the
        /// manifest's Downloads.
        /// </summary>
        internal static readonly string Architecture = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        internal static readonly string Executable = Environment.ProcessPath;

        private readonly HttpClient http;
        private readonly Uri manifestUri;

        /// <summary>
        /// The handler follows no redirects: GetInstaller follows them itself and rechecks each hop.
        /// </summary>
        internal InstallerUpdateService()
            : this(new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }), new Uri(Constants.UpdateManifestUrl)) { }

        /// <summary>
        /// The client passed in is owned from here on, because Dispose disposes it.
        /// </summary>
        internal InstallerUpdateService(HttpClient http, Uri manifestUri) { this.http = http; this.manifestUri = manifestUri; }

        internal async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellation)
        {
            // GetStringAsync throws on a non-success status, so only a 2xx body is parsed.
            var manifest = JsonConvert.DeserializeObject<UpdateManifest>(await http.GetStringAsync(manifestUri, cancellation));
            // && binds tighter than ||, so this throws when the manifest is null or both parses
            // fail. NumericVersion is tried first. Otherwise the part of Version before the first
            // '-' is used, so "2.4.1-beta" reads as 2.4.1.
            if (manifest is null ||
                !Version.TryParse(manifest.NumericVersion, out var latest) &&
                !Version.TryParse(manifest.Version?.Split('-')[0], out latest))
                throw new InvalidDataException("The update manifest has no valid version.");
            latest = Normalize(latest);
            var result = new UpdateCheckResult
            {
                CurrentVersion = CurrentVersion,
                LatestVersion = latest,
                Manifest = manifest,
                Success = true
            };
            // An equal or older version returns Success with UpdateAvailable left unset, before
            // Downloads is looked at.
            if (latest <= CurrentVersion)
                return result;
            if (manifest.Downloads is null || manifest.Downloads.Count == 0)
                throw new InvalidDataException("The update manifest does not list any installers.");

            // A newer release may not support this Windows architecture yet.
            // That is presented exactly like having no update to install.
            if (!manifest.Downloads.TryGetValue(Architecture, out var installer))
                return result;
            if (installer is null)
                throw new InvalidDataException("The update manifest has an invalid installer for your Windows architecture.");
            // Called only for validation, and its result is discarded. A bad size, digest or host
            // throws here instead of offering the update.
            InstallerUri(installer);
            result.UpdateAvailable = true;
            result.PlatformDownload = installer;
            return result;
        }

        internal static Version Normalize(Version version) => new(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

        internal static Uri InstallerUri(DownloadInfo info)
        {
            // FileSize must be from 1 up to the cap, and Sha256 must be exactly 64 hex digits.
            if (info.FileSize <= 0 || info.FileSize > MaximumInstallerBytes ||
                info.Sha256?.Length != 64 || !info.Sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("The installer must have a valid size and SHA-256 digest.");
            var value = info.Url;
            // The FileId form is used only when Url is blank. The id must be 1 to 200 ASCII
            // letters, digits, '-' or '_'.
            if (string.IsNullOrWhiteSpace(value) &&
                info.FileId is { Length: > 0 and <= 200 } identifier &&
                identifier.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_'))
                value = "https://drive.usercontent.google.com/download?export=download&confirm=t&id=" + identifier;
            // Whichever form is used, the URL must be absolute and pass AllowedOrigin.
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) && AllowedOrigin(uri)
                ? uri
                : throw new InvalidDataException("The installer URL is outside the approved update hosts.");
        }

        /// <summary>
        /// Requires https on port 443, no user info in the URI, and an exact host match against the
        /// list. IdnHost compares the host in its ASCII form.
        /// </summary>
        private static bool AllowedOrigin(Uri uri) =>
            uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0 &&
            (uri.IdnHost is "vendor-site.example" or "updates.vendor-site.example" or "drive.google.com" or
                "drive.usercontent.google.com");

        internal async Task<string> DownloadAsync(DownloadInfo info, Version version, IProgress<int> progress, CancellationToken cancellation)
        {
            var uri = InstallerUri(info);
            // A fresh folder means the CreateNew open below cannot collide with an earlier file.
            var folder = Path.Combine(CacheFolder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "ZenbeTro-Setup.exe");
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // The twenty-minute limit covers the redirects, headers and body together. The
                // caller's token can still cancel earlier.
                timeout.CancelAfter(TimeSpan.FromMinutes(20));
                using var response = await GetInstaller(uri, timeout.Token);
                response.EnsureSuccessStatusCode();
                // The declared length is checked only when present. The loop below enforces the
                // size in either case.
                if (response.Content.Headers.ContentLength is { } downloadLength && downloadLength != info.FileSize)
                    throw new InvalidDataException("The installer length differs from the release manifest.");
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
                await using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true))
                {
                    var buffer = new byte[65536];
                    long received = 0;
                    int lastProgress = -1;
                    int read;
                    while ((read = await stream.ReadAsync(buffer, timeout.Token)) is not 0)
                    {
                        received += read;
                        // Reading stops as soon as more bytes arrive than the manifest lists, so
                        // no more than FileSize bytes are written.
                        if (received > info.FileSize)
                            throw new InvalidDataException("The installer exceeds the release manifest size.");
                        hash.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
                        // Progress is an integer percentage reported only when it changes, so
                        // there are at most 101 reports. For example, 65,536 of 1,000,000 bytes
                        // gives 6.
                        if (((int)(received * 100 / info.FileSize)) is var percentage && percentage != lastProgress)
                            progress?.Report(lastProgress = percentage);
                    }
                    // Both the exact byte count and the digest must match. The digest is compared
                    // in fixed time.
                    if (received != info.FileSize || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(info.Sha256)))
                        throw new InvalidDataException("The installer failed the release digest check.");
                }
                // Runs on a pool thread with the file path, this process's executable path and the
                // expected version. If it throws, the catch below deletes the file.
                await Task.Run(() => InstallerTrust.Verify(path, Executable, version), timeout.Token);
                return path;
            }
            catch
            {
                // Any failure, cancellation included, deletes the whole GUID folder and then
                // rethrows.
                Remove(path);
                throw;
            }
        }

        private async Task<HttpResponseMessage> GetInstaller(Uri uri, CancellationToken cancellation)
        {
            // At most four requests are made, so three redirects are followed and a fourth throws.
            for (var redirects = 0; redirects < 4; redirects++)
            {
                var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellation);
                // Any status that is not a redirect, errors included, is returned. DownloadAsync's
                // EnsureSuccessStatusCode handles errors.
                if (response.StatusCode is not (HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod or
                    HttpStatusCode.MovedPermanently or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect))
                    return response;
                var location = response.Headers.Location;
                response.Dispose();
                // A relative Location is resolved against the current hop, and every hop must pass
                // AllowedOrigin again.
                if (location is null || !Uri.TryCreate(uri, location, out uri) || !AllowedOrigin(uri))
                    throw new InvalidDataException("The installer redirected outside the approved update hosts.");
            }
            throw new InvalidDataException("The installer redirected too many times.");
        }

        internal static void ClearExpiredDownloads()
        {
            try
            {
                if (!Directory.Exists(CacheFolder)) return;
                // Only GUID-named folders last written more than seven days ago are touched. The
                // setup file path is passed because Remove deletes its parent folder.
                foreach (var folder in Directory.EnumerateDirectories(CacheFolder))
                    if (Guid.TryParseExact(Path.GetFileName(folder), "N", out _) &&
                        Directory.GetLastWriteTimeUtc(folder) < DateTime.UtcNow.AddDays(-7))
                        Remove(Path.Combine(folder, "ZenbeTro-Setup.exe"));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Deletes the whole folder that contains the path, recursively. A null path, IO errors and
        /// access errors are ignored.
        /// </summary>
        internal static void Remove(string path)
        {
            if (path is null) return;
            try { Directory.Delete(Path.GetDirectoryName(path), true); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>
        /// This also disposes a client that was supplied through the second constructor.
        /// </summary>
        public void Dispose() => http.Dispose();
    }
}
